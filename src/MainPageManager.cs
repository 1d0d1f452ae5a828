/*
 * Button handlers that load one of two scenes by name or quit; the named scenes must be in the
 * build settings.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class MainPageManager : MonoBehaviour
{
    public void ToSingleSolutionPage(){
        SceneManager.LoadScene("SingleSolution");
    }

    public void ToMultiSolutionPage(){
        SceneManager.LoadScene("MultiSolution");
    }
    public void Quit(){
        Application.Quit();
    }
}

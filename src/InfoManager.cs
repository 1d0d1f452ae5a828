/*
 * Shows an animated info panel and blocks the rest of the interface while it is open. Opening
 * turns off ten GameManager buttons and sets active_Btns false and lockSolutions true; closing
 * reverses both flags and plays the exit animation.
 */
using UnityEngine;
using UnityEngine.UI;

public class InfoManager : MonoBehaviour
{
    public GameObject InfoPanel;
    public GameManager gameManager;
    private Animator anim;

    void Start()
    {
        // Hidden at start; Start also caches the panel's Animator, which both panel methods need.
        InfoPanel.SetActive(false);
        anim =  InfoPanel.GetComponent<Animator>();
    }

    void Update()
    {
        
    }
    public void OpenPanel()
    {
        gameManager.active_Btns =  false;
        DisableButtons();
        InfoPanel.SetActive(true);
        gameManager.lockSolutions =  true;
        anim.Play("InfoMoveIn");
    }
    public void ClosePanel()
    {
        gameManager.active_Btns =  true;
        // The panel stays active so the exit animation can play. Buttons are not switched back on
        // here; only active_Btns is set.
        anim.Play("InfoMoveOut");
        gameManager.lockSolutions =  false;
        InfoPanel.SetActive(true);
    }
    public void DisableButtons()
    {
        gameManager.RunBtn.GetComponent<Button>().interactable =  false;
        gameManager.StopBtn.GetComponent<Button>().interactable =  false;
        gameManager.ResetBtn.GetComponent<Button>().interactable =  false;
        gameManager.ScoreBtn.GetComponent<Button>().interactable =  false;
        gameManager.ParasBtn.GetComponent<Button>().interactable =  false;
        gameManager.OptionsBtn.GetComponent<Button>().interactable =  false;
        gameManager.SetConditionsBtn.GetComponent<Button>().interactable =  false;
        gameManager.DrawBtn.GetComponent<Button>().interactable =  false;
        gameManager.IOBtn.GetComponent<Button>().interactable =  false;
        gameManager.LibraryBtn.GetComponent<Button>().interactable =  false;
    }
}

/*
 * Fills each of four UI dropdowns with one shared list of ten option labels once, when Unity calls
 * Start. A dropdown's selected index points at a position in names, so reordering that list
 * changes what each index means.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

public class AlgorithmManager : MonoBehaviour
{
    public Dropdown AlgorithmDropdownA;
    public Dropdown AlgorithmDropdownB;
    public Dropdown AlgorithmDropdownC;
    public Dropdown AlgorithmDropdownD;
    public Solution solutionA;
    public Solution solutionB;
    public Solution solutionC;
    public Solution solutionD;

    List<string> names =  new List<string>()
    {"MDD", "S1", "CCF", "CC-", "KL_R", "KL_c", "VKL", "Random", "Perlin", "Texture"};
    private int recorded_A;
    private int recorded_B;
    private int recorded_C;
    private int recorded_D;

    public void Start()
    {
        AlgorithmDropdownA.AddOptions(names);
        AlgorithmDropdownB.AddOptions(names);
        AlgorithmDropdownC.AddOptions(names);
        AlgorithmDropdownD.AddOptions(names);
    }
}

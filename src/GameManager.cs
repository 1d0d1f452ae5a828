/*
 * Keeps the toolbar buttons' interactable state in step with the run flags. Awake sets
 * besoManager's save path, applies the default button state and sets the target frame rate. While
 * active_Btns is true, Update reapplies DefaultBtns every frame. This overwrites any
 * DisableAllBtns or EnableAllBtns call by the next frame, so callers must clear active_Btns first
 * for those calls to last.
 */
using UnityEngine;
using UnityEngine.UI;

public class GameManager : MonoBehaviour
{
    public BESOManager besoManager;

    [Header("Button Controller")]
    public GameObject RunBtn;
    public GameObject StopBtn;
    public GameObject ResetBtn;
    public GameObject ScoreBtn;
    public GameObject ParasBtn;
    public GameObject OptionsBtn;
    public GameObject SetConditionsBtn;
    public GameObject DrawBtn;
    public GameObject IOBtn;
    public GameObject LibraryBtn;
    public GameObject InfoBtn;
    public bool res_changed;

    public bool lockSolutions;
    public bool allowScoring;
    public bool allowSave;

    /// <summary>
    /// Main input to DefaultBtns; together with pause and allowScoring it decides which buttons can
    /// be used.
    /// </summary>
    public bool running;
    public bool pause;
    public bool runned;
    public bool start;

    public bool active_Btns;

    private void Awake() {

        // Overwrites whatever SavePath besoManager held before this Awake ran.
        besoManager.SavePath = "D:/ibeso";

        DefaultBtns();
        active_Btns = true;

        Application.targetFrameRate = 60;
    }

    private void Update() {
        if (active_Btns) {
            DefaultBtns();
        }
    }

    /// <summary>
    /// Has a lasting effect only while active_Btns is false.
    /// </summary>
    public void DisableAllBtns() {
        RunBtn.GetComponent<Button>().interactable = false;
        StopBtn.GetComponent<Button>().interactable = false;
        ResetBtn.GetComponent<Button>().interactable = false;
        ScoreBtn.GetComponent<Button>().interactable = false;
        ParasBtn.GetComponent<Button>().interactable = false;
        OptionsBtn.GetComponent<Button>().interactable = false;
        SetConditionsBtn.GetComponent<Button>().interactable = false;
        IOBtn.GetComponent<Button>().interactable = false;
        LibraryBtn.GetComponent<Button>().interactable = false;
        DrawBtn.GetComponent<Button>().interactable = false;
        InfoBtn.GetComponent<Button>().interactable = false;
    }
    public void EnableAllBtns() {
        RunBtn.GetComponent<Button>().interactable = true;
        StopBtn.GetComponent<Button>().interactable = true;
        ResetBtn.GetComponent<Button>().interactable = true;
        ScoreBtn.GetComponent<Button>().interactable = true;
        ParasBtn.GetComponent<Button>().interactable = true;
        OptionsBtn.GetComponent<Button>().interactable = true;
        SetConditionsBtn.GetComponent<Button>().interactable = true;
        DrawBtn.GetComponent<Button>().interactable = true;
        IOBtn.GetComponent<Button>().interactable = true;
        LibraryBtn.GetComponent<Button>().interactable = true;
        InfoBtn.GetComponent<Button>().interactable = true;
    }

    public void DefaultBtns() {
        // While running, only Stop, Reset, Library and Info are usable, plus Score when
        // allowScoring is set. When idle, editing and Run are usable, and Reset is usable only if
        // pause is set.
        RunBtn.GetComponent<Button>().interactable = running ? false : true;
        StopBtn.GetComponent<Button>().interactable = running ? true : false;
        ResetBtn.GetComponent<Button>().interactable = (running || pause) ? true : false;
        ScoreBtn.GetComponent<Button>().interactable = allowScoring ? true : false;
        ParasBtn.GetComponent<Button>().interactable = running ? false : true;
        OptionsBtn.GetComponent<Button>().interactable = running ? false : true;
        SetConditionsBtn.GetComponent<Button>().interactable = running ? false : true;
        DrawBtn.GetComponent<Button>().interactable = running ? false : true;
        IOBtn.GetComponent<Button>().interactable = running ? false : true;
        LibraryBtn.GetComponent<Button>().interactable = true;
        InfoBtn.GetComponent<Button>().interactable = true;
    }

}

/*
 * Lets the user edit the smoothing flag, random penalty and four seeds of BESOManager from an
 * animated panel. Opening snapshots those values and the current status, shows them on the widgets
 * and parks the status at Options. While the panel is open, the slider and toggle handlers write
 * each change straight into BESOManager. Closing either keeps the edits and rebuilds through
 * besoManager.Reset, or restores the snapshot through CancelOptions. Both close paths clear
 * lockSolutions and set active_Btns again.
 */
using UnityEngine;
using UnityEngine.UI;

public class OptionsManager : MonoBehaviour
{
    [Header("GameObjects")]
    public GameObject OptionsPanel;

    [Header("Managers")]
    public BESOManager besoManager;
    public GameManager gameManager;

    [Header("Options")]
    public Toggle Option_Smoothing;
    private Animator anim;
    /// <summary>
    /// Snapshot taken by OpenOptionsPanel and read only by CancelOptions, so it is meaningful only
    /// after the panel has been opened.
    /// </summary>
    private bool recorded_smoothing;
    private BESOStatus recorded_status;

    [Header("Random parameters")]
    private int recordPenalty;
    private int recorded_seedA;
    private int recorded_seedB;
    private int recorded_seedC;
    private int recorded_seedD;

    [Header("Sliders")]
    public Slider Penalty_Sld;
    public Slider Seed_SldA;
    public Slider Seed_SldB;
    public Slider Seed_SldC;
    public Slider Seed_SldD;

    public void Start()
    {
        // May be null if the panel has no Animator; every Play call below checks it first.
        anim =  OptionsPanel.GetComponent<Animator>();
    }

    public void OpenOptionsPanel()
    {
        gameManager.active_Btns =  false;
        DisableButtons();
        // The Options status matches neither case in BESOManager.Update, so the optimisation stops
        // advancing while the panel is open. CancelOptions puts back the status recorded here.
        recorded_status =  besoManager.status;
        besoManager.status =  BESOStatus.Options;
        gameManager.lockSolutions =  true;
        if (anim)    anim.Play("MoveIn");

        // The widgets are set from the snapshot so the panel opens showing the values in use.
        recorded_smoothing =  besoManager.smoothing;
        Option_Smoothing.isOn =  recorded_smoothing;

        recordPenalty =  besoManager.randomPenalty;
        Penalty_Sld.value =  recordPenalty;
        // The penalty label gets a percent sign; the seed labels show the bare number.
        Penalty_Sld.GetComponentInChildren<Text>().text =  recordPenalty.ToString() + "%";
        
        // Seed indices 0 to 3 pair with sliders A to D.
        recorded_seedA =  besoManager.seedArray[0];
        Seed_SldA.value =  recorded_seedA;
        Seed_SldA.GetComponentInChildren<Text>().text =  recorded_seedA.ToString();
        
        recorded_seedB =  besoManager.seedArray[1];
        Seed_SldB.value =  recorded_seedB;
        Seed_SldB.GetComponentInChildren<Text>().text =  recorded_seedB.ToString();

        recorded_seedC =  besoManager.seedArray[2];
        Seed_SldC.value =  recorded_seedC;
        Seed_SldC.GetComponentInChildren<Text>().text =  recorded_seedC.ToString();

        recorded_seedD =  besoManager.seedArray[3];
        Seed_SldD.value =  recorded_seedD;
        Seed_SldD.GetComponentInChildren<Text>().text =  recorded_seedD.ToString();
    }
    public void CheckOptions()
    {
        if (anim)    anim.Play("MoveOut");
        // Reset rebuilds the BESO with the edited smoothing and replaces the Options status with
        // Reset, so Update resumes through the reset handshake.
        besoManager.Reset();

        gameManager.lockSolutions =  false;
        gameManager.active_Btns =  true;
    }
    /// <summary>
    /// Puts back the recorded values and status without a reset. Any live edits made while the
    /// panel was open are undone.
    /// </summary>
    public void CancelOptions()
    {
        if (anim)    anim.Play("MoveOut");
        
        besoManager.smoothing =  recorded_smoothing;
        besoManager.randomPenalty =  recordPenalty;

        besoManager.seedArray[0] =  recorded_seedA;
        besoManager.seedArray[1] =  recorded_seedB;
        besoManager.seedArray[2] =  recorded_seedC;
        besoManager.seedArray[3] =  recorded_seedD;
        besoManager.status =  recorded_status;

        gameManager.lockSolutions =  false;
        gameManager.active_Btns =  true;
    }

    public void SmoothingToggle(bool boolean)
    {
        besoManager.smoothing =  boolean;
    }

    public void ChangeRandomPenalty(float value)
    {
        // FloorToInt truncates the slider value, so 74.9 becomes 74. The value is written at once,
        // before the panel is confirmed or cancelled.
        besoManager.randomPenalty =  Mathf.FloorToInt(value);
        Penalty_Sld.GetComponentInChildren<Text>().text =  besoManager.randomPenalty.ToString() + "%";
    }
    public void ChangeSeedA(float value)
    {
        // Same truncation as the penalty; index 0 is the seed for solution A, and B to D use
        // indices 1 to 3.
        besoManager.seedArray[0] =  Mathf.FloorToInt(value);
        Seed_SldA.GetComponentInChildren<Text>().text =  besoManager.seedArray[0].ToString();
    }
    public void ChangeSeedB(float value)
    {
        besoManager.seedArray[1] =  Mathf.FloorToInt(value);
        Seed_SldB.GetComponentInChildren<Text>().text =  besoManager.seedArray[1].ToString();
    }
    public void ChangeSeedC(float value)
    {
        besoManager.seedArray[2] =  Mathf.FloorToInt(value);
        Seed_SldC.GetComponentInChildren<Text>().text =  besoManager.seedArray[2].ToString();
    }
    public void ChangeSeedD(float value)
    {
        besoManager.seedArray[3] =  Mathf.FloorToInt(value);
        Seed_SldD.GetComponentInChildren<Text>().text =  besoManager.seedArray[3].ToString();
    }
    public void DisableButtons()
    {
        // Ten buttons are turned off here; InfoBtn takes the place of OptionsBtn, which
        // InfoManager disables instead.
        gameManager.RunBtn.GetComponent<Button>().interactable =  false;
        gameManager.StopBtn.GetComponent<Button>().interactable =  false;
        gameManager.ResetBtn.GetComponent<Button>().interactable =  false;
        gameManager.ScoreBtn.GetComponent<Button>().interactable =  false;
        gameManager.ParasBtn.GetComponent<Button>().interactable =  false;
        gameManager.SetConditionsBtn.GetComponent<Button>().interactable =  false;
        gameManager.DrawBtn.GetComponent<Button>().interactable =  false;
        gameManager.IOBtn.GetComponent<Button>().interactable =  false;
        gameManager.LibraryBtn.GetComponent<Button>().interactable =  false;
        gameManager.InfoBtn.GetComponent<Button>().interactable =  false;
    }
}

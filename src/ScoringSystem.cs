/*
 * Runs the scoring panel where the user rates four solutions, A to D. Their scores are stored at
 * indices 0 to 3 of BESOManager's Scores and Separate arrays and in the four columns of omega_s.
 * OpenScoringPanel snapshots those values, sets the Score status, locks solutions, disables the
 * main buttons and hooks the four sliders to Scoring_A to Scoring_D. CheckScoring keeps the edits
 * and runs ScoreBESO, while CancelScoring writes the snapshot back. ClearScores sets every score
 * to 0 and every element weight to 1.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class ScoringSystem : MonoBehaviour
{
    [Header("GameObjects")]
    public GameObject ScorePanel;
    [Header("Managers")]
    public BESOManager besoManager;
    public GameManager gameManager;

    [Header("Sliders")]
    public Slider Score_solA;
    public Slider Score_solB;
    public Slider Score_solC;
    public Slider Score_solD;
    [Header("Toggles")]
    public Toggle Separate_A;
    public Toggle Separate_B;
    public Toggle Separate_C;
    public Toggle Separate_D;

    /// <summary>
    /// Snapshot from OpenScoringPanel, restored by CancelScoring.
    /// </summary>
    double   recorded_scoreA;
    double   recorded_scoreB;
    double   recorded_scoreC;
    double   recorded_scoreD;

    /// <summary>
    /// Copy of omega_s taken on open. It is null until OpenScoringPanel runs, so CancelScoring
    /// needs that call first or Clone throws.
    /// </summary>
    double[,] recorded_omega_s;

    /// <summary>
    /// These start as true, which matches the state ClearScores sets.
    /// </summary>
    bool recorded_separate_A = true;
    bool recorded_separate_B = true;
    bool recorded_separate_C = true;
    bool recorded_separate_D = true;

    Animator anim;


    public void Start()
    {

        anim = ScorePanel.GetComponent<Animator>();
    }

    /// <summary>
    /// Keeps the scores that Scoring_A to Scoring_D already wrote into Scores, and marks the result
    /// as scored before ScoreBESO runs.
    /// </summary>
    public void CheckScoring()
    {
        if (anim)
        {
            anim.Play("MoveOut");
        }

        besoManager.scored = true;
        gameManager.allowScoring = false;

        gameManager.lockSolutions = false;
        gameManager.active_Btns = true;


        besoManager.ScoreBESO();

   
    }

    /// <summary>
    /// Restores the scores, omega_s and Separate flags from the OpenScoringPanel snapshot and marks
    /// the result as unscored.
    /// </summary>
    public void CancelScoring() 
    {
        if (anim)
        {
            anim.Play("MoveOut");
        }

        besoManager.Scores[0] = recorded_scoreA;
        besoManager.Scores[1] = recorded_scoreB;
        besoManager.Scores[2] = recorded_scoreC;
        besoManager.Scores[3] = recorded_scoreD;
        // Cloned again so the restored omega_s and the snapshot are separate arrays, and later
        // edits cannot change the snapshot.
        besoManager.omega_s = (double[,]) recorded_omega_s.Clone();
        besoManager.scored = false;


        gameManager.lockSolutions = false;
        gameManager.active_Btns = true;


        //if there are already exist a scored solution space, we have to preserve the recorded separate element list
        besoManager.Separate[0] = recorded_separate_A;
        besoManager.Separate[1] = recorded_separate_B;
        besoManager.Separate[2] = recorded_separate_C;
        besoManager.Separate[3] = recorded_separate_D;
    }


    public void OpenScoringPanel() 
    {
        gameManager.active_Btns = false;
        DisableButtons();

        besoManager.status = BESOStatus.Score;
        gameManager.lockSolutions = true;

        recorded_omega_s = (double[,]) besoManager.omega_s.Clone();//formal assignment would regards as reference, wrongly saved all run optimized data, and in order to avoid this costing problem, we use the clone to deep copy

        if (anim)
        {
            anim.Play("MoveIn");
        }

        ScorePanel.SetActive(true);


        // On a resolution change, ClearScores replaces the scores and rebuilds omega_s for the
        // current ibeso.N. It also plays MoveOut and unlocks solutions, so on this path those
        // steps follow the MoveIn and lock above.
        if (gameManager.res_changed)
        {
            ClearScores();

            gameManager.res_changed = false;
        }

        //first open the scoring panel will read the best value of solutions
        //if need intialize the element's scores, use the clear scores button
        else
        {
            recorded_scoreA = besoManager.Scores[0];
            recorded_scoreB = besoManager.Scores[1];
            recorded_scoreC = besoManager.Scores[2];
            recorded_scoreD = besoManager.Scores[3];
        }

        recorded_separate_A = besoManager.Separate[0];
        recorded_separate_B = besoManager.Separate[1];
        recorded_separate_C = besoManager.Separate[2];
        recorded_separate_D = besoManager.Separate[3];
        //---variables passwed to ui---//
        Score_solA.onValueChanged.AddListener(Scoring_A);
        Score_solB.onValueChanged.AddListener(Scoring_B);
        Score_solC.onValueChanged.AddListener(Scoring_C);
        Score_solD.onValueChanged.AddListener(Scoring_D);

    }
    
    /// <summary>
    /// Example: with ibeso.N = 3, omega_s becomes a 3 × 4 array of twelve 1s, and Scores becomes
    /// [0, 0, 0, 0].
    /// </summary>
    public void ClearScores()
    {
        if (anim)
        {
            anim.Play("MoveOut");
        }
        
        // Setting a slider to 0 fires onValueChanged when its value changes, so any attached
        // Scoring handler also runs. The Scores writes below set 0 either way.
        Score_solA.value = 0;
        Score_solB.value = 0;
        Score_solC.value = 0;
        Score_solD.value = 0;

        Score_solA.GetComponentInChildren<Text>().text = (0).ToString();
        Score_solB.GetComponentInChildren<Text>().text = (0).ToString();
        Score_solC.GetComponentInChildren<Text>().text = (0).ToString();
        Score_solD.GetComponentInChildren<Text>().text = (0).ToString();

        besoManager.Scores[0] = 0;
        besoManager.Scores[1] = 0;
        besoManager.Scores[2] = 0;
        besoManager.Scores[3] = 0;

        // A new array sized to the current ibeso.N replaces the old one, whose row count differs
        // whenever N has changed.
        besoManager.omega_s = new double[besoManager.ibeso.N, 4];

        for (int i = 0; i < besoManager.ibeso.N; i++)
        {
           
            besoManager.omega_s[i, 0] = 1;
            besoManager.omega_s[i, 1] = 1;
            besoManager.omega_s[i, 2] = 1;
            besoManager.omega_s[i, 3] = 1;
        }


        besoManager.scored = true;//set it true, because we need the programm to consider the influence of this new calculated scored elements on structural 
        gameManager.allowScoring = false;
        gameManager.lockSolutions = false;
        gameManager.active_Btns = true;

        besoManager.Separate[0] = true;
        besoManager.Separate[1] = true;
        besoManager.Separate[2] = true;
        besoManager.Separate[3] = true;
    }

    
    public void Scoring_A(float value)
    {
        // Outside the Score status, only the label follows the slider and Scores is left
        // unchanged.
        if (besoManager.status == BESOStatus.Score)
        {
            besoManager.Scores[0] = value;
        }


        Score_solA.GetComponentInChildren<Text>().text = value.ToString();
    }

    public void Scoring_B(float value)
    {
        if (besoManager.status == BESOStatus.Score)
        {
            besoManager.Scores[1] = value;
        }
        Score_solB.GetComponentInChildren<Text>().text = value.ToString();
    }

    public void Scoring_C(float value)
    {
        if (besoManager.status == BESOStatus.Score)
        {
            besoManager.Scores[2] = value;
        }
        Score_solC.GetComponentInChildren<Text>().text = value.ToString();
    }

    public void Scoring_D(float value)
    {
        if (besoManager.status == BESOStatus.Score)
        {
            besoManager.Scores[3] = value;
        }
        Score_solD.GetComponentInChildren<Text>().text = value.ToString();
    }


    /// <summary>
    /// Toggle handlers write straight through with no snapshot of their own. CancelScoring restores
    /// the values recorded on open.
    /// </summary>
    public void SeparateA(bool boolean)
    {
        besoManager.Separate[0] = boolean;
    }
    public void SeparateB(bool boolean) 
    {
        besoManager.Separate[1] = boolean;
    }
    public void SeparateC(bool boolean) 
    {
        besoManager.Separate[2] = boolean;
    }
    public void SeparateD(bool boolean) 
    {
        besoManager.Separate[3] = boolean;
    }


    /// <summary>
    /// ScoreBtn is not in this list.
    /// </summary>
    public void DisableButtons()
    {
        gameManager.RunBtn.GetComponent<Button>().interactable = false;
        gameManager.StopBtn.GetComponent<Button>().interactable = false;
        gameManager.ResetBtn.GetComponent<Button>().interactable = false;
        gameManager.ParasBtn.GetComponent<Button>().interactable = false;
        gameManager.OptionsBtn.GetComponent<Button>().interactable = false;
        gameManager.SetConditionsBtn.GetComponent<Button>().interactable = false;
        gameManager.DrawBtn.GetComponent<Button>().interactable = false;
        gameManager.IOBtn.GetComponent<Button>().interactable = false;
        gameManager.LibraryBtn.GetComponent<Button>().interactable = false;
        gameManager.InfoBtn.GetComponent<Button>().interactable = false;

    }

   

}

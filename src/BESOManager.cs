/*
 * Coordinates four Solution components through run, pause and reset, and owns one BESO instance
 * that holds the shared boundary conditions. Awake builds that instance, fixes the first column of
 * nodes, loads the middle node of the last column downward and sets all score weights to 1. Each
 * frame, Update acts only on the Run and Reset statuses. Under Run it polls the Solutions until
 * all four report finished, then hands scoring and saving to GameManager. Under Reset it waits
 * until all four Solutions report Reset before stopping; Reset() starts that handshake after
 * rebuilding the BESO.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Diagnostics;

using UnityEngine;
using UnityEngine.UI;

public class BESOManager : MonoBehaviour
{
    public enum MODE { DRAW, ERASE, SETNONVOID, SETNONSOLID }

    public int TexRes;
    public string ReadPath;
    public string SavePath;

    public GameManager gameManager;

    // General parameters
    [Header("Toggles")]
    public bool checkConvergence =  true;

    // Structural resolution
    [Header("Resolution")]
    public int nelx =  32;
    public int nely =  20;
    public bool smoothing;

    // Material properties
    [Header("Material")]
    public double E =  1.0;
    public double nu =  0.3;

     //Random
    [Header("Random")]
    public int randomPenalty =  75;
    /// <summary>
    /// One seed per solution, with indices 0 to 3 matching solutions A to D as OptionsManager edits
    /// them.
    /// </summary>
    public int[] seedArray =  {0, 14, 32, 41};

    // BESO parameters
    [Header("BESO Parameters")]
    public double rmin =  3.0;
    public double ert =  0.02;
    public double vf =  0.5;
    public double p =  3.0;
    public int iter_max =  100;

    // Subjective weights
    [Header("Subjective Weights")]
    public double lambda_e =  1.0;
    public double lambda_s =  1.0;
    public double lambda_d =  1.0;

    // BESO loads
    public List<int> SolidDomain =  new List<int>();
    public List<int> VoidDomain =  new List<int>();

    [HideInInspector]
    public List<int> defaultFixedID =  new List<int>();
    [HideInInspector]
    public List<int> defaultRollerXID =  new List<int>();
    [HideInInspector]
    public List<int> defaultRollerYID =  new List<int>();
    [HideInInspector]
    public List<int> defaultForceID =  new List<int>();
    public List<Vector2> defaultForceVec =  new List<Vector2>();


    public bool saveConditions;
    public bool saveMdl;
    public bool saveElemSen;
    public bool saveNdlSen;
    public bool saveIter;
    public bool saveTexture;

    public BESOStatus status;

    public Solution SolutionA;
    public Solution SolutionB;
    public Solution SolutionC;
    public Solution SolutionD;

    [Header("Debug")]
    public bool DebugMode;

    /// <summary>
    /// Created in Awake only in DebugMode and again on every Reset; it is started and stopped only
    /// in DebugMode.
    /// </summary>
    Stopwatch stopwatch;

    public BrushSystem brushSystem;
    public BESO ibeso;
    public Texture2D recorded_Texture;
    /// <summary>
    /// Score weight per element and solution: N rows by 4 columns, with column k for solution A to
    /// D in that order.
    /// </summary>
    public double[,] omega_s;
    [HideInInspector]
    public double[] Scores;
    public bool[] Separate;
    /// <summary>
    /// Counts RunBESO frames since the last Reset; the first counted frame starts the debug
    /// stopwatch.
    /// </summary>
    private int start;
    public bool scored;


    void Awake()
    {
        if (DebugMode)
        {
            stopwatch =  new Stopwatch();
        }

        // Stop matches no case in Update, so nothing is stepped until Run or Reset sets another
        // status.
        status =  BESOStatus.Stop;
        Separate =  new bool[] {true, true, true, true};

        // Init BESO
        ibeso =  new BESO(
            SolidDomain, VoidDomain, 
            rmin, E, nu, ert, p, vf, iter_max,
            0, lambda_e, lambda_s, lambda_d
        );
        // StartBCs writes into the lists of ibeso, so it must come after the constructor.
        StartBCs();
        ibeso.Initialize(nelx, nely, smoothing);

        // ResetScoreWeights reads ibeso.N, so it comes after the BESO is built and initialized.
        ResetScoreWeights();
        brushSystem.UpdateResolution();

        Scores =  new double[4];

        if (DebugMode)
        {
            UnityEngine.Debug.Log(ibeso.initInfo);
        }
    }

    void Update()
    {
        // Only Run and Reset do work; Stop, Pause and Options leave the frame idle.
        switch (status)
        {
            case BESOStatus.Run:
                RunBESO();
                break;
            case BESOStatus.Reset:
                ResetBESO();
                break;
        }
    }


    // Boundary Conditions
    public void StartBCs()
    {
        // Node ids run column by column with nely+1 nodes per column, so ids 0 to nely form the
        // first column; with nely = 20 that is ids 0 to 20.
        for (int i = 0; i < nely+1; i++)
        {
            ibeso.FixedID.Add(i);
            defaultFixedID.Add(i);
        }

        // Middle node of the last column. With nelx = 32 and nely = 20 there are 33*21 = 693 nodes
        // and ceil(21/2) = 11, so center = 682, which is column 32, position 10 of 0 to 20.
        int center =  (nelx+1)*(nely+1) - (int)Math.Ceiling((nely+1)/2.0);
        ibeso.ForceID.Add(center);
        // Unit load pointing in negative y, kept both in ibeso and in the defaults.
        ibeso.ForceVec.Add(new Vector2(0, -1f));
        defaultForceID.Add(center);
        defaultForceVec.Add(new Vector2(0, -1f));


        // Apply non-design domains
        SolidDomain =  new List<int>();
        VoidDomain =  new List<int>();
        for (int i = 0; i < ibeso.ForceID.Count; i++)
        {
            ApplyNonDesignDomain(ibeso.ForceID[i]);
        }
        // Keeps the first copy of each id, in its original order.
        SolidDomain =  SolidDomain.GroupBy(x => x).Select(y => y.First()).ToList();
        VoidDomain =  VoidDomain.GroupBy(x => x).Select(y => y.First()).ToList();

        // The solid list becomes NonVoidDomain and the void list NonSolidDomain; the lists are
        // shared with ibeso, not copied.
        ibeso.NonVoidDomain =  SolidDomain;
        ibeso.NonSolidDomain =  VoidDomain;
    }
    public void DefaultConditions()
    {
        // These are reference assignments, so ibeso and the default lists become the same objects,
        // and later changes to ibeso.FixedID and the others also change the defaults.
        ibeso.FixedID =  defaultFixedID;
        ibeso.RollerXID =  defaultRollerXID;
        ibeso.RollerYID =  defaultRollerYID;

        ibeso.ForceID =  defaultForceID;
        ibeso.ForceVec =  defaultForceVec;
        
        // Apply non-design domains
        for (int i = 0; i < ibeso.ForceID.Count; i++)
        {
            // SolidDomain and VoidDomain are not cleared first, so ids from earlier calls stay and
            // the new ones are added to them.
            ApplyNonDesignDomain(ibeso.ForceID[i]);
        }
        SolidDomain =  SolidDomain.GroupBy(x => x).Select(y => y.First()).ToList();
        VoidDomain =  VoidDomain.GroupBy(x => x).Select(y => y.First()).ToList();

        ibeso.NonVoidDomain =  SolidDomain;
        ibeso.NonSolidDomain =  VoidDomain;
    }

    public void ApplyNonDesignDomain(int nd_id)
    {
        // Splits the node id into its column (row) and its position in that column (col). Elements
        // are numbered nely per column, so the four elements touching the node follow from these
        // two values.
        int row =  Mathf.FloorToInt((nd_id/(nely+1)));
        int col =  nd_id % (nely+1);

        // Example with nelx = 32, nely = 20 and node 682: row = 32 and col = 10, giving DL = 629,
        // DR = 630, UL = 649 and UR = 650. The limit is 640, so only DL and DR are added.
        int DL =  col-1 + ((row-1)*nely);
        int DR =  col + ((row-1)*nely);
        int UL =  col-1 + (row*nely);
        int UR =  col + (row*nely);

        int max_nelemnts =  nelx * nely;

        // Elements left of the first column, below the bottom row or above the top row don't exist,
        // and ids at or past nelx*nely fall outside the last column, so those are skipped.
        if (col > 0 && row > 0 && DL < max_nelemnts)
        {
            if (!SolidDomain.Contains(DL))    SolidDomain.Add(DL); 
        }
        if (row > 0 && col < nely && DR < max_nelemnts)
        {  
            if (!SolidDomain.Contains(DR))    SolidDomain.Add(DR); 
        }
        if (col > 0 && UL < max_nelemnts)
        {
            if (!SolidDomain.Contains(UL))    SolidDomain.Add(UL); 
        }
        if (col < nely && UR < max_nelemnts)
        {
            if (!SolidDomain.Contains(UR))    SolidDomain.Add(UR);
        }
    }




    public void Run()
    {
        // Status Run makes Update call RunBESO every frame.
        gameManager.start =  true;
        status =  BESOStatus.Run;
        gameManager.running =  true;        
    }
    void RunBESO()
    {
        // checkConvergence is cleared once all four Solutions finish and set again by ResetBESO,
        // so polling stops until the next reset.
        if (checkConvergence)
        {           
            start++;
            if (start == 1 && DebugMode)
            {
                stopwatch.Start();
            }

            if (scored)
            {            
                scored =  false;
            }

            // Check convergence
            int finished =  0;
            // Counts finished Solutions; the run ends only when all four have finished.
            if (SolutionA.finished)    finished++;
            if (SolutionB.finished)    finished++;
            if (SolutionC.finished)    finished++;
            if (SolutionD.finished)    finished++;

            if (finished == 4)
            {
                status =  BESOStatus.Stop;
                checkConvergence =  false;

                gameManager.allowScoring =  true;
                gameManager.allowSave =  true;
                gameManager.pause =  true;
                gameManager.running =  false;

                gameManager.runned =  true;

                if (DebugMode)
                {
                    stopwatch.Stop();

                    UnityEngine.Debug.Log(stopwatch.Elapsed.TotalMilliseconds);
                }
            }
            else
            {
                // Saving stays off while any Solution is still running.
                gameManager.allowSave =  false;                
            }             
        }
    }

    public void Reset()
    {
        start =  0;
        // New stopwatch so a debug timing starts from zero for the next run.
        stopwatch =  new Stopwatch();
        // Rebuilt from the current parameters, so edits to rmin, vf, smoothing and the others take
        // effect here.
        ibeso =  new BESO(
            SolidDomain, VoidDomain, 
            rmin, E, nu, ert, p, vf, iter_max,
            0, lambda_e, lambda_s, lambda_d
        );
        ibeso.Initialize(nelx, nely, smoothing);

        // Reapplies the boundary conditions that StartBCs recorded in Awake onto the new instance.
        DefaultConditions();

        // Brush resolution and score weights are rebuilt only when GameManager reports a
        // resolution change; ResetScoreWeights then reads the new ibeso.N.
        if (gameManager.res_changed)
        {
            brushSystem.UpdateResolution();
            ResetScoreWeights();

            gameManager.res_changed =  false;
        }

        gameManager.running =  false;
        gameManager.allowScoring =  false;
        gameManager.allowSave =  false;
        gameManager.runned =  false;
        gameManager.start =  false;

        // From here on, Update runs ResetBESO every frame until all four Solutions report Reset.
        status =  BESOStatus.Reset;
    }
    void ResetBESO()
    {
        int reset =  0;
        // Counts the Solutions already in Reset. Until all four are, the status stays Reset and
        // the count is retried next frame.
        if (SolutionA.status == BESOStatus.Reset)    reset++;
        if (SolutionB.status == BESOStatus.Reset)    reset++;
        if (SolutionC.status == BESOStatus.Reset)    reset++;
        if (SolutionD.status == BESOStatus.Reset)    reset++;

        if (reset == 4)
        {
            SolutionA.status =  BESOStatus.Reset;
            SolutionB.status =  BESOStatus.Reset;
            SolutionC.status =  BESOStatus.Reset;
            SolutionD.status =  BESOStatus.Reset;
            status =  BESOStatus.Stop;
        }
        // Set on every pass so the next Run polls for convergence again.
        checkConvergence =  true;
    }
    public void ResetScoreWeights()
    {
        // Reset Score weights
        omega_s =  new double[ibeso.N,4];
        for (int i = 0; i < ibeso.N; i++)
        {
            omega_s[i,0] =  1.0;
            omega_s[i,1] =  1.0;
            omega_s[i,2] =  1.0;
            omega_s[i,3] =  1.0;
        }
    }

    // Update subjective weights
    public void ScoreBESO()
    {
        // Skips scoring until every Solution has a density array; each Xe must hold at least
        // ibeso.N entries.
        if (SolutionA._BESO.Xe.Length != 0 && SolutionB._BESO.Xe.Length != 0 && SolutionC._BESO.Xe.Length != 0 && SolutionD._BESO.Xe.Length != 0)
        {
            for (int i = 0; i < ibeso.N; i++)
            {
                // Weight = 1 + lambda_s * 0.1 * Xe[i] * score. With lambda_s = 1, Xe[i] = 1 and a
                // score of 5 this gives 1.5, while an element with Xe[i] = 0 keeps 1.
                omega_s[i,0] =  1 + (lambda_s) * 0.1f * SolutionA._BESO.Xe[i] * Scores[0];
                omega_s[i,1] =  1 + (lambda_s) * 0.1f * SolutionB._BESO.Xe[i] * Scores[1];
                omega_s[i,2] =  1 + (lambda_s) * 0.1f * SolutionC._BESO.Xe[i] * Scores[2];
                omega_s[i,3] =  1 + (lambda_s) * 0.1f * SolutionD._BESO.Xe[i] * Scores[3];
            }
        }
    }

    // Save stuff
    public void SaveWeightTexture()
    {
        SaveModel.WriteWeights(brushSystem.elem_weights, SavePath);
    }

    public void UpdateWeights()
    {
        // Only passes lambda_s on to the BESO of each Solution; omega_s stays as it is until
        // ScoreBESO runs.
        SolutionA._BESO.lambda_s =  lambda_s;
        SolutionB._BESO.lambda_s =  lambda_s;
        SolutionC._BESO.lambda_s =  lambda_s;
        SolutionD._BESO.lambda_s =  lambda_s;
    }

    public void Pause()
    {
        // Pause matches no case in Update, so stepping halts; Run sets the Run status again to
        // resume.
        status =  BESOStatus.Pause;
        gameManager.running =  false;
        gameManager.pause =  true;
    }

    public void Quit()
    {
        // Has no effect in the Unity editor; it closes a built player.
        Application.Quit();
    }
}

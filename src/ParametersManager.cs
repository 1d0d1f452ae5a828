/*
 * Runs the options panel that edits BESOManager's solver settings: mesh resolution, filter radius,
 * volume fraction, material constants and the three objective weights. OpenPanel snapshots the
 * current values, switches the status to Options, locks solutions, turns off the main buttons and
 * syncs every slider and its label. The slider handlers write each edit straight into BESOManager,
 * and into ibeso for the scalar solver settings, so changes land at once. CheckParas keeps the
 * edits, rebuilding the boundary conditions when the resolution moved and rescoring when the
 * scoring weight moved. CancelParas writes the snapshot back.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ParametersManager : MonoBehaviour
{
    /// <summary>
    /// Animator on ParameterPanel. It can be null, so every Play call below is guarded.
    /// </summary>
    private Animator anim;

    [Header("Managers")]
    public BESOManager besoManager;
    public GameManager gameManager;
    public BrushSystem brushSystem;

    /// <summary>
    /// Snapshot taken by OpenPanel. CancelParas writes these recorded_ values back into BESOManager
    /// and ibeso.
    /// </summary>
    [Header("Recorded parameters")]
    private int recorded_nelx;
    private int recorded_nely;
    private double recorded_rmin;
    private double recorded_vf;
    /// <summary>
    /// The initial 1s never reach BESOManager, because OpenPanel overwrites them before CancelParas
    /// can use them.
    /// </summary>
    [Header("Weights")]
    private double recorded_structural_w = 1;
    private double recorded_scoring_w = 1;
    private double recorded_drawing_w = 1;
    [Header("Material parameters")]
    private double recorded_E;
    private double recorded_nu;
    /// <summary>
    /// Status that was in force before the panel opened. Only CancelParas restores it.
    /// </summary>
    private BESOStatus recorded_status;

    [Header("GameObjects")]
    public GameObject ParameterPanel;
    public GameObject PreviewMeshPanel;

    [Header("Sliders")]
    public Slider ResX_Sld;
    public Slider ResY_Sld;
    public Slider Rmin_Sld;
    public Slider Vf_Sld;
    public Slider E_Sld;
    public Slider nu_Sld;
    public Slider structural_weight_Sld;
    public Slider scoring_weight_Sld;
    public Slider drawing_weight_Sld;

    //parameter settings
    public bool changed_Res = false;
    /// <summary>
    /// Set by ChangeScoringWeight, and CheckParas rescores only when it is set. changed_Res above
    /// plays the same role for ChangeResolutionX/Y: in CheckParas it decides whether boundary
    /// conditions are rebuilt, and in CancelParas whether the ibeso lists are restored.
    /// </summary>
    bool changed_scoreW = false;


    // Start is called before the first frame update
    void Start()
    {
        // Fetched once. OpenPanel, CheckParas and CancelParas skip the animation if the panel has
        // no Animator.
        anim = ParameterPanel.GetComponent<Animator>();
    }

    /// <summary>
    /// Must run before CancelParas, because the snapshot it takes is what CancelParas restores.
    /// </summary>
    public void OpenPanel()   
    {
        // The Options status, solution lock and disabled buttons hold for as long as the panel is
        // open. CheckParas and CancelParas undo them; CancelParas puts back the status recorded
        // here.
        recorded_status = besoManager.status;
        besoManager.status = BESOStatus.Options;
        gameManager.lockSolutions = true;
        gameManager.active_Btns = false;
        DisableButtons();

        if (anim)
        {
            anim.Play("MoveIn");
        }
      
        recorded_nelx = besoManager.nelx;
        // Assigning Slider.value fires onValueChanged when the value differs, so any handler wired
        // to the slider may run here. The explicit label write keeps the text right even when the
        // value was already equal and no event fires.
        ResX_Sld.value = recorded_nelx;
        ResX_Sld.GetComponentInChildren<Text>().text = recorded_nelx.ToString();

        recorded_nely = besoManager.nely;
        ResY_Sld.value = recorded_nely;
        ResY_Sld.GetComponentInChildren<Text>().text = recorded_nely.ToString();

        recorded_rmin = besoManager.rmin;
        // The double settings are narrowed to float for the slider, while the snapshot keeps the
        // full double.
        Rmin_Sld.value = (float)recorded_rmin;
        Rmin_Sld.GetComponentInChildren<Text>().text = recorded_rmin.ToString();

        recorded_vf = besoManager.vf;
        Vf_Sld.value = (float)recorded_vf;
        Vf_Sld.GetComponentInChildren<Text>().text = recorded_vf.ToString();

        recorded_E = besoManager.E;
        E_Sld.value = (float)recorded_E;
        E_Sld.GetComponentInChildren<Text>().text = recorded_E.ToString();

        recorded_nu = besoManager.nu;
        nu_Sld.value = (float)recorded_nu;
        nu_Sld.GetComponentInChildren<Text>().text = recorded_nu.ToString();

        recorded_structural_w = besoManager.lambda_e;
        structural_weight_Sld.value = (float)recorded_structural_w;
        structural_weight_Sld.GetComponentInChildren<Text>().text = recorded_structural_w.ToString();

        recorded_scoring_w = besoManager.lambda_s;
        scoring_weight_Sld.value = (float)recorded_scoring_w;
        scoring_weight_Sld.GetComponentInChildren<Text>().text = recorded_scoring_w.ToString();

        recorded_drawing_w = besoManager.lambda_d;
        drawing_weight_Sld.value = (float)recorded_drawing_w;
        drawing_weight_Sld.GetComponentInChildren<Text>().text = recorded_drawing_w.ToString();

        // These are cleared after every slider has been synced, so flags raised by that syncing
        // are dropped and only later user edits count as a resolution or scoring weight change.
        gameManager.res_changed = false;
        changed_Res = false;
        changed_scoreW = false;
    }

    /// <summary>
    /// Applies the panel. A resolution change discards every support and load and the applied
    /// painting, and scores are recomputed only if the scoring weight moved.
    /// </summary>
    public void CheckParas() 
    {
        
        if (anim)
        {
            anim.Play("MoveOut");
        }

        // Only the flag is set here. CancelParas calls gameManager.DefaultBtns instead.
        gameManager.active_Btns = true;
        //if resolution has been changed
        if (changed_Res)
        {
            // res_changed is read by PreviewMeshManager's Update, which rebuilds and shows the
            // preview and then clears the flag. OpenScoringPanel also reads it and clears the
            // scores when it finds it set.
            gameManager.res_changed = true;

            // These run on the nelx and nely that ChangeResolutionX/Y have already written into
            // BESOManager.
            besoManager.Reset();
            besoManager.ResetScoreWeights();

            changed_Res = false;

            //if user reset the structural settings, we need to do this to update structral settings to beso from settings manager and initialize the structural settings
            besoManager.ibeso.FixedID = new List<int>();
            // Each list gets its own new instance rather than one list shared by ibeso and the
            // default, so a later in-place edit to one leaves the other alone.
            besoManager.defaultFixedID = new List<int>();
            besoManager.ibeso.RollerXID = new List<int>();
            besoManager.defaultRollerXID = new List<int>();
            besoManager.ibeso.RollerYID = new List<int>();
            besoManager.defaultRollerYID = new List<int>();
            besoManager.ibeso.ForceID = new List<int>();
            besoManager.defaultForceID = new List<int>();
            besoManager.ibeso.ForceVec = new List<Vector2>();
            besoManager.defaultForceVec = new List<Vector2>();

            // StartBCs runs after every support and load list has been emptied, so it starts with
            // no supports and no loads.
            besoManager.StartBCs();
            // The drawing panel then starts a texture of the new size.
            besoManager.recorded_Texture = null;
        }
        gameManager.lockSolutions = false;


        // Closing the panel hides the mesh preview at once instead of waiting for
        // PreviewMeshManager's 3-second timer.
        if (PreviewMeshPanel.activeSelf)
        {
            PreviewMeshPanel.SetActive(false);
        }


        if (changed_scoreW)
        {
            // Rescoring is skipped when nothing has been run or scored yet.
            if (gameManager.runned || besoManager.scored)
            {
                besoManager.ScoreBESO();
            }
        }


        // Reset runs on every apply. After a resolution change it therefore runs twice: once
        // before the boundary conditions are rebuilt and once here.
        besoManager.Reset();
    }

    /// <summary>
    /// Undoes every edit made since OpenPanel by writing the snapshot back, so OpenPanel must have
    /// run first.
    /// </summary>
    public void CancelParas()
    {
        if (anim)
        {
            anim.Play("MoveOut");
        }

        changed_scoreW = false;
        besoManager.status = recorded_status;

        gameManager.DefaultBtns();

        // ibeso's support and load lists are pointed back at the default lists only when the
        // resolution was untouched. The assignment shares the same list objects; it does not copy
        // them.
        if (!changed_Res)
        {
            besoManager.ibeso.FixedID = besoManager.defaultFixedID;

            besoManager.ibeso.RollerXID = besoManager.defaultRollerXID;

            besoManager.ibeso.RollerYID = besoManager.defaultRollerYID ;

            besoManager.ibeso.ForceID = besoManager.defaultForceID;

            besoManager.ibeso.ForceVec = besoManager.defaultForceVec;
        }

        // nelx and nely go only to BESOManager, while the scalar settings below go to both
        // BESOManager and ibeso. This matches where the Change handlers wrote them, so each edited
        // field is put back.
        besoManager.nelx = recorded_nelx;
        besoManager.nely = recorded_nely;
        
        besoManager.ibeso.rmin = recorded_rmin;
        besoManager.rmin = recorded_rmin;

        besoManager.ibeso.vf = recorded_vf;
        besoManager.vf = recorded_vf;

        besoManager.ibeso.E = recorded_E;
        besoManager.E = recorded_E;

        besoManager.ibeso.nu = recorded_nu;
        besoManager.nu = recorded_nu;

        besoManager.lambda_e = recorded_structural_w;
        besoManager.lambda_s = recorded_scoring_w;
        besoManager.lambda_d = recorded_drawing_w;  

        gameManager.lockSolutions = false;
        gameManager.active_Btns = true;

        if (PreviewMeshPanel.activeSelf)
        {
            PreviewMeshPanel.SetActive(false);
        }
    }

    public void ChangeResolutionX(float value) 
    {
        
        // For a whole-number value, an odd resolution is rounded up to the next even one: 7 gives
        // 7 + 7 % 2 = 8, while 8 gives 8 + 0 = 8.
        besoManager.nelx = (int)(value+(value % 2));

        ResX_Sld.GetComponentInChildren<Text>().text = besoManager.nelx.ToString();
        // res_changed makes PreviewMeshManager redraw the preview on its next Update. changed_Res
        // tells CheckParas to rebuild the boundary conditions.
        gameManager.res_changed = true;
        changed_Res = true;
    }

    public void ChangeResolutionY(float value) 
    {
        

        // Same even rounding as ChangeResolutionX, e.g. 11 becomes 12.
        besoManager.nely = (int)(value + value % 2);

        ResY_Sld.GetComponentInChildren<Text>().text = besoManager.nely.ToString();
        gameManager.res_changed = true;
        changed_Res = true;
    }

    public void ChangeRmin(float value)
    {
        // Written to both ibeso and BESOManager so the two agree. The label reads back ibeso's
        // value.
        besoManager.ibeso.rmin = value;
        besoManager.rmin = value;
        Rmin_Sld.GetComponentInChildren<Text>().text = besoManager.ibeso.rmin.ToString();
    }

    public void ChangeVf(float value)
    {
        besoManager.ibeso.vf = value;
        besoManager.vf = value;
        Vf_Sld.GetComponentInChildren<Text>().text = besoManager.ibeso.vf.ToString();
    }

    public void ChangeE(float value)
    {
        besoManager.ibeso.E = value;
        besoManager.E = value;
        E_Sld.GetComponentInChildren<Text>().text = besoManager.ibeso.E.ToString();
    }

    public void ChangeNU(float value)
    {
        besoManager.ibeso.nu = value;
        besoManager.nu = value;
        nu_Sld.GetComponentInChildren<Text>().text = besoManager.ibeso.nu.ToString();
    }

    public void ChangeStructuralWeight(float value)
    {
        // Only BESOManager's lambda_e is set. Structural and drawing weight edits raise no flag,
        // so CheckParas does nothing extra for them.
        besoManager.lambda_e = value;
        structural_weight_Sld.GetComponentInChildren<Text>().text = besoManager.lambda_e.ToString();
    }

    public void ChangeDrawingWeight(float value) 
    {
        besoManager.lambda_d = value;
        drawing_weight_Sld.GetComponentInChildren<Text>().text = besoManager.lambda_d.ToString();
    }

    public void ChangeScoringWeight(float value)
    {
        besoManager.lambda_s = value;
        scoring_weight_Sld.GetComponentInChildren<Text>().text = besoManager.lambda_s.ToString();
        // Read by CheckParas to rerun ScoreBESO. CancelParas and OpenPanel clear it.
        changed_scoreW = true;
    }






    /// <summary>
    /// Turns off the main GameManager buttons while the panel is open. ParasBtn is not in this
    /// list.
    /// </summary>
    public void DisableButtons()
    {
        gameManager.RunBtn.GetComponent<Button>().interactable = false;
        gameManager.StopBtn.GetComponent<Button>().interactable = false;
        gameManager.ResetBtn.GetComponent<Button>().interactable = false;
        gameManager.ScoreBtn.GetComponent<Button>().interactable = false;
        gameManager.OptionsBtn.GetComponent<Button>().interactable = false;
        gameManager.SetConditionsBtn.GetComponent<Button>().interactable = false;
        gameManager.DrawBtn.GetComponent<Button>().interactable = false;
        gameManager.IOBtn.GetComponent<Button>().interactable = false;
        gameManager.LibraryBtn.GetComponent<Button>().interactable = false;
        gameManager.InfoBtn.GetComponent<Button>().interactable = false;
    }


}

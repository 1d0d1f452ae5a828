/*
 * Runs the boundary-condition panel, where supports and loads are placed on the mesh through
 * BCMesh. OpenPanel disables the main buttons, sets the Options status, shows both panels, and
 * copies BESOManager's default support and load lists and SolidDomain for CancelPanel to restore.
 * The Set*Supports and SetLoads methods pick one placement mode on BCMesh at a time, and the load
 * sub-panel reads a force vector from two input fields. CheckPanel hands BCMesh's lists to both
 * ibeso and the defaults, then resets BESOManager and its score weights.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;


public class SetConditionsManager : MonoBehaviour
{
    //for temp save the changes from users
    private List<int> recorded_FixedID = new List<int>(); 
    private List<int> recorded_RollerXID = new List<int>(); 
    private List<int> recorded_RollerYID = new List<int>(); 
    private List<int> recorded_ForceID = new List<int>(); 
    private List<Vector2> recorded_ForceVec = new List<Vector2>();
    private List<int> recorded_SolidDomain = new List<int>();
    /// <summary>
    /// Status before opening. Only CancelPanel puts it back.
    /// </summary>
    private BESOStatus recorded_status;

    [Header("GameObjects")]
    public GameObject SetConditionsPanel;
    public GameObject Settings;
    public BCMesh bcMesh;
    public GameObject SetLoadPanel;

    [Header("Managers")]
    public GameManager gameManager;
    public BESOManager besoManager;

    Animator anim;
    /// <summary>
    /// anim drives SetConditionsPanel and anim2 drives Settings. Both play the same clips together.
    /// </summary>
    Animator anim2;




    // Start is called before the first frame update
    void Start()
    {
        // Both panels start hidden, and OpenPanel shows them.
        Settings.SetActive(false);
        SetConditionsPanel.SetActive(false);
        anim = SetConditionsPanel.GetComponent<Animator>();
        anim2 = Settings.GetComponent<Animator>();
    }

    public void OpenPanel() 
    {
        gameManager.active_Btns = false;
        DisableButtons();

        recorded_status = besoManager.status;
        besoManager.status = BESOStatus.Options;
        SetConditionsPanel.SetActive(true);
        Settings.SetActive(true);
        gameManager.lockSolutions = true;

        anim.Play("InfoMoveIn");
        anim2.Play("InfoMoveIn");

        // GetRange(0, Count) makes a new list holding every element. Ints and Vector2 values are
        // copied, so in-place edits to the default lists leave the snapshot unchanged.
        recorded_FixedID = besoManager.defaultFixedID.GetRange(0, besoManager.defaultFixedID.Count);

        recorded_RollerXID = besoManager.defaultRollerXID.GetRange(0, besoManager.defaultRollerXID.Count);

        recorded_RollerYID = besoManager.defaultRollerYID.GetRange(0, besoManager.defaultRollerYID.Count); 

        recorded_ForceID = besoManager.defaultForceID.GetRange(0, besoManager.defaultForceID.Count);

        recorded_ForceVec = besoManager.defaultForceVec.GetRange(0, besoManager.defaultForceVec.Count);

        recorded_SolidDomain = besoManager.SolidDomain.GetRange(0, besoManager.SolidDomain.Count);


    }

    public void CheckPanel()
    {
        // Removes duplicate IDs and keeps the first occurrence in order: [3, 5, 3, 7] becomes [3,
        // 5, 7].
        besoManager.SolidDomain = besoManager.SolidDomain.GroupBy(x => x).Select(y => y.First()).ToList();

        // These are reference assignments. BCMesh, ibeso and the defaults now share the same list
        // objects, so an in-place change through any of them shows in all three.
        besoManager.ibeso.FixedID = bcMesh.fix_ID;
        besoManager.defaultFixedID = bcMesh.fix_ID;

        besoManager.ibeso.RollerXID = bcMesh.rollerX_ID;
        besoManager.defaultRollerXID = bcMesh.rollerX_ID;

        besoManager.ibeso.RollerYID = bcMesh.rollerY_ID;
        besoManager.defaultRollerYID = bcMesh.rollerY_ID;

        besoManager.ibeso.ForceID = bcMesh.force_ID;
        besoManager.defaultForceID = bcMesh.force_ID;

        besoManager.ibeso.ForceVec = bcMesh.force_Vec;
        besoManager.defaultForceVec = bcMesh.force_Vec;

        // reset beso for everything is reloaded
        besoManager.Reset();
        //initialize the new created elements related score weights
        besoManager.ResetScoreWeights();


        gameManager.active_Btns = true;

        anim.Play("InfoMoveOut");
        anim2.Play("InfoMoveOut");
        gameManager.lockSolutions = false;

        SetConditionsPanel.SetActive(false);
        Settings.SetActive(false);
      
    }

    public void CancelPanel()
    {
        // Only the defaults, SolidDomain and the status are restored here. The ibeso lists are left
        // as they are.
        besoManager.defaultFixedID = recorded_FixedID;

        besoManager.defaultRollerXID = recorded_RollerXID;

        besoManager.defaultRollerYID = recorded_RollerYID;

        besoManager.defaultForceID = recorded_ForceID;

        besoManager.defaultForceVec = recorded_ForceVec;

        besoManager.SolidDomain = recorded_SolidDomain;

        besoManager.status = recorded_status;

        gameManager.active_Btns = true;

        anim.Play("InfoMoveOut");
        anim2.Play("InfoMoveOut");
        gameManager.lockSolutions = false;

        SetConditionsPanel.SetActive(false);
        Settings.SetActive(false);
    }


    /// <summary>
    /// Each of these mode setters turns one of BCMesh's four placement flags on and the other three
    /// off.
    /// </summary>
    public void SetLoads()
    {
        bcMesh.setFix = false;
        bcMesh.setRollerX = false;
        bcMesh.setRollerY = false;
        bcMesh.setLoad = true;
    }

    /// <summary>
    /// Cancels a pending load entry if its panel is showing, which also clears BCMesh.pause.
    /// </summary>
    public void CheckSetting() 
    {
        if (SetLoadPanel.activeInHierarchy)
        {
            SetLoadCancel();
        }
    }


    public void SetLoadCheck()
    {
        // Fields are matched by GameObject name. With X "2" and Y "-1", the load passed on is (2,
        // -1).
        InputField[] inputfields = SetLoadPanel.GetComponentsInChildren<InputField>();

        float x = 0, y = 0;
        foreach (InputField inputfield in inputfields)
        {
            if (inputfield.name == "InputField_X")
            {
                // Numbers are read in the current culture. Empty or non-numeric text keeps the
                // panel open and the mesh paused for a correction. A missing field leaves its
                // component at 0.
                if (!float.TryParse(inputfield.text, out x)) return;
            }
            if (inputfield.name == "InputField_Y")
            {
                if (!float.TryParse(inputfield.text, out y)) return;
            }
        }
        // The panel closes and the mesh resumes only after both numbers have parsed.
        SetLoadPanel.SetActive(false);

        bcMesh.SetLoadCheck(new Vector2(x, y));

        
        bcMesh.pause = false;
    }

    public void SetLoadCancel()
    {
        SetLoadPanel.SetActive(false);
        bcMesh.SetLoadCancel();

        bcMesh.pause = false;
    }

    public void SetFixSupports()
    {
        bcMesh.setFix = true;
        bcMesh.setRollerX = false;
        bcMesh.setRollerY = false;
        bcMesh.setLoad = false;
    }

    public void SetRollerXSupports()
    {
        bcMesh.setFix = false;
        bcMesh.setRollerX = true;
        bcMesh.setRollerY = false;
        bcMesh.setLoad = false;
    }

    public void SetRollerYSupports()
    {
        bcMesh.setFix = false;
        bcMesh.setRollerX = false;
        bcMesh.setRollerY = true;
        bcMesh.setLoad = false;
    }
   
    public void ClearSetting()
    {
        bcMesh.ClearEverything();
    }

    /// <summary>
    /// SetConditionsBtn is not in this list.
    /// </summary>
    public void DisableButtons()
    {
        gameManager.RunBtn.GetComponent<Button>().interactable = false;
        gameManager.StopBtn.GetComponent<Button>().interactable = false;
        gameManager.ResetBtn.GetComponent<Button>().interactable = false;
        gameManager.ScoreBtn.GetComponent<Button>().interactable = false;
        gameManager.ParasBtn.GetComponent<Button>().interactable = false;
        gameManager.OptionsBtn.GetComponent<Button>().interactable = false;
        gameManager.DrawBtn.GetComponent<Button>().interactable = false;
        gameManager.IOBtn.GetComponent<Button>().interactable = false;
        gameManager.LibraryBtn.GetComponent<Button>().interactable = false;
        gameManager.InfoBtn.GetComponent<Button>().interactable = false;
    }

}

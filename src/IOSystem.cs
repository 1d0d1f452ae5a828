/*
 * Drives the save and load panel. OpenIOPanel records besoManager's save flags and status and
 * locks the main UI; the toggle handlers then change those flags directly, and CancelIO puts the
 * recorded values back. A mode setter (SaveMode, OpenMdlMode, OpenTexMode or SaveTexMode) sets the
 * dialog kind and a state number, and SelectFile then runs the Select coroutine on the OxOD file
 * dialog. When the dialog returns a path, Select calls Save, ReadMdl, ReadTexture or
 * SaveCurTexture according to state; when it returns null, the texture cases undo the drawing
 * pause. ReadBESOModel parses the key/value files that SaveModel.WriteBESOModel writes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using OxOD;
using Unity.Collections;
using UnityEngine.Rendering;
using UnityEngine.UI;

[System.Serializable]
public class IOSystem : MonoBehaviour
{
    [Header("OxOD Reference")]
    public FileDialog dialog;

    [Header("File Dialogue Options")]
    public string defaultPath;        // The root path for the file selector.
    public FileDialog.FileDialogMode mode;           // Set FileDialog mode
    public string extensions;         // Filter file extensions
    /// <summary>
    /// Select handles any value other than 1, 2 or 3 the same way as 0.
    /// </summary>
    public int state;                 // 0-save, 1-read model, 2-superimpose texture, 3-save texture

    /// <summary>
    /// Select passes this only in its Open branch; the Save and folder dialogs never receive it.
    /// </summary>
    public int maxSize = -1;          // The maximum number of bytes to get; any larger files will be skipped.
    public bool saveLastPath = true;  // Save changes to the file path and re-select that file when next opened?
    /// <summary>
    /// Holds the last path the dialog returned. It is the starting location for the next SelectFile
    /// and the base path for ReadMdl, ReadTexture and SaveCurTexture.
    /// </summary>
    public string result { get; set; }// Resulting file path

    [Header("Events")]
    public FileSelectEvent OnDialogueEnded;

    public class FileSelectEvent : UnityEvent<string> { }

    [Header("GameObjects")]
    public GameObject IOPanel;
    
    [Header("Managers")]
    public BESOManager besoManager;
    public GameManager gameManager;
    public DrawMesh drawMesh;
    public BrushSystem brushSystem;
    public Solution solutionA;

    [Header("GameObjects")]
    public Toggle Save_Conditions;
    public Toggle Save_ElemSensitivity;
    public Toggle Save_NdlSensitivity;
    public Toggle Save_MeshModel;
    public Toggle Save_Iteration;
    public Toggle Save_Texture;
    public Button CheckBtn;

    /// <summary>
    /// These are set by OpenIOPanel so that CancelIO can undo changes made through the toggles and
    /// restore the status that was in place before the panel opened.
    /// </summary>
    private bool recorded_conditions;
    private bool recorded_elemSensitivity;
    private bool recorded_ndlSensitivity;
    private bool recorded_meshmdl;
    private bool recorded_iteration;
    private bool recorded_savetexture;
    private BESOStatus recorded_status;
    
    /// <summary>
    /// Start takes this from IOPanel. Each panel movement checks it first, so a panel without an
    /// Animator still works but does not animate.
    /// </summary>
    private Animator anim;


    // Start is called before the first frame update
    public void Start()
    {
        // Disable the file dialogue at runtime
        dialog.gameObject.SetActive(false); 
        anim = IOPanel.GetComponent<Animator>();
    }

    /// <summary>
    /// The order of steps matters. The current status is recorded before it is overwritten with
    /// Options, so CancelIO can return to it. The toggles are then set from besoManager's current
    /// flags. The check button is enabled only when gameManager.allowSave is true.
    /// </summary>
    public void OpenIOPanel()
    {
        gameManager.active_Btns = false;

        // Disable Buttons of gameManager
        DisableButtons();
        
        recorded_status = besoManager.status;
        besoManager.status = BESOStatus.Options;
        gameManager.lockSolutions = true;

        if(anim)
            anim.Play("MoveIn");
        
        recorded_conditions = besoManager.saveConditions;
        recorded_elemSensitivity = besoManager.saveElemSen;
        recorded_ndlSensitivity = besoManager.saveNdlSen;
        recorded_meshmdl = besoManager.saveMdl;
        recorded_iteration = besoManager.saveIter;
        recorded_savetexture = besoManager.saveTexture;
        
        Save_Conditions.isOn = recorded_conditions;
        Save_ElemSensitivity.isOn = recorded_elemSensitivity;
        Save_NdlSensitivity.isOn = recorded_ndlSensitivity;
        Save_MeshModel.isOn = recorded_meshmdl;
        Save_Iteration.isOn = recorded_iteration;
        Save_Texture.isOn = recorded_savetexture;
        
        CheckBtn.interactable = gameManager.allowSave;
    }

    /// <summary>
    /// Puts back the flags and status recorded by OpenIOPanel and unlocks solutions.
    /// </summary>
    public void CancelIO()
    {
        if (anim)
            anim.Play("MoveOut");

        besoManager.saveConditions = recorded_conditions;
        besoManager.saveElemSen = recorded_elemSensitivity; 
        besoManager.saveNdlSen = recorded_ndlSensitivity; 
        besoManager.saveMdl = recorded_meshmdl; 
        besoManager.saveIter = recorded_iteration;
        besoManager.saveTexture = recorded_savetexture;
        besoManager.status = recorded_status;
        
        gameManager.lockSolutions = false;
        gameManager.active_Btns = true;
    }

    /// <summary>
    /// While the panel is open, each handler writes its toggle's value straight into besoManager.
    /// CancelIO later replaces these with the values recorded at opening; Save keeps them.
    /// </summary>
    public void ConditionsToggle(bool boolean) {besoManager.saveConditions = boolean;}
    public void MeshModelToggle(bool boolean) {besoManager.saveMdl = boolean;}
    public void ElemSenToggle(bool boolean) {besoManager.saveElemSen = boolean;}
    public void NdlSenToggle(bool boolean) {besoManager.saveNdlSen = boolean;}
    public void IterationToggle(bool boolean) {besoManager.saveIter = boolean;}
    public void TextureToggle(bool boolean) {besoManager.saveTexture = boolean;}

    /// <summary>
    /// Turns off the ten main buttons while the panel is shown. Each button is reached through its
    /// Button component.
    /// </summary>
    public void DisableButtons()
    {
        gameManager.RunBtn.GetComponent<Button>().interactable = false;
        gameManager.StopBtn.GetComponent<Button>().interactable = false;
        gameManager.ResetBtn.GetComponent<Button>().interactable = false;
        gameManager.ScoreBtn.GetComponent<Button>().interactable = false;
        gameManager.ParasBtn.GetComponent<Button>().interactable = false;
        gameManager.OptionsBtn.GetComponent<Button>().interactable = false;
        gameManager.SetConditionsBtn.GetComponent<Button>().interactable = false;
        gameManager.DrawBtn.GetComponent<Button>().interactable = false;
        gameManager.LibraryBtn.GetComponent<Button>().interactable = false;
        gameManager.InfoBtn.GetComponent<Button>().interactable = false;
    }

    /// <summary>
    /// Call one of the mode setters first, because Select reads both mode and state. The dialog
    /// reopens at the last chosen path, or at defaultPath if result is still null or empty.
    /// </summary>
    public void SelectFile()
    {
        StartCoroutine( Select( string.IsNullOrEmpty( result ) ? defaultPath : result ) );
    }

    public IEnumerator Select(string path)
    {
        Debug.Log( "[FileSelector] Starting file Dialogue at " + path );

        // Loading a texture (state 2) and saving one (state 3) pause drawing while the dialog is
        // open. ReadTexture, SaveCurTexture or the cancel branch below lifts the pause.
        if (mode == FileDialog.FileDialogMode.Open)
        {
            if(state == 2)
            {
                drawMesh.pause = true;
            }
            yield return StartCoroutine( dialog.Open( path, extensions, "OPEN FILE", null, maxSize, saveLastPath ) );
        }
        else if (mode == FileDialog.FileDialogMode.Save)
        {
            if (state == 3)
            {
                drawMesh.pause = true;
            }
            yield return StartCoroutine( dialog.Save( path, extensions, "SAVE FILE", null, saveLastPath ) );
        }
        else
        {
            // This branch handles FolderSelector, which SaveMode uses, and any other mode; all of
            // them get a folder picker.
            yield return StartCoroutine( dialog.SelectFolder( path, "SELECT FOLDER", null, saveLastPath ) );
        }

        // A null result means the dialog closed without a choice. In that case result keeps its
        // previous value and nothing is read or written.
        if( dialog.result != null )
        {
            result = dialog.result;
            switch (state)
            {
                case 0:
                    Save();
                    break;
                case 1:
                    ReadMdl();
                    break;
                case 2:
                    ReadTexture();
                    break;
                case 3:
                    SaveCurTexture();
                    break;
                // Any state outside 0 to 3 falls back to saving.
                default:
                    Save();
                    break;
            }
        }
        else
        {
            // Only the texture states paused drawing, so only they reset the boundary conditions
            // and resume on cancel.
            if (state == 2 || state == 3)
            {
                drawMesh.ResetBoundaryConditions();
                drawMesh.pause = false;
            }
        }
    }

    /// <summary>
    /// Each setter pairs a dialog mode with a state, so that Select opens the right dialog and then
    /// runs the matching action. State 3 saves the drawn texture, 0 picks a folder for a save, 1
    /// reads a model and 2 loads a texture.
    /// </summary>
    public void SaveTexMode()
    {
        mode = FileDialog.FileDialogMode.Save;
        state = 3;
    }

    public void SaveMode()
    {
        mode = FileDialog.FileDialogMode.FolderSelector;
        state = 0;
    }

    public void OpenMdlMode()
    {
        mode = FileDialog.FileDialogMode.Open;
        state = 1;
    }

    public void OpenTexMode()
    {
        mode = FileDialog.FileDialogMode.Open;
        state = 2;
    }

    public void SaveCurTexture()
    {
        // The file name is result with ".png" appended; for example, choosing "out/boundary"
        // writes "out/boundary.png".
        if(drawMesh.texture != null)
        {
            byte[] bytes = drawMesh.texture.EncodeToPNG();
            File.WriteAllBytes(result+".png", bytes);
            drawMesh.ResetBoundaryConditions();

            drawMesh.pause = false;
        }
    }

    /// <summary>
    /// Passes the chosen folder to besoManager and switches its status to Save, so the status
    /// recorded in OpenIOPanel is not restored on this path. It then unlocks solutions and buttons
    /// and slides the panel out.
    /// </summary>
    public void Save()
    {
        besoManager.SavePath = this.result;
        besoManager.status = BESOStatus.Save;
        gameManager.lockSolutions = false;
        gameManager.active_Btns = true;

        if (anim)
            anim.Play("MoveOut");
    }

    /// <summary>
    /// The order of steps is required. ReadBESOModel sets nelx and nely first; Reset then runs and
    /// the element weight array is sized from those values, so a 60 by 30 model gives 1800 zeroed
    /// weights.
    /// </summary>
    private void ReadMdl()
    {
        besoManager.ReadPath = this.result;
        ReadBESOModel(this.result);
        besoManager.Reset();
        besoManager.ResetScoreWeights();
        besoManager.brushSystem.elem_weights = new double[besoManager.nelx * besoManager.nely];
        // The drawing panel then starts a texture of the loaded model's size.
        besoManager.recorded_Texture = null;

        gameManager.lockSolutions = false;
        gameManager.active_Btns = true;

        if (anim)
            anim.Play("MoveOut");
    }

    /// <summary>
    /// Reads a line-based "Key,value" file as written by SaveModel.WriteBESOModel. Unmatched lines,
    /// such as section headers, are ignored. A missing file changes nothing. Numbers are parsed
    /// with the invariant culture, the same one SaveModel wrote them with. A malformed value
    /// throws.
    /// </summary>
    public void ReadBESOModel(string path)
    {
        if (System.IO.File.Exists(path))
        {
            using StreamReader stream = new StreamReader(path);
            // Every line is tested against every key. A count header such as "ForceID,3" reads its
            // next three lines itself, so those value lines never reach the key tests.
            while (!stream.EndOfStream)
            {
                string line = stream.ReadLine();
                if(line.StartsWith("CountX,"))
                {
                    string[] splits = line.Split(',');
                    besoManager.nelx = Int32.Parse(splits[1]);
                }
                if (line.StartsWith("CountY,"))
                {
                    string[] splits = line.Split(',');
                    besoManager.nely = Int32.Parse(splits[1]);
                }
                if (line.StartsWith("Rmin,"))
                {
                    string[] splits = line.Split(',');
                    besoManager.rmin = Double.Parse(splits[1], CultureInfo.InvariantCulture);
                }
                if (line.StartsWith("Vf,"))
                {
                    string[] splits = line.Split(',');
                    besoManager.vf = Double.Parse(splits[1], CultureInfo.InvariantCulture);
                }
                if (line.StartsWith("Ert,"))
                {
                    string[] splits = line.Split(',');
                    besoManager.ert = Double.Parse(splits[1], CultureInfo.InvariantCulture);
                }
                if (line.StartsWith("Smoothing,"))
                {
                    string[] splits = line.Split(',');
                    besoManager.smoothing = Boolean.Parse(splits[1]);
                }
                
                if (line.StartsWith("RandomPenalty,"))
                {
                    string[] splits = line.Split(',');
                    besoManager.randomPenalty = Int32.Parse(splits[1]);
                }
                // Only the first entry of seedArray is set from the file.
                if (line.StartsWith("Seed,"))
                {
                    string[] splits = line.Split(',');
                    besoManager.seedArray[0] = Int32.Parse(splits[1]);
                }


                if (line.StartsWith("LambdaE,"))
                {
                    string[] splits = line.Split(',');
                    besoManager.lambda_e = Double.Parse(splits[1], CultureInfo.InvariantCulture);
                }
                if (line.StartsWith("LambdaS,"))
                {
                    string[] splits = line.Split(',');
                    besoManager.lambda_s = Double.Parse(splits[1], CultureInfo.InvariantCulture);
                }
                if (line.StartsWith("LambdaD,"))
                {
                    string[] splits = line.Split(',');
                    besoManager.lambda_d = Double.Parse(splits[1], CultureInfo.InvariantCulture);
                }

                // The count sets the list's initial capacity. Each of the following count lines
                // holds one integer.
                if (line.StartsWith("ForceID"))
                {
                    int count = Int32.Parse(line.Split(',')[1]);
                    List<int> ForceID = new List<int>(count);
                    for (int i = 0; i < count; i++)
                    {
                        ForceID.Add(Int32.Parse(stream.ReadLine()));
                    }
                    besoManager.defaultForceID = ForceID;
                }
                // Each following line holds "x,y" as two floats in invariant-culture format.
                if (line.StartsWith("ForceVec"))
                {
                    int count = Int32.Parse(line.Split(',')[1]);
                    List<Vector2> ForceVec = new List<Vector2>();
                    for (int i = 0; i < count; i++)
                    {
                        string[] temp = stream.ReadLine().Split(',');
                        ForceVec.Add(new Vector2(float.Parse(temp[0], CultureInfo.InvariantCulture), float.Parse(temp[1], CultureInfo.InvariantCulture)));
                    }
                    besoManager.defaultForceVec = ForceVec;
                }
                if (line.StartsWith("Fixed"))
                {
                    int count = Int32.Parse(line.Split(',')[1]);
                    List<int> Fixed = new List<int>(count);
                    for (int i = 0; i < count; i++)
                    {
                        Fixed.Add(Int32.Parse(stream.ReadLine()));
                    }
                    besoManager.defaultFixedID = Fixed;
                }
                if (line.StartsWith("RollerX"))
                {
                    int count = Int32.Parse(line.Split(',')[1]);
                    List<int> RollerX = new List<int>(count);
                    for (int i = 0; i < count; i++)
                    {
                        RollerX.Add(Int32.Parse(stream.ReadLine()));
                    }
                    besoManager.defaultRollerXID = RollerX;
                }
                if (line.StartsWith("RollerY"))
                {
                    int count = Int32.Parse(line.Split(',')[1]);
                    List<int> RollerY = new List<int>(count);
                    for (int i = 0; i < count; i++)
                    {
                        RollerY.Add(Int32.Parse(stream.ReadLine()));
                    }
                    besoManager.defaultRollerYID = RollerY;
                }

                // Note the mapping: NonVoidDomain fills SolidDomain, and NonSolidDomain fills
                // VoidDomain.
                if (line.StartsWith("NonVoidDomain"))
                {
                    int count = Int32.Parse(line.Split(',')[1]);
                    List<int> NonVoidDomain = new List<int>(count);
                    for (int i = 0; i < count; i++)
                    {
                        NonVoidDomain.Add(Int32.Parse(stream.ReadLine()));
                    }
                    besoManager.SolidDomain = NonVoidDomain;
                }
                if (line.StartsWith("NonSolidDomain"))
                {
                    int count = Int32.Parse(line.Split(',')[1]);
                    List<int> NonSolidDomain = new List<int>(count);
                    for (int i = 0; i < count; i++)
                    {
                        NonSolidDomain.Add(Int32.Parse(stream.ReadLine()));
                    }
                    besoManager.VoidDomain = NonSolidDomain;
                }
            }
            stream.Close();
            stream.Dispose();
        }
    }

    /// <summary>
    /// LoadImage replaces the temporary texture's size with the image's own. The source can
    /// therefore be larger or smaller than the model texture, which is nelx*TexRes by nely*TexRes.
    /// Target pixels the image does not reach keep the content the new texture starts with.
    /// </summary>
    public void ReadTexture()
    {
        byte[] bytes = File.ReadAllBytes(this.result);
        Texture2D texture = new Texture2D(besoManager.nelx * besoManager.TexRes, besoManager.nely * besoManager.TexRes);
        texture.LoadImage(bytes);

        besoManager.recorded_Texture = new Texture2D(besoManager.nelx * besoManager.TexRes, besoManager.nely * besoManager.TexRes);

        NativeArray<Color32> SourceColor = texture.GetRawTextureData<Color32>();
        NativeArray<Color32> TargetColor = besoManager.recorded_Texture.GetRawTextureData<Color32>();
        // Example: with a 300-pixel-wide image and a 200-pixel-wide target, i = 350 gives x = 50,
        // y = 1 and target index 250, while i = 250 gives x = 250 and is skipped.
        for (int i = 0; i < SourceColor.Length; i++)
        {
            // Both textures are row-major; pixels of a larger image that fall outside the model's
            // texture are left out.
            int x = i % texture.width, y = i / texture.width;
            if (x >= besoManager.recorded_Texture.width || y >= besoManager.recorded_Texture.height) continue;
            // Each pixel's four bytes are rotated by one place (g, b, a, r), so the result depends
            // on the byte layout GetRawTextureData returns for the decoded image.
            TargetColor[x + y * besoManager.recorded_Texture.width] = new Color32(SourceColor[i].g, SourceColor[i].b, SourceColor[i].a, SourceColor[i].r);
        }
        // The temporary texture is destroyed once it has been copied. Apply then uploads the
        // edited raw data before drawMesh redraws from it and drawing resumes.
        Destroy(texture);
        besoManager.recorded_Texture.Apply();

        drawMesh.UpdateTexture();
        drawMesh.ResetBoundaryConditions();

        drawMesh.pause = false;
    }
}

/*
 * Lets the user paint weights and non-void or non-solid regions onto a texture laid over the
 * element grid, then turns that texture into data for the BESO manager. Opening the panel does
 * several things in order: it disables the main buttons, records the manager's status, may draw a
 * solution's normalized node field, stamps the domains and switches to paint mode. Applying
 * samples the texture at each element centre into elem_weights and into the SolidDomain and
 * VoidDomain lists, can smooth the weights, and removes duplicate indices. Cancelling puts back
 * the texture held in recorded_Texture and the recorded status.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using UnityEngine.UI;
using Unity.Collections;
using System.Threading.Tasks;

public class BrushSystem : MonoBehaviour
{
    [Header("GameObjects")]
    public GameObject DrawingPanel;
    public GameObject Drawings;
    public DrawMesh drawMesh;

    [Header("Managers")]
    public GameManager gameManager;
    public BESOManager besoManager;

    [Header("BrushParameters")]
    public Slider RadiusSlider;
    public float Radius = 2f;
    public float ActualRadius;
    public Slider HardnessSlider;
    public float Hardness = 0.5f;
    public Slider OpacitySlider;
    public float Opacity = 1f;

    [Header("Buttons")]
    public Button PaintBtn;
    public Button ErasureBtn;
    public Button NonVoidBtn;
    public Button NonSolidBtn;
    public Button SaveTexture;

    [Header("Solutions")]
    public Solution SolutionA;
    public Solution SolutionB;
    public Solution SolutionC;
    public Solution SolutionD;

    [Header("Sensitivity Weights")]
    public double[] ndl_weights;
    /// <summary>
    /// One weight per element at index i * nely + j. Its length must equal nelx * nely, which
    /// UpdateResolution sets before CalElementWeights writes into it.
    /// </summary>
    public double[] elem_weights;

    /// <summary>
    /// When true, applying the panel replaces each element weight with the mean of its neighbours.
    /// </summary>
    public bool filtering = true;

    private Animator anim;
    private Animator anim2;

    private Solution recordedSolution;
    /// <summary>
    /// Holds the manager's status while the panel is open, because OpenDrawingPanel switches it to
    /// Options.
    /// </summary>
    private BESOStatus recorded_status;
    void Start()
    {
        // Both panels start hidden. Their Animators are cached here for the move-in and move-out
        // clips.
        DrawingPanel.SetActive(false);
        Drawings.SetActive(false);
        anim = DrawingPanel.GetComponent<Animator>();
        anim2 = Drawings.GetComponent<Animator>();
    }

    /// <summary>
    /// Call after nelx or nely change; otherwise CalElementWeights indexes an array of the old
    /// size.
    /// </summary>
    public void UpdateResolution()
    {
        elem_weights = new double[besoManager.nelx * besoManager.nely];
    }

    public void OpenDrawingPanel()
    {
        // Strokes begin only after StartDrawing sets this flag again.
        drawMesh.Drawing = false; 

        gameManager.active_Btns = false;
        DisableButtons();

        recorded_status = besoManager.status;
        besoManager.status = BESOStatus.Options;

        DrawingPanel.SetActive(true);
        Drawings.SetActive(true);
        gameManager.lockSolutions = true;

        anim.Play("InfoMoveIn");
        anim2.Play("InfoMoveIn");

        // Each slider change updates the matching brush field and its label.
        RadiusSlider.onValueChanged.AddListener(ChangeBrushRadius);
        HardnessSlider.onValueChanged.AddListener(ChangeBrushHardness);
        OpacitySlider.onValueChanged.AddListener(ChangeBrushOpacity);


        drawMesh.update = true;

        // Solution A's field is reloaded only when no texture has been recorded or the resolution
        // changed; otherwise the current texture is kept.
        if (besoManager.recorded_Texture == null || gameManager.res_changed)
        {
            ChangeSolutionA();        
        }
        // Domains are stamped after any field is drawn. Apply then uploads the pixel changes so
        // the panel shows them.
        drawMesh.InitializeNonSolidDomain();
        drawMesh.InitializeNonVoidDomain();
        drawMesh.texture.Apply();
        

        PaintMode();

    }

    public void CheckPanel()
    {

        // The domains start empty, so one erased since the last apply is dropped: Reset puts back
        // the loads' solid elements, and the texture gives the rest as the panel shows them (it
        // stamps every domain when it opens). CalElementWeights then adds to both lists.
        besoManager.SolidDomain = new List<int>();
        besoManager.VoidDomain = new List<int>();
        besoManager.Reset();
        
        drawMesh.Drawing = false;
        // Keeps the painted texture itself. The panel paints on a copy of it when it opens again,
        // so CancelPanel puts back what was applied here.
        besoManager.recorded_Texture = drawMesh.texture;  
        
        // Sampling must follow the reset so the domain lists hold the reset's entries plus the
        // painted ones. Filtering reads the sampled weights, so it comes after.
        CalElementWeights();
        if (filtering) simpleFilteringElems();
        // Grouping on the index keeps the first of each duplicate in its original order, so [4, 7,
        // 4] becomes [4, 7]. The reset and the sampling can both add the same element.
        besoManager.SolidDomain = besoManager.SolidDomain.GroupBy(y => y).Select(y => y.First()).ToList();
        besoManager.VoidDomain = besoManager.VoidDomain.GroupBy(y => y).Select(y => y.First()).ToList();

        gameManager.active_Btns = true;

        anim.Play("InfoMoveOut");
        anim2.Play("InfoMoveOut");
        gameManager.lockSolutions = false;
        DrawingPanel.SetActive(false);
        Drawings.SetActive(false);

    }

    public void CancelPanel()
    {
        // Reverts the displayed texture to recorded_Texture before the panel closes.
        drawMesh.texture = besoManager.recorded_Texture;        
        drawMesh.Drawing = false;
        // The status recorded when the panel opened is put back.
        besoManager.status = recorded_status;

        gameManager.active_Btns = true;

        anim.Play("InfoMoveOut");
        anim2.Play("InfoMoveOut");
        gameManager.lockSolutions = false;
        DrawingPanel.SetActive(false);
        Drawings.SetActive(false);

    }

    public void StartDrawing()
    {
        
        drawMesh.Drawing = true;
    }

    /// <summary>
    /// The slider gives a percentage, so 50 becomes 0.5; the label shows the raw value with a
    /// percent sign.
    /// </summary>
    public void ChangeBrushHardness(float hardness)
    {
        Hardness = hardness * 0.01f;
        HardnessSlider.GetComponentInChildren<Text>().text = hardness.ToString() + "%";
    }

    public void ChangeBrushRadius(float radius)
    {
        // Radius is kept in slider units without scaling.
        Radius = radius;
        RadiusSlider.GetComponentInChildren<Text>().text = radius.ToString();
    }

    public void ChangeBrushOpacity(float opacity)
    {
        Opacity = opacity * 0.01f;
        OpacitySlider.GetComponentInChildren<Text>().text = opacity.ToString() + "%";
    }

    public void DisableButtons()
    {
        gameManager.RunBtn.GetComponent<Button>().interactable = false;
        gameManager.StopBtn.GetComponent<Button>().interactable = false;
        gameManager.ResetBtn.GetComponent<Button>().interactable = false;
        gameManager.ScoreBtn.GetComponent<Button>().interactable = false;
        gameManager.ParasBtn.GetComponent<Button>().interactable = false;
        gameManager.OptionsBtn.GetComponent<Button>().interactable = false;
        gameManager.SetConditionsBtn.GetComponent<Button>().interactable = false;
        gameManager.IOBtn.GetComponent<Button>().interactable = false;
        gameManager.LibraryBtn.GetComponent<Button>().interactable = false;
        gameManager.InfoBtn.GetComponent<Button>().interactable = false;

    }

    /// <summary>
    /// Blends a stroke into an existing weight and caps the step at Opacity, so the result is never
    /// below 1 - Opacity. Example: Opacity 1, dis_w 0.5, weight 1 gives step 0.5 and a result of
    /// 0.5. Example: Opacity 0.5, dis_w 0.5, weight 0.2 gives step 1.05, which is capped to 0.5,
    /// and a result of 0.5.
    /// </summary>
    public float CalWeight(float dis_w, float weight)
    {
        float step = 1 - weight + Opacity * (1 - dis_w);
        float newStep = step > Opacity ? Opacity : step;
        return 1 - newStep;
    }

    public void ClearWeights()
    {
        // Edits the texture's raw buffer in place as 32-bit pixels and turns each one white. Only
        // the non-void stamp is redrawn afterwards, then Apply uploads the change.
        NativeArray<Color32> Colors = drawMesh.texture.GetRawTextureData<Color32>();
        for (int i = 0; i < Colors.Length; ++i)
        {
            Colors[i] = new Color(1, 1, 1, 1);
        }
        drawMesh.InitializeNonVoidDomain();
        drawMesh.texture.Apply();
    }

    public void CalElementWeights()
    {
        for (int i = 0; i < besoManager.nelx; ++i)
        {
            for (int j = 0; j < besoManager.nely; ++j)
            {
                // Vertices are stored column by column with nely + 1 per column. Element (i, j)
                // takes its four corners from columns i and i + 1, rows j and j + 1.
                Vector3 p1 = drawMesh.mesh.vertices[i * (besoManager.nely + 1) + j];
                Vector3 p2 = drawMesh.mesh.vertices[(i + 1) * (besoManager.nely + 1) + j];
                Vector3 p3 = drawMesh.mesh.vertices[(i + 1) * (besoManager.nely + 1) + j + 1];
                Vector3 p4 = drawMesh.mesh.vertices[i * (besoManager.nely + 1) + j + 1];
                Vector3 center = 0.25f * (p1 + p2 + p3 + p4);
                // Maps the element centre into texture pixels through the mesh bounds. Example:
                // bounds x 0..10, width 100, centre x 2.5 gives uu = 25.
                int uu = Mathf.FloorToInt((center.x - drawMesh.mesh.bounds.min.x) / (drawMesh.mesh.bounds.max.x - drawMesh.mesh.bounds.min.x) * drawMesh.texture.width);
                int vv = Mathf.FloorToInt((center.y - drawMesh.mesh.bounds.min.y) / (drawMesh.mesh.bounds.max.y - drawMesh.mesh.bounds.min.y) * drawMesh.texture.height);
                Color col = drawMesh.texture.GetPixel(uu, vv);
                // Colours must match the stamp colours exactly. Such elements get weight 1 or 0
                // and join the solid or void list.
                if (col == drawMesh.NonVoidColor)
                {                    
                    elem_weights[i * besoManager.nely + j] = 1.0f;
                    besoManager.SolidDomain.Add(i * besoManager.nely + j);
                }
                else if (col == drawMesh.NonSolidColor)
                {                    
                    elem_weights[i * besoManager.nely + j] = 0.0f;
                    besoManager.VoidDomain.Add(i * besoManager.nely + j);
                }
                else 
                {
                    // Any other pixel is read through its red channel: white gives 0 and black
                    // gives 1.
                    elem_weights[i * besoManager.nely + j] = 1.0f - col.r;
                }              
            }
        }
    }

    /// <summary>
    /// Averages the up-to-eight neighbours of each element, leaving out the element itself. It
    /// writes to a fresh array, so each result depends only on the unfiltered weights. A corner has
    /// 3 neighbours, an edge 5 and an interior element 8. Example: a corner with neighbours 1, 0
    /// and 0.5 becomes 0.5.
    /// </summary>
    private void simpleFilteringElems()
    {
        double[] filter_elem_weights = new double[besoManager.nelx * besoManager.nely];
        for (int i = 0; i < besoManager.nelx; ++i)
        {
            for (int j = 0; j < besoManager.nely; ++j)
            {
                int num = 0;
                
                int origin_index = i * besoManager.nely + j;
                if (i - 1 >= 0)
                {
                    filter_elem_weights[origin_index] += elem_weights[(i - 1) * besoManager.nely + j];
                    num++;
                    if (j - 1 >= 0)
                    {
                        filter_elem_weights[origin_index] += elem_weights[(i - 1) * besoManager.nely + j - 1];
                        num++;
                    }
                    if (j + 1 < besoManager.nely)
                    {
                        filter_elem_weights[origin_index] += elem_weights[(i - 1) * besoManager.nely + j + 1];
                        num++;
                    }
                }
                if (j - 1 >= 0)
                {
                    filter_elem_weights[origin_index] += elem_weights[i * besoManager.nely + j - 1];
                    num++;
                }
                if (j + 1 < besoManager.nely)
                {
                    filter_elem_weights[origin_index] += elem_weights[i * besoManager.nely + j + 1];
                    num++;
                }
                if (i + 1 < besoManager.nelx)
                {
                    filter_elem_weights[origin_index] += elem_weights[(i + 1) * besoManager.nely + j];
                    num++;
                    if (j - 1 >= 0)
                    {
                        filter_elem_weights[origin_index] += elem_weights[(i + 1) * besoManager.nely + j - 1];
                        num++;
                    }
                    if (j + 1 < besoManager.nely)
                    {
                        filter_elem_weights[origin_index] += elem_weights[(i + 1) * besoManager.nely + j + 1];
                        num++;
                    }
                }                
                filter_elem_weights[origin_index] /= num;
            }
        }

        // Replaces the array, including the fixed 1 and 0 weights of stamped elements.
        elem_weights = filter_elem_weights;
    }

    /// <summary>
    /// Selecting a solution shows its normalized node field, redraws the non-void stamp and uploads
    /// the texture. The B, C and D methods do the same with their own solutions.
    /// </summary>
    public void ChangeSolutionA()
    {
        recordedSolution = SolutionA;
        UnitizationWeights(SolutionA);
        drawMesh.DisplayField(ndl_weights);
        drawMesh.InitializeNonVoidDomain();
        drawMesh.texture.Apply();
    }

    public void ChangeSolutionB()
    {
        recordedSolution = SolutionB;
        UnitizationWeights(SolutionB);
        drawMesh.DisplayField(ndl_weights);
        drawMesh.InitializeNonVoidDomain();
        drawMesh.texture.Apply();
    }

    public void ChangeSolutionC()
    {
        recordedSolution = SolutionC;
        UnitizationWeights(SolutionC);
        drawMesh.DisplayField(ndl_weights);
        drawMesh.InitializeNonVoidDomain();
        drawMesh.texture.Apply();
    }

    public void ChangeSolutionD()
    {
        recordedSolution = SolutionD;
        UnitizationWeights(SolutionD);
        drawMesh.DisplayField(ndl_weights);
        drawMesh.InitializeNonVoidDomain();
        drawMesh.texture.Apply();
    }

    /// <summary>
    /// Min-max scales the solution's dc_nd into 0..1. Example: with min 2 and max 6, a value of 5
    /// becomes 0.75.
    /// </summary>
    private void UnitizationWeights(Solution solution)
    {
        if (gameManager.runned)
        {
            ndl_weights = new double[solution._BESO.dc_nd.Length];
            double min = solution._BESO.dc_nd.Min();
            double max = solution._BESO.dc_nd.Max();
            // Each iteration writes its own slot, so the loop has no shared writes.
            Parallel.For(0, solution._BESO.dc_nd.Length, i =>
            {
                ndl_weights[i] = (float)((solution._BESO.dc_nd[i] - min) / (max - min));
            });
        }
        else
        {
            // Before any run there is no field, so each mesh vertex gets weight 0.
            ndl_weights = new double[drawMesh.mesh.vertexCount];
        }
        
    }

    public void PaintMode()
    {
        // The button for the active mode is disabled.
        drawMesh.mode = (int)BESOManager.MODE.DRAW;
        PaintBtn.interactable = false;
        ErasureBtn.interactable = true;
        NonVoidBtn.interactable = true;
        NonSolidBtn.interactable = true;
    }

    public void ErasureMode()
    {
        // Same pattern as PaintMode, with erase active.
        drawMesh.mode = (int)BESOManager.MODE.ERASE;
        PaintBtn.interactable = true;
        ErasureBtn.interactable = false;
        NonVoidBtn.interactable = true;
        NonSolidBtn.interactable = true;
    }

    public void NonVoidDomainMode()
    {
        drawMesh.mode = (int)BESOManager.MODE.SETNONVOID;
        PaintBtn.interactable = true;
        ErasureBtn.interactable = true;
        NonVoidBtn.interactable = false;
        NonSolidBtn.interactable = true;
    }

    public void NonSolidDomainMode()
    {
        drawMesh.mode = (int)BESOManager.MODE.SETNONSOLID;
        PaintBtn.interactable = true;
        ErasureBtn.interactable = true;
        NonVoidBtn.interactable = true;
        NonSolidBtn.interactable = false;
    }

    /// <summary>
    /// Writes the current texture as a PNG and the freshly sampled element weights one per line.
    /// Sampling here also appends stamped elements to the manager's SolidDomain and VoidDomain, and
    /// no deduplication follows.
    /// </summary>
    public void SaveCurTexture()
    {        
        if (drawMesh.texture != null)
        {
            
            byte[] bytes = drawMesh.texture.EncodeToPNG();
            File.WriteAllBytes("D://ibeso//CurTexture" + ".png", bytes);
            CalElementWeights();
            StreamWriter wt = new StreamWriter("D://ibeso//CurWeights" + ".txt");
            for (int i = 0; i < elem_weights.Length; ++i)
            {
                wt.WriteLine(elem_weights[i].ToString());
            }
            // Flushes buffered lines before the stream is closed.
            wt.Flush();
            wt.Close();
            wt.Dispose();
        }
        
    }

   
}

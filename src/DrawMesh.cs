/*
 * Lets the user paint a per-pixel weight texture over a generated grid mesh and shows
 * boundary-condition markers on it. CreateMesh builds the mesh, collider and texture, with TexRes
 * pixels per element side, and must run before ResetBoundaryConditions, which reads mesh.vertices
 * and meshsize to place support and load markers. While the mouse is over the collider, Update
 * raycasts the cursor to a texture pixel and DrawingEvent sends it to a brush chosen by mode: a
 * soft circular blend, a circular reset to white, or a square stamp of one of two marker colours.
 * The soft brush skips pixels holding either marker colour, and DisplayField overwrites the whole
 * texture with a node field.
 */
using System.Collections.Generic;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Collections;
using UnityEngine;

public class DrawMesh : MonoBehaviour
{
    /// <summary>
    /// Sorting order given to the MeshRenderer in OnEnable, on the UI sorting layer.
    /// </summary>
    public int sortingOrder = 4;
    /// <summary>
    /// Set to fixed values in OnEnable. The soft brush compares pixels with these colours byte for
    /// byte, so a pixel counts as marked only on an exact match.
    /// </summary>
    public Color NonVoidColor;
    public Color NonSolidColor;
    public GameManager gameManager;
    public BESOManager besoManager;
    public BrushSystem BrushSystem;
    public GameObject mapmeshObj;
    /// <summary>
    /// Size factor for support markers, multiplied by meshsize; load markers get four times this.
    /// </summary>
    public float prefabSize;

    [HideInInspector]
    public Mesh mesh;
    [HideInInspector]
    public List<int> fix_ID = new List<int>();
    [HideInInspector]
    public List<int> rollerX_ID = new List<int>();
    [HideInInspector]
    public List<int> rollerY_ID = new List<int>();
    [HideInInspector]
    public List<int> force_ID = new List<int>();
    [HideInInspector]
    public List<Vector2> force_Vec = new List<Vector2>();
    [HideInInspector]
    public float meshsize;
    [HideInInspector]
    public bool update;
    [HideInInspector]
    public bool res_changed;
    [HideInInspector]
    public bool init;
    [HideInInspector]
    public bool clear;
    [HideInInspector]
    public bool check;
    [HideInInspector]
    public bool remove;
    [HideInInspector]
    public int cur_type;

    [Header("Prefabs")]
    public GameObject FixSupport;
    public GameObject RollerXSupport;
    public GameObject RollerYSupport;
    public GameObject Load;
    /// <summary>
    /// Every marker instance currently shown; entries are added by the Create*Inst methods and
    /// emptied only by RemoveAllPrefabs.
    /// </summary>
    public List<GameObject> AllPrefabs = new List<GameObject>();

    [Header("Other")]
    public GameObject CirclePointer;
    public GameObject SquarePointer;
    /// <summary>
    /// Pointer object that follows the cursor; created on the first drawing frame and destroyed
    /// when drawing stops.
    /// </summary>
    private GameObject BrushPointer;

    [Header("Status")]
    public bool Drawing;
    /// <summary>
    /// Cursor position in world space, refreshed on each drawing frame.
    /// </summary>
    public Vector3 pos;
    /// <summary>
    /// Frames since drawing started; zero means the pointer still has to be created.
    /// </summary>
    private int drawNum = 0;
    /// <summary>
    /// Texture pixel of the last stamp, used to skip repeated stamps and as the start of Shift
    /// lines.
    /// </summary>
    private Vector2 recordedPos;

    /// <summary>
    /// Compared with BESOManager.MODE values to pick both the pointer shape and the brush.
    /// </summary>
    public int mode;
    /// <summary>
    /// While true, Update does nothing but remove the markers, on every frame.
    /// </summary>
    public bool pause;

    [HideInInspector]
    public Texture2D texture;


    /// <summary>
    /// The mesh and texture are built before the markers are placed, because
    /// ResetBoundaryConditions reads mesh.vertices and meshsize. The marker colours are set last
    /// and replace any inspector values.
    /// </summary>
    void OnEnable()
    {
        CreateMesh();
        GetComponent<MeshRenderer>().sortingOrder = sortingOrder;
        GetComponent<MeshRenderer>().sortingLayerName = "UI";
        ResetBoundaryConditions();

        NonVoidColor = new Color32(255, 149, 0, 255);
        NonSolidColor = new Color32(134, 134, 255, 255);
    }

    void Update()
    {
        // The brush runs only while Drawing is true, which OnMouseEnter and OnMouseExit switch as
        // the cursor crosses the collider.
        if (!pause)
        {
            if (Drawing)
            {
                // On the first drawing frame the system cursor is hidden and a pointer is created:
                // a circle for the drawing and erasing brushes, a square for the two marker
                // brushes, matching their footprints.
                if (drawNum == 0)
                {
                    Cursor.visible = false;
                    if (mode == (int)BESOManager.MODE.DRAW|| mode == (int)BESOManager.MODE.ERASE)
                    {
                        BrushPointer = Instantiate(CirclePointer, new Vector2(0, 0), transform.rotation);
                    }
                    if(mode == (int)BESOManager.MODE.SETNONVOID || mode == (int)BESOManager.MODE.SETNONSOLID)
                    {
                        BrushPointer = Instantiate(SquarePointer, new Vector2(0, 0), transform.rotation);
                    }
                    
                    // Parented to this object, so the local position set below is relative to it
                    // and the pointer goes when this object is destroyed.
                    BrushPointer.transform.SetParent(this.transform);
                }
                if (BrushPointer != null)
                {
                    pos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
                    // Only x and y of the cursor point are used; z is set to 0 in local space.
                    BrushPointer.transform.localPosition = new Vector3(pos.x, pos.y, 0);

                    // Pointer width is the brush diameter, 2 * Radius * meshsize; Radius 3 with
                    // meshsize 0.5 gives 3 units across.
                    BrushPointer.transform.localScale = new Vector2(BrushSystem.Radius * meshsize * 2, BrushSystem.Radius * meshsize * 2);
  
                    // A plain left press stamps at the cursor; with Left Shift held it draws a
                    // line of stamps from the last stamp instead. The Shift tests are opposite, so
                    // both never fire in one frame.
                    if (!Input.GetKey(KeyCode.LeftShift) && Input.GetMouseButton(0))
                    {
                        LeftClickEvent();
                    }
                    if (Input.GetKey(KeyCode.LeftShift) && Input.GetMouseButton(0))
                    {
                        ShiftLeftClickEvent();
                    }
                    // Counted only after a pointer exists, so while BrushPointer is null drawNum
                    // stays zero and creation is tried again next frame.
                    drawNum += 1;
                }
            }
            else
            {
                // Leaving the mesh ends the stroke: the pointer is destroyed, the cursor returns,
                // and drawNum is reset so the next entry creates a fresh pointer.
                Destroy(BrushPointer);
                Cursor.visible = true;
                drawNum = 0;
            }
        }
        else
        {
            // While paused, markers are destroyed every frame; only ResetBoundaryConditions
            // creates them again.
            RemoveAllPrefabs();
            
        }
    }

    /// <summary>
    /// Turns the cursor into a texture pixel and applies the brush there.
    /// </summary>
    private void LeftClickEvent()
    {
        RaycastHit hit;

        // The ray reaches colliders within 100 units; hitting the mesh's MeshCollider makes
        // hit.textureCoord the UV at the hit point.
        if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit, 100))
        {
            var Target = hit.textureCoord;
            // UV times texture size, floored, gives the pixel: u 0.5 on a 200 pixel wide texture
            // is pixel 100.
            var u = Mathf.FloorToInt(Target.x * texture.width);
            var v = Mathf.FloorToInt(Target.y * texture.height);
            // A new press always stamps. While the button is held, the brush is applied only when
            // the hit pixel changes. Otherwise CalWeight would keep blending the same spot on
            // every frame.
            if (Input.GetMouseButtonDown(0) || recordedPos.x != u || recordedPos.y != v)
            {
                DrawingEvent(u, v);
                recordedPos = new Vector2(u, v);
            }
            // Apply uploads the edited raw data; it runs on every frame the ray hits, even when no
            // stamp was made.
            texture.Apply();
        }
    }

    /// <summary>
    /// Shift drag: stamps along the segment from recordedPos to the current pixel, so fast mouse
    /// moves leave no gaps.
    /// </summary>
    private void ShiftLeftClickEvent()
    {
        RaycastHit hit;

        if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit, 100))
        {
            var Target = hit.textureCoord;
            var u = Mathf.FloorToInt(Target.x * texture.width);
            var v = Mathf.FloorToInt(Target.y * texture.height);
            Vector2 curPos = new Vector2(u, v);
            // A Shift drag that stays on the same pixel does nothing. Before any stamp recordedPos
            // is (0, 0), so a first Shift segment starts at that corner pixel.
            if (recordedPos != curPos)
            {
                Vector2 delta = curPos - recordedPos;
                // Stamp count grows with pixel distance: 30 pixels with meshsize 0.5 and TexRes 10
                // gives ceil(30 / 0.5 / 10) = 6 stamps. The two positions differ here, so num is
                // at least 1.
                int num = Mathf.CeilToInt(delta.magnitude / meshsize / besoManager.TexRes);
                for (int i = 0; i < num; i++)
                {
                    // Stamps start at recordedPos (i = 0) and stop one step short of curPos, which
                    // then becomes the start of the next segment.
                    Vector2 pixel = recordedPos + ((delta * i) / num);
                    int u_pixel = Mathf.FloorToInt(pixel.x);
                    int v_pixel = Mathf.FloorToInt(pixel.y);
                    DrawingEvent(u_pixel, v_pixel);
                }
                recordedPos = curPos;
            }
            texture.Apply();
        }
    }

    /// <summary>
    /// Applies one stamp by mode; any mode not listed falls back to the soft brush.
    /// </summary>
    private void DrawingEvent(int u, int v)
    {
        switch(mode)
        {
            case (int)BESOManager.MODE.DRAW:
                CalPixelColor(u, v);
                break;
            case (int)BESOManager.MODE.ERASE:
                ClearPixelColor(u, v);
                break;
            case (int)BESOManager.MODE.SETNONVOID:
                SetNonVoidDomain(u, v);
                break;
            case (int)BESOManager.MODE.SETNONSOLID:
                SetNonSolidDomain(u, v);
                break;
            default:
                CalPixelColor(u, v);
                break;
        }
    }

    /// <summary>
    /// Marks every element listed in besoManager.SolidDomain with NonVoidColor by stamping a square
    /// at the pixel under its centre.
    /// </summary>
    public void InitializeNonVoidDomain()
    {
        for (int ID = 0; ID < besoManager.SolidDomain.Count; ID++)
        {
            // Element IDs run down each column: with nely 10, ID 23 is column i = 2, row j = 3.
            // Nodes are numbered the same way with nely + 1 per column, so its corners are n1 =
            // 25, n2 = 26, n3 = 37, n4 = 36.
            int ele_ID = besoManager.SolidDomain[ID];
            int i = Mathf.FloorToInt(ele_ID / besoManager.nely);
            int j = ele_ID % besoManager.nely;
            int n1 = ((i) * (besoManager.nely + 1)) + j;
            int n2 = (i * (besoManager.nely + 1)) + j + 1;
            int n3 = ((i + 1) * (besoManager.nely + 1)) + j + 1;
            int n4 = ((i + 1) * (besoManager.nely + 1)) + j;
            // The average of the four corners is the element centre, mapped to a pixel through its
            // fraction of the mesh bounds.
            Vector3 elemCenter = (mesh.vertices[n1] + mesh.vertices[n2] + mesh.vertices[n3] + mesh.vertices[n4]) / 4;
            int pixelX = Mathf.FloorToInt((elemCenter.x - mesh.bounds.min.x) / (mesh.bounds.max.x - mesh.bounds.min.x) * texture.width);
            int pixelY = Mathf.FloorToInt((elemCenter.y - mesh.bounds.min.y) / (mesh.bounds.max.y - mesh.bounds.min.y) * texture.height);
            NativeArray<Color32> rawTextureData = texture.GetRawTextureData<Color32>();

            // Half-width is ceil(TexRes / 2) + 1; for TexRes 4 that is 3, giving a 5 by 5 square
            // against the element's 4 by 4 pixel cell.
            int r = Mathf.CeilToInt(0.5f * besoManager.TexRes) + 1;
            int s = Mathf.CeilToInt(0.5f * besoManager.TexRes) + 1;
            if (r > 0 && s > 0)
            {
                // The four mirrored quadrants cover a square 2r - 1 pixels wide. The index
                // comparisons skip a pixel already written when num1 or num2 is zero, where
                // quadrants share their axis lines.
                for (int num1 = 0; num1 < r; num1++)
                {
                    for (int num2 = 0; num2 < s; num2++)
                    {
                        int pixelNumX = pixelX - num1;
                        int pixelNumY = pixelY - num2;
                        // Row-major index, x plus y times width. The checks on x and y are
                        // separate because an out-of-range x would otherwise land on a
                        // neighbouring row.
                        int pixelNum = pixelNumX + (pixelNumY * texture.width);
                        if (pixelNumX >= 0 && pixelNumX < texture.width && pixelNumY >= 0 && pixelNumY < texture.height)
                        {
                            rawTextureData[pixelNum] = NonVoidColor;
                        }
                        int pixelNumX2 = pixelX - num1;
                        int pixelNumY2 = pixelY + num2;
                        int pixelNum2 = pixelNumX2 + (pixelNumY2 * texture.width);
                        if (pixelNumX2 >= 0 && pixelNumX2 < texture.width && pixelNumY2 >= 0 && pixelNumY2 < texture.height && pixelNum2 != pixelNum)
                        {
                            rawTextureData[pixelNum2] = NonVoidColor;
                        }
                        int pixelNumX3 = pixelX + num1;
                        int pixelNumY3 = pixelY - num2;
                        int pixelNum3 = pixelNumX3 + (pixelNumY3 * texture.width);
                        if (pixelNumX3 >= 0 && pixelNumX3 < texture.width && pixelNumY3 >= 0 && pixelNumY3 < texture.height && pixelNum3 != pixelNum2 && pixelNum3 != pixelNum)
                        {
                            rawTextureData[pixelNum3] = NonVoidColor;
                        }
                        int pixelNumX4 = pixelX + num1;
                        int pixelNumY4 = pixelY + num2;
                        int pixelNum4 = pixelNumX4 + (pixelNumY4 * texture.width);
                        if (pixelNumX4 >= 0 && pixelNumX4 < texture.width && pixelNumY4 >= 0 && pixelNumY4 < texture.height && pixelNum4 != pixelNum && pixelNum4 != pixelNum2 && pixelNum4 != pixelNum3)
                        {
                            rawTextureData[pixelNum4] = NonVoidColor;
                        }
                    }
                }
            }
        }
        
    }

    /// <summary>
    /// Same stamping as InitializeNonVoidDomain, but for the elements in besoManager.VoidDomain and
    /// with NonSolidColor.
    /// </summary>
    public void InitializeNonSolidDomain()
    {
        for (int ID = 0; ID < besoManager.VoidDomain.Count; ID++)
        {
            int ele_ID = besoManager.VoidDomain[ID];
            int i = Mathf.FloorToInt(ele_ID / besoManager.nely);
            int j = ele_ID % besoManager.nely;
            int n1 = ((i) * (besoManager.nely + 1)) + j;
            int n2 = (i * (besoManager.nely + 1)) + j + 1;
            int n3 = ((i + 1) * (besoManager.nely + 1)) + j + 1;
            int n4 = ((i + 1) * (besoManager.nely + 1)) + j;
            Vector3 elemCenter = (mesh.vertices[n1] + mesh.vertices[n2] + mesh.vertices[n3] + mesh.vertices[n4]) / 4;
            int pixelX = Mathf.FloorToInt((elemCenter.x - mesh.bounds.min.x) / (mesh.bounds.max.x - mesh.bounds.min.x) * texture.width);
            int pixelY = Mathf.FloorToInt((elemCenter.y - mesh.bounds.min.y) / (mesh.bounds.max.y - mesh.bounds.min.y) * texture.height);
            NativeArray<Color32> rawTextureData = texture.GetRawTextureData<Color32>();

            int r = Mathf.CeilToInt(0.5f * besoManager.TexRes) + 1;
            int s = Mathf.CeilToInt(0.5f * besoManager.TexRes) + 1;
            if (r > 0 && s > 0)
            {
                for (int num1 = 0; num1 < r; num1++)
                {
                    for (int num2 = 0; num2 < s; num2++)
                    {
                        int pixelNumX = pixelX - num1;
                        int pixelNumY = pixelY - num2;
                        int pixelNum = pixelNumX + (pixelNumY * texture.width);
                        if (pixelNumX >= 0 && pixelNumX < texture.width && pixelNumY >= 0 && pixelNumY < texture.height)
                        {
                            rawTextureData[pixelNum] = NonSolidColor;
                        }
                        int pixelNumX2 = pixelX - num1;
                        int pixelNumY2 = pixelY + num2;
                        int pixelNum2 = pixelNumX2 + (pixelNumY2 * texture.width);
                        if (pixelNumX2 >= 0 && pixelNumX2 < texture.width && pixelNumY2 >= 0 && pixelNumY2 < texture.height && pixelNum2 != pixelNum)
                        {
                            rawTextureData[pixelNum2] = NonSolidColor;
                        }
                        int pixelNumX3 = pixelX + num1;
                        int pixelNumY3 = pixelY - num2;
                        int pixelNum3 = pixelNumX3 + (pixelNumY3 * texture.width);
                        if (pixelNumX3 >= 0 && pixelNumX3 < texture.width && pixelNumY3 >= 0 && pixelNumY3 < texture.height && pixelNum3 != pixelNum2 && pixelNum3 != pixelNum)
                        {
                            rawTextureData[pixelNum3] = NonSolidColor;
                        }
                        int pixelNumX4 = pixelX + num1;
                        int pixelNumY4 = pixelY + num2;
                        int pixelNum4 = pixelNumX4 + (pixelNumY4 * texture.width);
                        if (pixelNumX4 >= 0 && pixelNumX4 < texture.width && pixelNumY4 >= 0 && pixelNumY4 < texture.height && pixelNum4 != pixelNum && pixelNum4 != pixelNum2 && pixelNum4 != pixelNum3)
                        {
                            rawTextureData[pixelNum4] = NonSolidColor;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Square marker brush: writes NonVoidColor over a square 2r - 1 pixels wide, r = floor(Radius
    /// * TexRes), replacing whatever weight was there. Radius 1.5 with TexRes 4 gives r = 6, an 11
    /// by 11 square; an r below 1 draws nothing.
    /// </summary>
    public void SetNonVoidDomain(int pixelX, int pixelY)
    {
        NativeArray<Color32> rawTextureData = texture.GetRawTextureData<Color32>();

        int r = Mathf.FloorToInt(BrushSystem.Radius * besoManager.TexRes);
        int s = Mathf.FloorToInt(BrushSystem.Radius * besoManager.TexRes);
        if (r > 0 && s > 0)
        {
            for (int num1 = 0; num1 < r; num1++)
            {
                for (int num2 = 0; num2 < s; num2++)
                {
                    int pixelNumX = pixelX - num1;
                    int pixelNumY = pixelY - num2;
                    int pixelNum = pixelNumX + (pixelNumY * texture.width);
                    if (pixelNumX >= 0 && pixelNumX < texture.width && pixelNumY >= 0 && pixelNumY < texture.height)
                    {
                        rawTextureData[pixelNum] = NonVoidColor;
                    }
                    int pixelNumX2 = pixelX - num1;
                    int pixelNumY2 = pixelY + num2;
                    int pixelNum2 = pixelNumX2 + (pixelNumY2 * texture.width);
                    if (pixelNumX2 >= 0 && pixelNumX2 < texture.width && pixelNumY2 >= 0 && pixelNumY2 < texture.height && pixelNum2 != pixelNum)
                    {
                        rawTextureData[pixelNum2] = NonVoidColor;
                    }
                    int pixelNumX3 = pixelX + num1;
                    int pixelNumY3 = pixelY - num2;
                    int pixelNum3 = pixelNumX3 + (pixelNumY3 * texture.width);
                    if (pixelNumX3 >= 0 && pixelNumX3 < texture.width && pixelNumY3 >= 0 && pixelNumY3 < texture.height && pixelNum3 != pixelNum2 && pixelNum3 != pixelNum)
                    {
                        rawTextureData[pixelNum3] = NonVoidColor;
                    }
                    int pixelNumX4 = pixelX + num1;
                    int pixelNumY4 = pixelY + num2;
                    int pixelNum4 = pixelNumX4 + (pixelNumY4 * texture.width);
                    if (pixelNumX4 >= 0 && pixelNumX4 < texture.width && pixelNumY4 >= 0 && pixelNumY4 < texture.height && pixelNum4 != pixelNum && pixelNum4 != pixelNum2 && pixelNum4 != pixelNum3)
                    {
                        rawTextureData[pixelNum4] = NonVoidColor;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Like SetNonVoidDomain but with NonSolidColor; where the two marker brushes overlap, the
    /// later stamp wins.
    /// </summary>
    public void SetNonSolidDomain(int pixelX, int pixelY)
    {
        NativeArray<Color32> rawTextureData = texture.GetRawTextureData<Color32>();

        int r = Mathf.FloorToInt(BrushSystem.Radius * besoManager.TexRes);
        int s = Mathf.FloorToInt(BrushSystem.Radius * besoManager.TexRes);
        if (r > 0 && s > 0)
        {
            for (int num1 = 0; num1 < r; num1++)
            {
                for (int num2 = 0; num2 < s; num2++)
                {
                    int pixelNumX = pixelX - num1;
                    int pixelNumY = pixelY - num2;
                    int pixelNum = pixelNumX + (pixelNumY * texture.width);
                    if (pixelNumX >= 0 && pixelNumX < texture.width && pixelNumY >= 0 && pixelNumY < texture.height)
                    {
                        rawTextureData[pixelNum] = NonSolidColor;
                    }
                    int pixelNumX2 = pixelX - num1;
                    int pixelNumY2 = pixelY + num2;
                    int pixelNum2 = pixelNumX2 + (pixelNumY2 * texture.width);
                    if (pixelNumX2 >= 0 && pixelNumX2 < texture.width && pixelNumY2 >= 0 && pixelNumY2 < texture.height && pixelNum2 != pixelNum)
                    {
                        rawTextureData[pixelNum2] = NonSolidColor;
                    }
                    int pixelNumX3 = pixelX + num1;
                    int pixelNumY3 = pixelY - num2;
                    int pixelNum3 = pixelNumX3 + (pixelNumY3 * texture.width);
                    if (pixelNumX3 >= 0 && pixelNumX3 < texture.width && pixelNumY3 >= 0 && pixelNumY3 < texture.height && pixelNum3 != pixelNum2 && pixelNum3 != pixelNum)
                    {
                        rawTextureData[pixelNum3] = NonSolidColor;
                    }
                    int pixelNumX4 = pixelX + num1;
                    int pixelNumY4 = pixelY + num2;
                    int pixelNum4 = pixelNumX4 + (pixelNumY4 * texture.width);
                    if (pixelNumX4 >= 0 && pixelNumX4 < texture.width && pixelNumY4 >= 0 && pixelNumY4 < texture.height && pixelNum4 != pixelNum && pixelNum4 != pixelNum2 && pixelNum4 != pixelNum3)
                    {
                        rawTextureData[pixelNum4] = NonSolidColor;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Soft brush: each pixel in a disc is blended through BrushSystem.CalWeight, given a falloff
    /// from 0 at the core to 1 toward the rim and the pixel's current red value scaled to 0..1.
    /// </summary>
    public void CalPixelColor(int pixelX, int pixelY)
    {
        NativeArray<Color32> rawTextureData = texture.GetRawTextureData<Color32>();

        int r = Mathf.FloorToInt(BrushSystem.Radius * besoManager.TexRes);
        int s = Mathf.FloorToInt(BrushSystem.Radius * besoManager.TexRes);
        if (r > 0 && s > 0)
        {
            for (int num1 = 0; num1 < r; num1++)
            {
                for (int num2 = 0; num2 < s; num2++)
                {
                    // Keeps offsets inside the circle of radius r (r equals s), so the square loop
                    // paints a disc.
                    if (num1 * num1 + num2 * num2 < r * s)
                    {
                        // dis is the offset in the same units as Radius * meshsize, one pixel
                        // being meshsize / TexRes. Inside Radius * meshsize * Hardness the falloff
                        // stays 0, then it rises linearly. Example: Radius 2, meshsize 1, Hardness
                        // 0.5, TexRes 4; offset (6, 0) gives dis 1.5, mindis 0.5 and falloff 0.5 /
                        // 1 = 0.5.
                        float dis = Mathf.Sqrt(num1 * num1 + num2 * num2) * meshsize / besoManager.TexRes;
                        float hardness = 0;
                        float mindis = dis - BrushSystem.Radius * meshsize * BrushSystem.Hardness;
                        if (mindis > 0)
                        {
                            hardness = mindis / (BrushSystem.Radius * meshsize * (1 - BrushSystem.Hardness));
                        }
                        
                        int pixelNumX = pixelX - num1;
                        int pixelNumY = pixelY - num2;
                        int pixelNum = pixelNumX + (pixelNumY * texture.width);
                        // Pixels holding exactly NonVoidColor or NonSolidColor are left alone, so
                        // this brush does not paint over marked areas. The duplicate checks matter
                        // most here, since a second pass would blend the same pixel twice.
                        if (pixelNumX >= 0 && pixelNumX < texture.width && pixelNumY >= 0 && pixelNumY < texture.height && rawTextureData[pixelNum] != NonVoidColor && rawTextureData[pixelNum] != NonSolidColor)
                        {
                            // The new weight goes into all three channels as grey and is stored as
                            // a byte per channel.
                            float cur_weight = BrushSystem.CalWeight(hardness, rawTextureData[pixelNum].r / 255f);
                            rawTextureData[pixelNum] = new Color(cur_weight, cur_weight, cur_weight);
                        }
                        int pixelNumX2 = pixelX - num1;
                        int pixelNumY2 = pixelY + num2;
                        int pixelNum2 = pixelNumX2 + (pixelNumY2 * texture.width);
                        if (pixelNumX2 >= 0 && pixelNumX2 < texture.width && pixelNumY2 >= 0 && pixelNumY2 < texture.height && pixelNum2 != pixelNum && rawTextureData[pixelNum2] != NonVoidColor && rawTextureData[pixelNum2] != NonSolidColor)
                        {
                            float cur_weight = BrushSystem.CalWeight(hardness, rawTextureData[pixelNum2].r / 255f);
                            rawTextureData[pixelNum2] = new Color(cur_weight, cur_weight, cur_weight);
                        }
                        int pixelNumX3 = pixelX + num1;
                        int pixelNumY3 = pixelY - num2;
                        int pixelNum3 = pixelNumX3 + (pixelNumY3 * texture.width);
                        if (pixelNumX3 >= 0 && pixelNumX3 < texture.width && pixelNumY3 >= 0 && pixelNumY3 < texture.height && pixelNum3 != pixelNum2 && pixelNum3 != pixelNum && rawTextureData[pixelNum3] != NonVoidColor && rawTextureData[pixelNum3] != NonSolidColor)
                        {
                            float cur_weight = BrushSystem.CalWeight(hardness, rawTextureData[pixelNum3].r / 255f);
                            rawTextureData[pixelNum3] = new Color(cur_weight, cur_weight, cur_weight);
                        }
                        int pixelNumX4 = pixelX + num1;
                        int pixelNumY4 = pixelY + num2;
                        int pixelNum4 = pixelNumX4 + (pixelNumY4 * texture.width);
                        if (pixelNumX4 >= 0 && pixelNumX4 < texture.width && pixelNumY4 >= 0 && pixelNumY4 < texture.height && pixelNum4 != pixelNum && pixelNum4 != pixelNum2 && pixelNum4 != pixelNum3 && rawTextureData[pixelNum4] != NonVoidColor && rawTextureData[pixelNum4] != NonSolidColor)
                        {
                            float cur_weight = BrushSystem.CalWeight(hardness, rawTextureData[pixelNum4].r / 255f);
                            rawTextureData[pixelNum4] = new Color(cur_weight, cur_weight, cur_weight);
                        }
                        
                    }
                }
            }
        }  
    }

    /// <summary>
    /// Eraser: sets every pixel in the same disc as CalPixelColor to white, the value a fresh
    /// texture starts with. It has no marker-colour check, so it also removes marks.
    /// </summary>
    public void ClearPixelColor(int pixelX, int pixelY)
    {
        NativeArray<Color32> rawTextureData = texture.GetRawTextureData<Color32>();

        int r = Mathf.FloorToInt(BrushSystem.Radius * besoManager.TexRes);
        int s = Mathf.FloorToInt(BrushSystem.Radius * besoManager.TexRes);
        if (r > 0 && s > 0)
        {
            for (int num1 = 0; num1 < r; num1++)
            {
                for (int num2 = 0; num2 < s; num2++)
                {
                    if (num1*num1 + num2*num2 < r*s)
                    {
                        int pixelNumX = pixelX - num1;
                        int pixelNumY = pixelY - num2;
                        int pixelNum = pixelNumX + (pixelNumY * texture.width);
                        if (pixelNumX >= 0 && pixelNumX < texture.width && pixelNumY >= 0 && pixelNumY < texture.height)
                        {
                            rawTextureData[pixelNum] = new Color(1.0f, 1.0f, 1.0f);
                        }

                        int pixelNumX2 = pixelX - num1;
                        int pixelNumY2 = pixelY + num2;
                        int pixelNum2 = pixelNumX2 + (pixelNumY2 * texture.width);
                        if (pixelNumX2 >= 0 && pixelNumX2 < texture.width && pixelNumY2 >= 0 && pixelNumY2 < texture.height && pixelNum2 != pixelNum)
                        {
                            rawTextureData[pixelNum2] = new Color(1.0f, 1.0f, 1.0f);
                        }
                        int pixelNumX3 = pixelX + num1;
                        int pixelNumY3 = pixelY - num2;
                        int pixelNum3 = pixelNumX3 + (pixelNumY3 * texture.width);
                        if (pixelNumX3 >= 0 && pixelNumX3 < texture.width && pixelNumY3 >= 0 && pixelNumY3 < texture.height && pixelNum3 != pixelNum2 && pixelNum3 != pixelNum)
                        {
                            rawTextureData[pixelNum3] = new Color(1.0f, 1.0f, 1.0f);
                        }
                        int pixelNumX4 = pixelX + num1;
                        int pixelNumY4 = pixelY + num2;
                        int pixelNum4 = pixelNumX4 + (pixelNumY4 * texture.width);
                        if (pixelNumX4 >= 0 && pixelNumX4 < texture.width && pixelNumY4 >= 0 && pixelNumY4 < texture.height && pixelNum4 != pixelNum && pixelNum4 != pixelNum2 && pixelNum4 != pixelNum3)
                        {
                            rawTextureData[pixelNum4] = new Color(1.0f, 1.0f, 1.0f);
                        }
                    }
                }
            }
        }
    }

    

    /// <summary>
    /// Restores supports and loads to besoManager's defaults and rebuilds their markers. The lists
    /// are replaced with new ones filled by copying, so later edits to them leave the default lists
    /// unchanged.
    /// </summary>
    public void ResetBoundaryConditions()
    {
        fix_ID = new List<int>();
        rollerX_ID = new List<int>();
        rollerY_ID = new List<int>();
        force_ID = new List<int>();
        force_Vec = new List<Vector2>();
        RemoveAllPrefabs();

        for (int i = 0; i < besoManager.defaultFixedID.Count; i++)
        {
            fix_ID.Add(besoManager.defaultFixedID[i]);
        }

        for(int i = 0; i < besoManager.defaultRollerXID.Count; i++)
        {
            rollerX_ID.Add(besoManager.defaultRollerXID[i]);
        }

        for (int i = 0; i < besoManager.defaultRollerYID.Count; i++)
        {
            rollerY_ID.Add(besoManager.defaultRollerYID[i]);
        }

        // defaultForceVec is read at the same index as defaultForceID, so it needs at least as
        // many entries.
        for (int i = 0; i < besoManager.defaultForceID.Count; i++)
        {
            force_ID.Add(besoManager.defaultForceID[i]);
            force_Vec.Add(besoManager.defaultForceVec[i]);
        }

        for (int i = 0; i < fix_ID.Count; i++)
        {
            // The vertex is in mesh space; adding transform.position gives the position handed to
            // Instantiate.
            Vector3 fixPos = mesh.vertices[fix_ID[i]] + transform.position;
            Vector3 scale = new Vector3(meshsize * prefabSize, meshsize * prefabSize);
            CreateFixSupportInst(fixPos, scale, i);
        }

        for (int i = 0; i < rollerX_ID.Count; i++)
        {
            Vector3 rollerPos = mesh.vertices[rollerX_ID[i]] + transform.position;
            Vector3 scale = new Vector3(meshsize * prefabSize, meshsize * prefabSize);
            CreateRollerXSupportInst(rollerPos, scale, i);
        }

        for (int i = 0; i < rollerY_ID.Count; i++)
        {
            Vector3 rollerPos = mesh.vertices[rollerY_ID[i]] + transform.position;
            Vector3 scale = new Vector3(meshsize * prefabSize, meshsize * prefabSize);
            CreateRollerYSupportInst(rollerPos, scale, i);
        }

        for (int i = 0; i < force_ID.Count; i++)
        {
            Vector3 forcePos = mesh.vertices[force_ID[i]] + transform.position;
            // Load markers are drawn four times the support size.
            Vector3 scale = new Vector3(4 * meshsize * prefabSize, 4 * meshsize * prefabSize);
            CreateForceInst(forcePos, scale, force_Vec[i], i);
        }

    }

    /// <summary>
    /// Places a marker at z = -0.5 and parents it to this object. localScale is set after
    /// parenting, so the size is relative to this object's scale. The marker is recorded in
    /// AllPrefabs so RemoveAllPrefabs can destroy it.
    /// </summary>
    private void CreateRollerXSupportInst(Vector3 pos, Vector3 scale, int id)
    {
        GameObject newObj = Instantiate(RollerXSupport, new Vector3(pos.x, pos.y, -0.5f), transform.rotation);
        newObj.transform.SetParent(this.transform);
        newObj.transform.localScale = scale;
        // id is the marker's index in its list.
        newObj.GetComponent<SupportObj>().id = id;
        AllPrefabs.Add(newObj);
    }

    private void CreateRollerYSupportInst(Vector3 pos, Vector3 scale, int id)
    {
        GameObject newObj = Instantiate(RollerYSupport, new Vector3(pos.x, pos.y, -0.5f), transform.rotation);
        newObj.transform.SetParent(this.transform);
        newObj.transform.localScale = scale;
        newObj.GetComponent<SupportObj>().id = id;
        AllPrefabs.Add(newObj);
    }

    private void CreateFixSupportInst(Vector3 pos, Vector3 scale, int id)
    {
        GameObject newObj = Instantiate(FixSupport, new Vector3(pos.x, pos.y, -0.5f), transform.rotation);
        newObj.transform.SetParent(this.transform);
        newObj.transform.localScale = scale;
        newObj.GetComponent<SupportObj>().id = id;
        AllPrefabs.Add(newObj);
    }

    /// <summary>
    /// Load marker, rotated so the prefab's down axis points along the force.
    /// </summary>
    private void CreateForceInst(Vector3 pos, Vector3 scale, Vector2 force, int id)
    {
        Vector3 a = new Vector3(0, -1, 0);
        Vector3 b = new Vector3(force.x, force.y, 0);
        Vector3 mulVec = Vector3.Cross(a, b);
        // Builds a shortest-arc rotation that turns the prefab's down axis (0, -1, 0) toward the
        // force direction. For a force (1, 0) the cross product is (0, 0, 1) and the scalar part
        // is 1 + 0, giving (0, 0, 1, 1), a 90 degree turn about z before normalisation. A force
        // straight up would give a zero quaternion, so it takes a half turn about z instead.
        float mulScal = Mathf.Sqrt(Mathf.Pow(a.magnitude, 2) * Mathf.Pow(b.magnitude, 2)) + Vector3.Dot(a, b);
        if (mulScal == 0) mulVec.z = 1;
        Quaternion rotation = new Quaternion(mulVec.x, mulVec.y, mulVec.z, mulScal);

        GameObject newObj = Instantiate(Load, new Vector3(pos.x, pos.y, -0.5f), rotation);
        newObj.transform.SetParent(this.transform);
        newObj.transform.localScale = scale;
        // id is the load's index in force_ID and force_Vec.
        newObj.GetComponent<LoadObj>().id = id;
        AllPrefabs.Add(newObj);
    }

    /// <summary>
    /// Destroys every marker and empties the list. Destroy takes effect later in the frame, but the
    /// list is cleared at once, so new markers can be added right after.
    /// </summary>
    private void RemoveAllPrefabs()
    {
        foreach (GameObject obj in AllPrefabs)
        {
            Destroy(obj);
        }
        AllPrefabs.Clear();
    }

    /// <summary>
    /// Rebuilds mesh, collider and texture from besoManager's grid size. meshsize is computed first
    /// because GenMeshwithUV takes it, and the old mesh is destroyed before its reference is
    /// replaced.
    /// </summary>
    public void CreateMesh()
    {
        meshsize = MeshMethods.GetMeshSize(besoManager.nelx, besoManager.nely, mapmeshObj);
        Destroy(mesh);
        mesh = MeshMethods.GenMeshwithUV(besoManager.nelx, besoManager.nely, mapmeshObj, meshsize);
        mesh.name = "PreviewMesh";
        // Bakes physics data for the new mesh before it is given to the MeshCollider that the
        // brush raycasts hit.
        Physics.BakeMesh(mesh.GetInstanceID(), true);
        GetComponent<MeshFilter>().mesh = mesh;
        GetComponent<MeshCollider>().sharedMesh = mesh;
        // A new white texture of nelx * TexRes by nely * TexRes pixels is created when nothing is
        // recorded or the resolution changed. Otherwise the recorded texture is copied, so painted
        // density survives and painting that is cancelled leaves the recorded texture as it was.
        if (besoManager.recorded_Texture == null || gameManager.res_changed)
        {
            texture = new Texture2D(besoManager.nelx * besoManager.TexRes, besoManager.nely * besoManager.TexRes);
            NativeArray<Color32> rawTextureData = texture.GetRawTextureData<Color32>();
            // Fills every pixel with white; the width is nelx * TexRes, so 20 elements at TexRes 4
            // give 80 pixels.
            for (int i = 0; i < texture.width; i++)
            {
                for (int j = 0; j < texture.height; j++)
                {
                    rawTextureData[i + j * texture.width] = new Color(1.0f, 1.0f, 1.0f);
                }
            }
        }
        else
        {
            texture = new Texture2D(besoManager.recorded_Texture.width, besoManager.recorded_Texture.height);
            NativeArray<Color32> rawTextureData = texture.GetRawTextureData<Color32>();
            NativeArray<Color32> recordedData = besoManager.recorded_Texture.GetRawTextureData<Color32>();
            // The new texture was created with the recorded texture's width and height, so the two
            // raw arrays match in length.
            for (int i = 0; i < rawTextureData.Length; i++)
            {
                rawTextureData[i] = recordedData[i];
            }
        }
        // Apply uploads the pixels, and the renderer's material then shows the new texture.
        texture.Apply();
        GetComponent<Renderer>().material.mainTexture = texture;
    }

    /// <summary>
    /// Shows a per-node field by filling each element's TexRes by TexRes block with a bilinear
    /// blend of its four corner values and writing 1 minus the result as grey. values is indexed by
    /// node, nely + 1 per column, so it needs (nelx + 1) * (nely + 1) entries. Nothing happens
    /// before CreateMesh has made a mesh.
    /// </summary>
    public void DisplayField(double[] values)
    {
        if (mesh != null)
        {
            NativeArray<Color32> rawTextureData = texture.GetRawTextureData<Color32>();
            for (int i = 0; i < besoManager.nelx; i++)
            {
                for (int j = 0; j < besoManager.nely; j++)
                {
                    // Here n2 is the node to the right, (i + 1, j), and n4 the one above, (i, j +
                    // 1), unlike the corner naming in InitializeNonVoidDomain.
                    double color_n1 = values[(i) * (besoManager.nely + 1) + j];
                    double color_n2 = values[((i + 1) * (besoManager.nely + 1) + j)];
                    double color_n3 = values[((i + 1) * (besoManager.nely + 1) + j + 1)];
                    double color_n4 = values[(i) * (besoManager.nely + 1) + j + 1];

                    for (int k = 0; k < besoManager.TexRes; k++)
                    {
                        for (int l = 0; l < besoManager.TexRes; l++)
                        {
                            int u = i * besoManager.TexRes + k;
                            int v = j * besoManager.TexRes + l;
                            // At k = l = 0 the whole weight is on n1; k and l stop at TexRes - 1,
                            // so the next block starts on the neighbouring corner. With TexRes 4,
                            // k = 2, l = 0 gives (n1 * 8 + n2 * 8) / 16, the average of n1 and n2;
                            // if that is 0.25 the pixel shows 0.75.
                            float cur_color = (float)(1 - (color_n1 * (besoManager.TexRes - k) * (besoManager.TexRes - l) +
                                                color_n2 * (k) * (besoManager.TexRes - l) +
                                                color_n4 * (besoManager.TexRes - k) * (l) +
                                                color_n3 * (k) * (l)) / (besoManager.TexRes) / (besoManager.TexRes));
                            rawTextureData[u + v * texture.width] = new Color(cur_color, cur_color, cur_color);
                        }
                    }
                }
            }
            texture.Apply();
            GetComponent<Renderer>().material.mainTexture = texture;
        }
    }    

    /// <summary>
    /// Points at besoManager.recorded_Texture itself rather than a copy, so later painting edits
    /// that texture in place, unlike CreateMesh, which copies it.
    /// </summary>
    public void UpdateTexture()
    {
        texture = besoManager.recorded_Texture;
        GetComponent<Renderer>().material.mainTexture = texture;
    }

    /// <summary>
    /// Entering and leaving this object's collider switch Drawing, which starts and ends strokes in
    /// Update.
    /// </summary>
    void OnMouseEnter()
    {
        Drawing = true;
    }
    void OnMouseExit()
    {
        Drawing = false;
    }
}

/*
 * Lets the user place fixed supports, x-rollers, y-rollers and loads on vertices of a generated
 * grid mesh, and stores them as lists of vertex indices. OnEnable rebuilds the mesh, clears the
 * lists and markers, and restores the defaults held by besoManager. Update sends left clicks,
 * shift-left clicks and removal requests to handlers according to the set* mode flags, but only
 * while the pointer is over the mesh and pause is off. curID carries the chosen vertex from the
 * click handlers through the Set* methods to the Create*Inst methods, which spawn marker prefabs
 * tracked in AllPrefabs. A load is not stored when clicked: SetLoad or ShiftLeftClickEvent opens a
 * panel and sets pause, and the load is recorded by SetLoadCheck or dropped by SetLoadCancel.
 * Adding a load calls besoManager.ApplyNonDesignDomain, and removing one clears the surrounding
 * elements from besoManager.SolidDomain.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class BCMesh : MonoBehaviour
{
    [Header("Required")]
    public GameObject SetLoadPanel;

    public GameObject mapmeshObj;
    public BESOManager besoManager;
    public Mesh mesh;

    public Button CheckButton;

    [Header("Prefabs")]
    public GameObject FixSupport;
    public GameObject RollerXSupport;
    public GameObject RollerYSupport;
    public GameObject Load;
    [Header("Status")]
    public bool pause;
    public bool remove;

    /// <summary>
    /// Kind of marker to remove, written by the marker objects: 0 fixed, 1 x-roller, 2 y-roller, 3
    /// load, as matched by the switch in RightClickEvent.
    /// </summary>
    public int cur_type;
    public bool setLoad;
    public bool setFix;
    public bool setRollerX;
    public bool setRollerY;

    /// <summary>
    /// Vertex the current action works on, shared by the click handlers, the Set* and Create*Inst
    /// methods and the marker objects; -1 means no vertex was hit.
    /// </summary>
    public int curID = -1;
    [HideInInspector] public List<int> fix_ID = new List<int>();
    [HideInInspector] public List<int> rollerX_ID = new List<int>();
    [HideInInspector] public List<int> rollerY_ID = new List<int>();
    /// <summary>
    /// force_ID and force_Vec are parallel: force_Vec[i] is the load on vertex force_ID[i]. Every
    /// add and remove must touch both lists in step.
    /// </summary>
    [HideInInspector] public List<int> force_ID = new List<int>();
    [HideInInspector] public List<Vector2> force_Vec = new List<Vector2>();

    /// <summary>
    /// Every spawned marker, so that RemoveAllPrefabs can destroy them together.
    /// </summary>
    [HideInInspector] public List<GameObject> AllPrefabs = new List<GameObject>();

    [Header("Parameters")]
    public float prefabSize;
    /// <summary>
    /// Grid spacing returned by MeshMethods.GetMeshSize in CreateMesh. It sizes the markers and
    /// sets the sampling step of a shift-click line.
    /// </summary>
    float meshsize;

    /// <summary>
    /// Set by OnMouseEnter and OnMouseExit, which rely on the MeshCollider assigned in CreateMesh.
    /// </summary>
    bool mouseEnter;
    /// <summary>
    /// Vertices collected by a shift-click line, waiting for the load panel to be confirmed.
    /// </summary>
    List<int> multiLoads = new List<int>();

    /// <summary>
    /// Last confirmed load, used to pre-fill the panel fields; it starts as (0, -1).
    /// </summary>
    Vector2 recorded_load;

    /// <summary>
    /// Tells SetLoadCheck whether to apply the panel value to curID alone or to every vertex in
    /// multiLoads.
    /// </summary>
    bool multiSelected;

    public Text text_Loads;
    public Text text_Supports;

    void OnEnable() {
        // Must run first, because the default markers below read mesh.vertices and meshsize.
        CreateMesh();
        recorded_load = new Vector2(0, -1);

        // New lists each time the component is enabled, so placements from an earlier session are
        // dropped.
        fix_ID = new List<int>();
        rollerX_ID = new List<int>();
        rollerY_ID = new List<int>();
        force_ID = new List<int>();
        force_Vec = new List<Vector2>();

        RemoveAllPrefabs();

        for (int i = 0; i < besoManager.defaultFixedID.Count; i++) {
            int defaultID = besoManager.defaultFixedID[i];
            fix_ID.Add(defaultID);
            Vector3 pos = mesh.vertices[defaultID] + transform.position;
            Vector3 scale = new Vector3(meshsize * prefabSize, meshsize * prefabSize);
            // curID is set before each Create*Inst call because those methods tag the marker with
            // curID.
            curID = defaultID;
            CreateFixSupportInst(pos, scale);
        }

        for (int i = 0; i < besoManager.defaultRollerXID.Count; i++) {
            int defaultID = besoManager.defaultRollerXID[i];
            rollerX_ID.Add(defaultID);
            Vector3 pos = mesh.vertices[defaultID] + transform.position;
            Vector3 scale = new Vector3(meshsize * prefabSize, meshsize * prefabSize);
            curID = defaultID;
            CreateRollerXSupportInst(pos, scale);
        }

        for (int i = 0; i < besoManager.defaultRollerYID.Count; i++) {
            int defaultID = besoManager.defaultRollerYID[i];
            rollerY_ID.Add(defaultID);
            Vector3 pos = mesh.vertices[defaultID] + transform.position;
            Vector3 scale = new Vector3(meshsize * prefabSize, meshsize * prefabSize);
            curID = defaultID;
            CreateRollerYSupportInst(pos, scale);
        }

        for (int i = 0; i < besoManager.defaultForceID.Count; i++) {
            int defaultID = besoManager.defaultForceID[i];
            force_ID.Add(defaultID);
            // defaultForceVec is read at the same index, so it must be at least as long as
            // defaultForceID.
            force_Vec.Add(besoManager.defaultForceVec[i]);

            Vector3 pos = mesh.vertices[defaultID] + transform.position;
            // Load markers are drawn four times larger than support markers.
            Vector3 scale = new Vector3(4 * meshsize * prefabSize, 4 * meshsize * prefabSize);
            curID = defaultID;
            CreateForceInst(pos, scale, force_Vec[i]);

            besoManager.ApplyNonDesignDomain(curID);
        }
        // Counters are set here as well because Update refreshes them only while the pointer is
        // over the mesh.
        text_Loads.text = "Loads Number: " + force_ID.Count.ToString();
        text_Supports.text = "Supports Number: " + (fix_ID.Count + rollerX_ID.Count + rollerY_ID.Count).ToString();
    }

    void Update() {

        // The check button works only when there is at least one load and at least one support of
        // any kind.
        if (force_ID.Count == 0 || fix_ID.Count + rollerX_ID.Count + rollerY_ID.Count == 0) {
            CheckButton.interactable = false;
        }
        else {
            CheckButton.interactable = true;
        }


        if (mouseEnter) {
            if (!pause) {
                if (setFix || setRollerX || setRollerY || setLoad) {
                    // フラグ判定
                    if (!Input.GetKey(KeyCode.LeftShift) && Input.GetMouseButtonDown(0)) {
                        // 左クリック
                        LeftClickEvent();
                    }
                    if (Input.GetKey(KeyCode.LeftShift) && Input.GetMouseButtonDown(0)) {
                        // Shift + 左クリック
                        ShiftLeftClickEvent();
                    }
                    // remove is set by a marker's right-click handler, so the removal waits until
                    // the pointer is over the mesh, nothing is paused and some placement mode is
                    // on.
                    if (remove) {
                        RightClickEvent();
                    }
                }
            }

            // Refreshed each frame the pointer is over the mesh, so right-click removals also show
            // up here.
            text_Loads.text = "Loads Number: " + force_ID.Count.ToString();
            text_Supports.text = "Supports Number: " + (fix_ID.Count + rollerX_ID.Count + rollerY_ID.Count).ToString();
        }

    }

    void LeftClickEvent() {
        var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
        //渡された座標データ取得
        curID = ClosestIndexToPoint(ray);

        if (curID != -1) {

            // The flags are checked separately, so every mode that is on applies to the same
            // vertex.
            if (setFix) {
                SetFixSupports();
            }
            if (setRollerX) {
                SetRollerXSupports();
            }
            if (setRollerY) {
                SetRollerYSupports();
            }
            if (setLoad) {
                // This only opens the panel; the load is stored later by SetLoadCheck.
                SetLoad();

            }
        }
    }


    void ShiftLeftClickEvent() {
        if (curID != -1) {
            // Start of the line is the vertex chosen by the previous click.
            Vector3 a = mesh.vertices[curID];
            var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            int p_b = ClosestIndexToPoint(ray);
            if (p_b != curID) {
                Vector3 b = mesh.vertices[p_b];
                Vector3 vec_ab = b - a;
                int num_points = Mathf.CeilToInt(vec_ab.magnitude / meshsize);
                // Loads along a line are only collected into multiLoads here, skipping vertices
                // that already carry a load; they are applied when the panel is confirmed, and
                // SetLoadCheck then uses the multiSelected branch.
                if (setLoad) {
                    multiSelected = true;

                    SetLoadPanel.SetActive(true);
                    pause = true;
                    foreach (InputField input in SetLoadPanel.GetComponentsInChildren<InputField>()) {
                        if (input.name == "InputField_X") {
                            input.text = recorded_load.x.ToString();
                        }
                        if (input.name == "InputField_Y") {
                            input.text = recorded_load.y.ToString();
                        }
                    }
                    // The panel is placed near the end vertex b.
                    Vector3 pos = gameObject.GetComponent<MeshRenderer>().transform.TransformPoint(b);
                    SetLoadPanel.transform.position = new Vector3(pos.x - 2f, pos.y - 0.5f, pos.z);
                }
                // Starts at 1 because vertex a was handled by the earlier click, and stops before
                // num_points because b is handled below. Each point is projected to the screen and
                // cast back as a ray, so it snaps to the nearest vertex of the triangle it hits.
                for (int i = 1; i < num_points; i++) {
                    Vector3 c = a + vec_ab * i / num_points;
                    Vector3 c_pos = Camera.main.WorldToScreenPoint(c);
                    ray = Camera.main.ScreenPointToRay(c_pos);
                    //渡された座標データ取得
                    curID = ClosestIndexToPoint(ray);

                    if (curID != -1) {

                        if (setFix) {
                            SetFixSupports();
                        }
                        if (setRollerX) {
                            SetRollerXSupports();
                        }
                        if (setRollerY) {
                            SetRollerYSupports();
                        }
                        if (setLoad && !multiLoads.Contains(curID) && !force_ID.Contains(curID) && curID >= 0 && curID <= mesh.vertices.Length) {
                            multiLoads.Add(curID);
                        }
                    }
                }
                if (p_b != -1) {
                    // curID is left at the end vertex, so the next shift-click continues the line
                    // from here.
                    curID = p_b;
                    if (setFix) {
                        SetFixSupports();
                    }
                    if (setRollerX) {
                        SetRollerXSupports();
                    }
                    if (setRollerY) {
                        SetRollerYSupports();
                    }
                    if (setLoad && !multiLoads.Contains(p_b) && !force_ID.Contains(p_b) && p_b >= 0 && p_b <= mesh.vertices.Length) {
                        multiLoads.Add(p_b);
                    }
                }

            }
        }
    }

    void RightClickEvent() {
        // The marker object has already destroyed itself; this removes its vertex from the list
        // picked by cur_type. List.Remove drops only the first match, which is enough because the
        // Set* methods never add duplicates.
        int res = 0;
        switch (cur_type) {
            case 0:
                // fix
                fix_ID.Remove(curID);
                break;
            case 1:
                // rollerX
                rollerX_ID.Remove(curID);
                break;
            case 2:
                // rollerY
                rollerY_ID.Remove(curID);
                break;
            case 3:
                // force
                multiLoads.Remove(curID);
                // Finds the position of curID in force_ID, taking the last match, so the matching
                // force_Vec entry can be removed at that position.
                res = -1;
                for (int i = 0; i < force_ID.Count; i++) {
                    if (force_ID[i] == curID) {
                        res = i;
                    }
                }
                force_Vec.RemoveAt(res);
                force_ID.Remove(curID);

                RemoveNonDesignDomain(curID);
                // Elements shared with a remaining load stay solid.
                for (int i = 0; i < force_ID.Count; i++) {
                    besoManager.ApplyNonDesignDomain(force_ID[i]);
                }
                break;
        }
        // Cleared so the removal runs only once for each marker right-click.
        remove = false;
    }

    /// <summary>
    /// Splits the vertex index into column and row on a grid that is nely+1 vertices tall, then
    /// removes the up to four elements around that vertex from SolidDomain. For example, with nely
    /// = 2 vertex 4 is column 1, row 1, so elements 0, 1, 2 and 3 are removed. A vertex in the
    /// bottom row has no elements below it and one in the top row none above it.
    /// </summary>
    void RemoveNonDesignDomain(int nd_id){
        // The vertex index is split into column (BC_ny) and row (BC_nx). Element indices are row
        // plus column times nely, which is why the stride is nely and not nely + 1.
        int BC_ny = Mathf.FloorToInt(nd_id/(besoManager.nely+1));
        int BC_nx = nd_id % (besoManager.nely+1);
        // after_nd1 and after_nd3 lie in the row below the vertex and after_nd2 and after_nd4 in
        // the row above. nd1 and nd2 lie in the column to the left and nd3 and nd4 in the column
        // to the right.
        int after_nd1 = (BC_nx - 1) + (BC_ny - 1) * (besoManager.nely);
        int after_nd2 = BC_nx + (BC_ny - 1) * (besoManager.nely);
        int after_nd3 = (BC_nx - 1) + (BC_ny) * (besoManager.nely);
        int after_nd4 = BC_nx + (BC_ny) * (besoManager.nely);
        // Only rows are bounds-checked. At the left and right edges the column indices fall
        // outside the grid and are removed only if SolidDomain happens to contain them.
        if (BC_nx > 0 && besoManager.SolidDomain.Contains(after_nd1)){
            besoManager.SolidDomain.Remove(after_nd1);
        }
        if (BC_nx < besoManager.nely && besoManager.SolidDomain.Contains(after_nd2)){
            besoManager.SolidDomain.Remove(after_nd2);
        }
        if (BC_nx > 0 && besoManager.SolidDomain.Contains(after_nd3)){
            besoManager.SolidDomain.Remove(after_nd3);
        }
        if (BC_nx < besoManager.nely && besoManager.SolidDomain.Contains(after_nd4)){
            besoManager.SolidDomain.Remove(after_nd4);
        }
    }

    public void ClearEverything() {

        fix_ID = new List<int>();
        rollerX_ID = new List<int>();
        rollerY_ID = new List<int>();
        force_ID = new List<int>();
        force_Vec = new List<Vector2>();

        RemoveAllPrefabs();

        besoManager.SolidDomain = new List<int>();
        setFix = false;
        setRollerX = false;
        setRollerY = false;
        setLoad = false;
    }

    int ClosestIndexToPoint(Ray ray) {
        // Casts against any collider and reads the mesh of whatever was hit, so the returned index
        // refers to that mesh's vertex array.
        if (Physics.Raycast(ray.origin, ray.direction, out RaycastHit hitInfo)) {
            // クリックした座標を取得
            Mesh mesh = hitInfo.transform.GetComponent<MeshFilter>().sharedMesh;
            // Unity reports -1 here when the hit collider is not a MeshCollider.
            if (hitInfo.triangleIndex != -1) {
                // クリックで見つかった三角形から三つの頂点を抜き取る
                var verts = new[] { mesh.triangles[hitInfo.triangleIndex * 3 + 0], mesh.triangles[hitInfo.triangleIndex * 3 + 1], mesh.triangles[hitInfo.triangleIndex * 3 + 2] };
                var d = Vector3.Distance(mesh.vertices[verts[0]], hitInfo.point);
                //  クリック位置と頂点位置を見比べて1番近い物を次の頂点とする、これがクリックされた中で最も近い物となる
                int current = verts[0];
                for (var i = 0; i < verts.Length; ++i) {
                    var m = Vector3.Distance(mesh.vertices[verts[i]], hitInfo.point);
                    if (m < d) {
                        d = m;
                        current = verts[i];
                    }
                }
                return current;

            }
            else {
                return -1;
            }
        }
        else {
            return -1;
        }
    }

    public void CreateMesh() {

        meshsize = MeshMethods.GetMeshSize(besoManager.nelx, besoManager.nely, mapmeshObj);
        // Runtime meshes are not freed by the garbage collector, so the previous mesh is destroyed
        // before a new one is generated.
        Destroy(mesh);
        mesh = MeshMethods.GenMesh(besoManager.nelx, besoManager.nely, mapmeshObj, meshsize, false);
        mesh.name = "BCMesh";
        this.GetComponent<MeshFilter>().mesh = mesh;
        // The collider gets the same mesh, so raycasts and OnMouseEnter follow the new geometry.
        this.GetComponent<MeshCollider>().sharedMesh = mesh;

    }

    void SetLoad() {
        // A vertex that already carries a load does not open the panel.
        if (!force_ID.Contains(curID) && curID >= 0 && curID <= mesh.vertices.Length) {

            SetLoadPanel.SetActive(true);
            pause = true;

            // The panel fields are matched by object name and filled with the last confirmed load.
            foreach (InputField input in SetLoadPanel.GetComponentsInChildren<InputField>()) {
                if (input.name == "InputField_X") {
                    input.text = recorded_load.x.ToString();
                }
                if (input.name == "InputField_Y") {
                    input.text = recorded_load.y.ToString();
                }
            }

            // TransformPoint turns the vertex's local position into world space for placing the
            // panel.
            Vector3 pos = this.GetComponent<MeshRenderer>().transform.TransformPoint(mesh.vertices[curID]);
            SetLoadPanel.transform.position = new Vector3(pos.x - 2f, pos.y - 0.5f, pos.z);


        }
    }

    /// <summary>
    /// Receives the vector entered in the panel. With no line pending, it adds one load at curID
    /// from the last click and remembers the vector for the next panel.
    /// </summary>
    public void SetLoadCheck(Vector2 vec) {
        if (!multiSelected) {
            recorded_load = vec;
            force_ID.Add(curID);
            force_Vec.Add(vec);
            Vector3 pos = this.GetComponent<MeshRenderer>().transform.TransformPoint(mesh.vertices[curID]);
            Vector3 scale = new Vector3(4 * meshsize * prefabSize, 4 * meshsize * prefabSize);
            CreateForceInst(pos, scale, vec);

            besoManager.ApplyNonDesignDomain(curID);
        }
        else {
            // Removes repeated ids and keeps the first of each in order, so no vertex gets two
            // loads.
            multiLoads = multiLoads.GroupBy(x => x).Select(y => y.First()).ToList();
            for (int i = 0; i < multiLoads.Count; i++) {
                curID = multiLoads[i];
                // Every vertex on the line gets the same vector.
                recorded_load = vec;
                force_ID.Add(curID);
                force_Vec.Add(vec);
                besoManager.ApplyNonDesignDomain(curID);
                Vector3 pos = this.GetComponent<MeshRenderer>().transform.TransformPoint(mesh.vertices[curID]);
                Vector3 scale = new Vector3(4 * meshsize * prefabSize, 4 * meshsize * prefabSize);
                CreateForceInst(pos, scale, vec);
            }
            // Clears the line state so the next confirmation is treated as a single load.
            multiSelected = false;
            multiLoads = new List<int>();
        }
    }

    /// <summary>
    /// Drops a load line that was collected but not confirmed.
    /// </summary>
    public void SetLoadCancel() {
        multiSelected = false;
        multiLoads = new List<int>();
    }

    void SetRollerXSupports() {
        // The checks skip vertices that already have this support and negative indices such as the
        // -1 for a miss.
        if (!rollerX_ID.Contains(curID) && curID >= 0 && curID <= mesh.vertices.Length) {
            rollerX_ID.Add(curID);
            Vector3 pos = this.GetComponent<MeshRenderer>().transform.TransformPoint(mesh.vertices[curID]);
            Vector3 scale = new Vector3(meshsize * prefabSize, meshsize * prefabSize);
            CreateRollerXSupportInst(pos, scale);
        }
    }

    void SetRollerYSupports() {
        if (!rollerY_ID.Contains(curID) && curID >= 0 && curID <= mesh.vertices.Length) {
            rollerY_ID.Add(curID);
            Vector3 pos = this.GetComponent<MeshRenderer>().transform.TransformPoint(mesh.vertices[curID]);
            Vector3 scale = new Vector3(meshsize * prefabSize, meshsize * prefabSize);
            CreateRollerYSupportInst(pos, scale);
        }
    }

    void SetFixSupports() {
        if (!fix_ID.Contains(curID) && curID >= 0 && curID <= mesh.vertices.Length) {
            fix_ID.Add(curID);
            Vector3 pos = this.GetComponent<MeshRenderer>().transform.TransformPoint(mesh.vertices[curID]);
            Vector3 scale = new Vector3(meshsize * prefabSize, meshsize * prefabSize);
            CreateFixSupportInst(pos, scale);
        }
    }


    void CreateRollerXSupportInst(Vector3 pos, Vector3 scale) {
        // z is fixed at -0.5 whatever pos.z is, and the marker takes this object's rotation.
        GameObject rollerXSupportInst = Instantiate(RollerXSupport, new Vector3(pos.x, pos.y, -0.5f), transform.rotation);
        rollerXSupportInst.transform.SetParent(transform);
        rollerXSupportInst.transform.localScale = scale;
        // The marker keeps the vertex index so its right-click can report it back through curID.
        // Its type comes from the prefab and must match the cur_type code for x-rollers.
        rollerXSupportInst.GetComponent<SupportObj>().id = curID;
        AllPrefabs.Add(rollerXSupportInst);
    }

    void CreateRollerYSupportInst(Vector3 pos, Vector3 scale) {
        GameObject rollerYSupportInst = Instantiate(RollerYSupport, new Vector3(pos.x, pos.y, -0.5f), transform.rotation);
        rollerYSupportInst.transform.SetParent(transform);
        rollerYSupportInst.transform.localScale = scale;
        // As with the x-roller, the type comes from the prefab and must be the y-roller code.
        rollerYSupportInst.GetComponent<SupportObj>().id = curID;
        AllPrefabs.Add(rollerYSupportInst);
    }

    void CreateFixSupportInst(Vector3 pos, Vector3 scale) {
        GameObject FixSupportInst = Instantiate(FixSupport, new Vector3(pos.x, pos.y, -0.5f), transform.rotation);
        FixSupportInst.transform.SetParent(transform);
        FixSupportInst.transform.localScale = scale;
        // The type comes from the prefab; SupportObj's default of 0 is the fixed-support code.
        FixSupportInst.GetComponent<SupportObj>().id = curID;
        AllPrefabs.Add(FixSupportInst);
    }

    /// <summary>
    /// Turns the marker from pointing down, (0,-1), toward the load direction. The quaternion is
    /// (A×B, |A||B| + A·B) and Unity normalizes it. A load straight up would give a zero
    /// quaternion, so it takes a half turn about z instead.
    /// </summary>
    void CreateForceInst(Vector3 pos, Vector3 scale, Vector2 force) {
        Vector3 A = new Vector3(0f, -1f, 0f);
        Vector3 B = new Vector3(force.x, force.y, 0f);
        Vector3 C = Vector3.Cross(A, B);
        // Example: for force (1, 0), C = (0, 0, 1) and w = 1, which normalizes to a quarter turn
        // about z, taking (0, -1) to (1, 0).
        float w = Mathf.Sqrt(Mathf.Pow(A.magnitude, 2) * Mathf.Pow(B.magnitude, 2)) + Vector3.Dot(A, B);   //回転量
        // A zero force also gives C = 0 and w = 0, so it gets the same half turn.
        if (w == 0) C.z = 1;
        Quaternion axis = new Quaternion(C.x, C.y, C.z, w);
        GameObject forceInst = Instantiate(Load, new Vector3(pos.x, pos.y, -0.5f), axis);
        forceInst.transform.SetParent(transform);
        forceInst.transform.localScale = scale;
        forceInst.GetComponent<LoadObj>().id = curID;
        AllPrefabs.Add(forceInst);
    }

    /// <summary>
    /// Destroys the markers and empties AllPrefabs.
    /// </summary>
    void RemoveAllPrefabs() {
        foreach (GameObject obj in AllPrefabs) {
            // Destroy takes effect at the end of the frame, but the list is emptied right away.
            Destroy(obj);
        }
        AllPrefabs.Clear();
    }

    void OnMouseEnter() {
        mouseEnter = true;
    }
    void OnMouseExit() {
        mouseEnter = false;
    }
}

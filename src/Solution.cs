/*
 * Runs one BESO topology optimization per solution and turns its results into designMesh. Update
 * mirrors BESOManager's status each frame: on Run, RunBESO sets the weights and starts a
 * background task on the first frame, then brings the mesh up to the task's iteration one step per
 * frame; Reset cancels the task and rebuilds the algorithm and meshes. The task writes _BESO,
 * triangles, isovalue and counters that the main thread reads. Without smoothing the design is the
 * solid elements' quads; with smoothing it is a marching-squares contour whose isovalue is
 * bisected after convergence until its area matches the target volume fraction.
 */
using System.Threading;
using UnityEngine;
using System.Linq;
using System;

public class Solution : MonoBehaviour
{
    [Header("Solution ID")] public int ID;
    public bool saved;
    /// <summary>
    /// Last iteration whose design has been copied into designMesh; RunBESO advances it by one per
    /// frame while _BESO.iter is ahead.
    /// </summary>
    public int iter_old;
    /// <summary>
    /// Frames spent in Run since the last reset; only frame 1 starts the task, so Pause or Stop
    /// followed by Run keeps the same task.
    /// </summary>
    public int running;
    public bool finished;
    public BESOManager besoManager;
    public GameManager gameManager;
    public IOSystem ioSystem;
    [SerializeField] public BESO _BESO;
    public BrushSystem brushSystem;
    int nelx, nely, sum;
    int[,] quads;
    int[] triangles;
    [HideInInspector]
    public Mesh designMesh;
    Mesh dispMesh;
    float meshsize;
    public GameObject mapmeshObj;

    #region BESO parameter
    // BESO parameter
    public double tolerance = 1.0e-3;
    public int maxIter = 500;
    public BESOStatus status = BESOStatus.Stop;
    #endregion


    #region smoothing
    public double temp;
    int curIter;
    double initialArea;
    double targetArea;
    double solidArea;
    double currentArea;
    double lowest;
    double highest;
    double isovalue;
    /// <summary>
    /// Counts bisection steps; on every third step, starting with the fourth, the bounds are
    /// widened instead of narrowed.
    /// </summary>
    float bdCheck;
    float check;
    int finishNum;
    /// <summary>
    /// The task increments smoothingUpdate for each bisection step; Update refreshes the mesh
    /// whenever the recorded copy differs.
    /// </summary>
    int smoothingUpdate, record_smoothingUpdate;
    bool smoothing_convergence = false;

    public Smoothing smoothing;
    double[] dc_nd;
    #endregion

    System.Threading.Tasks.Task task;
    CancellationTokenSource tokenSource;
    CancellationToken token;
    private void Start()
    {
        InitAlgorithm();
        InitMesh();
    }

    private void Update()
    {
        switch (besoManager.status)
        {
            case BESOStatus.Run:
                status = BESOStatus.Run;
                RunBESO();
                if (record_smoothingUpdate != smoothingUpdate)
                {
                    UpdateMesh();
                    record_smoothingUpdate = smoothingUpdate;
                }

                break;
            case BESOStatus.Reset:
                // Runs on every frame the manager stays in Reset, so the algorithm and meshes are
                // rebuilt on each of those frames.
                BESOReset();
                break;
            case BESOStatus.Pause:
                status = BESOStatus.Pause;
                break;
            case BESOStatus.Stop:
                status = BESOStatus.Stop;
                break;
            case BESOStatus.Score:
                ScoreBESO();
                break;
            case BESOStatus.Save:
                SaveBESO();
                break;
        }
    }

    void InitMesh()
    {
        nelx = besoManager.nelx;
        nely = besoManager.nely;
        // Six indices per element, two triangles each; this is the length of triangles for the
        // unsmoothed design.
        sum = nelx * nely * 6;
        designMesh = new Mesh();

        meshsize = MeshMethods.GetMeshSize(nelx, nely, mapmeshObj);
        dispMesh = MeshMethods.GenMesh(nelx, nely, mapmeshObj, meshsize, true);
        if (besoManager.smoothing)
        {
            temp = 0;
            curIter = 0;

            // Areas are in world units: 60 by 30 elements of size 0.1 give 18, and vf 0.5 gives a
            // target of 9; the solid domain's elements are added on top of the target.
            initialArea = (nelx * nely) * meshsize * meshsize;
            targetArea = (float)_BESO.vf * initialArea;
            solidArea = besoManager.SolidDomain.Count * meshsize * meshsize;

            currentArea = 0;

            lowest = 0;
            highest = 0;

            smoothing_convergence = false;
            quads = MeshMethods.GenQuads(nelx, nely);
            smoothing = new Smoothing(quads, dispMesh.vertices, besoManager.SolidDomain, besoManager.VoidDomain);
        }
        else
        {
            // Without smoothing the design reuses the grid's vertices, and only its triangles
            // change.
            designMesh.vertices = (Vector3[])dispMesh.vertices.Clone();
        }
    }

    void UpdateMesh()
    {
        if (besoManager.smoothing)
        {
            // The mesh is rebuilt on every update, so the one it replaces is released.
            Destroy(designMesh);
            designMesh = new Mesh();
            // The task rebuilds the contour under the same lock, so both arrays come from one
            // pass.
            lock (smoothing)
            {
                designMesh.vertices = smoothing.Vertices;
                // 16-bit indices reach 65535, so larger meshes switch to 32-bit before the
                // triangles are assigned.
                if (designMesh.vertexCount >= 65535)
                {
                    designMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                }
                designMesh.triangles = smoothing.Faces;
            }
        }
        else
        {
            if(designMesh.vertexCount >= 65535)
            {
                designMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }
            designMesh.triangles = triangles;
        }
        designMesh.name = "DesignMesh" + ID.ToString();


    }

    void ScoreBESO()
    {
        status = BESOStatus.Score;
    }

    void SaveBESO()
    {
        status = BESOStatus.Save;
        // Writes once per save: saved stays true until RunBESO or a reset clears it, so further
        // frames in Save do not write again.
        if (!saved)
        {
            SaveModel save = new SaveModel(_BESO, designMesh, ID, besoManager.randomPenalty, besoManager.seedArray[ID], besoManager.SavePath, besoManager.smoothing);

            if (besoManager.saveConditions) save.WriteBESOModel();
            if (besoManager.saveMdl) save.WriteObj(false);
            if (besoManager.saveElemSen) save.WriteElemSen();
            if (besoManager.saveNdlSen) save.WriteNdlSen();
            if (besoManager.saveIter)
            {
                save.WriteIteration();
                save.WriteVolume();
                save.WriteCompliance();
            }
            // Only solution 0 writes the recorded texture.
            if (besoManager.saveTexture && ID == 0) save.WriteTexture(besoManager.recorded_Texture);

            saved = true;
        }
    }
    void BESOReset()
    {
        // Before StartComputing has run, token is the default one, whose CanBeCanceled is false,
        // so a reset before any run leaves tokenSource untouched.
        if (token.CanBeCanceled) tokenSource.Cancel();
        // The loop does not watch the token; it ends once BESOManager.Reset has cleared
        // gameManager.start, and is waited for here.
        if (task != null) SpinWait.SpinUntil(() => task.IsCompleted);
        // As in Start, the algorithm comes first: InitMesh reads its vf.
        InitAlgorithm();
        InitMesh();
        // Clearing running sends the next Run frame through RunBESO's start branch again.
        running = 0;
        iter_old = 0;
        finishNum = 0;
        finished = false;
        status = BESOStatus.Reset;
        saved = false;
    }

    void RunBESO()
    {
        saved = false;
        running++;
        if (running == 1)
        {
            // A separate solution takes column ID of omega_s directly as its weights.
            if (besoManager.Separate[ID])
            {
                _BESO.scored_w = new double[besoManager.omega_s.GetLength(0)];
                for (int i = 0; i < besoManager.omega_s.GetLength(0); i++)
                {
                    _BESO.scored_w[i] = besoManager.omega_s[i, ID];
                }
            }
            else
            {
                // update the weight vector based on the scores
                _BESO.scored_w = new double[besoManager.omega_s.GetLength(0)];
                _BESO.score = besoManager.Scores[ID];

                double[] Sen_score = new double[besoManager.omega_s.GetLength(0)];
                double max_sen, min_sen;
                for (int i = 0; i < besoManager.omega_s.GetLength(0); i++)
                {
                    double m1 = besoManager.omega_s[i, 0];
                    double m2 = besoManager.omega_s[i, 1];
                    double m3 = besoManager.omega_s[i, 2];
                    double m4 = besoManager.omega_s[i, 3];
                    // Each row's score is the sum of its first four columns, so omega_s needs at
                    // least four.
                    Sen_score[i] = m1 + m2 + m3 + m4;
                }
                max_sen = Sen_score.Max();
                min_sen = Sen_score.Min();

                // With all row sums equal, the scale below would divide by zero, so every weight
                // is set to 1 instead.
                if (max_sen == min_sen)
                {
                    for (int i = 0; i < besoManager.ibeso.N; i++)
                    {
                        _BESO.scored_w[i] = 1;
                    }
                }
                else
                {
                    // Maps the lowest row sum to 1 - ufScore and the highest to 1: scores summing
                    // to 20 give ufScore 1.5, so weights run from -0.5 to 1 with the midpoint at
                    // 0.25. Both loops stop at ibeso.N, which must not exceed the number of rows.
                    double ufScore = 1 + (besoManager.Scores[0] + besoManager.Scores[1] + besoManager.Scores[2] + besoManager.Scores[3]) / 40;
                    for (int i = 0; i < besoManager.ibeso.N; i++)
                    {
                        _BESO.scored_w[i] = 1 - ufScore + (Sen_score[i] - min_sen) * ufScore / (max_sen - min_sen);
                    }
                }
            }
            // An empty brush leaves drawn_w as it was.
            if (brushSystem.elem_weights.Length != 0) _BESO.drawn_w = (double[])brushSystem.elem_weights.Clone();

            StartComputing();
        }

        // Checked on every Run frame, so a faulted task logs its exception on each frame.
        if (task.Status == System.Threading.Tasks.TaskStatus.Faulted)
        {
            Debug.Log(task.Exception);
        }

        if (!finished)
        {
            // At most one iteration is shown per frame; if the task is several ahead, the display
            // catches up over later frames.
            if (_BESO.iter >= iter_old + 1)
            {
                UpdateMesh();
                iter_old++;
            }

            if (!besoManager.smoothing)
            {
                // Convergence counts only once the display has caught up with the last iteration.
                if (_BESO.convergence && _BESO.iter == iter_old)
                {
                    // The mesh shown at the last iteration may predate its design, so it is
                    // refreshed from the final one.
                    UpdateMesh();
                    status = BESOStatus.Stop;
                    finished = true;
                    if (besoManager.DebugMode) Debug.Log(_BESO.optInfo);
                }
            }
            else
            {
                if (_BESO.convergence && _BESO.iter == iter_old)
                {
                    // Until the bisection finishes, the mesh is refreshed every frame with the
                    // latest contour.
                    if (smoothing_convergence)
                    {
                        status = BESOStatus.Stop;
                        finished = true;
                        if (besoManager.DebugMode) Debug.Log(_BESO.optInfo);
                    }
                    UpdateMesh();
                    return;
                }
            }

        }
        else
        {
            // finishNum is 1 on the second finished frame, which refreshes the mesh one last time.
            if (finishNum == 1)
            {
                UpdateMesh();
            }
            finishNum++;

        }
    }

    void StartComputing()
    {
        smoothingUpdate = 0;
        record_smoothingUpdate = 0;

        tokenSource = new CancellationTokenSource();
        token = tokenSource.Token;
        task = new System.Threading.Tasks.Task(() =>
        {
            bdCheck = 0;
            // The loop ends only when gameManager.start is cleared; while status is anything but
            // Run it spins without doing work.
            while (gameManager.start)
            {
                if (status == BESOStatus.Run)
                {
                    if (!_BESO.convergence)
                    {
                        _BESO.Optimize();
                        // dc_nd and isovalue are kept as snapshots for the later bisection, which
                        // varies only the isovalue.
                        dc_nd = (double[])_BESO.dc_nd.Clone();
                        isovalue = _BESO.isovalue;

                        if (besoManager.smoothing)
                        {
                            // Covers the case where InitMesh took its non-smoothing branch and
                            // left smoothing unset.
                            if (smoothing == null)
                            {
                                quads = MeshMethods.GenQuads(nelx, nely);
                                smoothing = new Smoothing(quads, dispMesh.vertices, besoManager.SolidDomain, besoManager.VoidDomain);
                            }
                            smoothing.UpdateValues(dc_nd, _BESO.isovalue);
                            lock (smoothing) smoothing.ComputeMarchingSquares();
                        }
                        else
                        {
                            // Filled in a local and published whole, so the main thread never
                            // reads a half-built design.
                            int[] triangles = new int[sum];
                            for (int i = 0; i < nelx; i++)
                            {
                                for (int j = 0; j < nely; j++)
                                {
                                    // Only elements with Xe == 1 get triangles; the others keep
                                    // six zeros, triangles that all sit on vertex 0 and have no
                                    // area.
                                    if (_BESO.Xe[i * nely + j] == 1)
                                    {
                                        triangles[(i * nely + j) * 6 + 0] = (i + 1) * (nely + 1) + (j + 1);
                                        triangles[(i * nely + j) * 6 + 1] = (i + 1) * (nely + 1) + j;
                                        triangles[(i * nely + j) * 6 + 2] = i * (nely + 1) + j;
                                        triangles[(i * nely + j) * 6 + 3] = i * (nely + 1) + (j + 1);
                                        triangles[(i * nely + j) * 6 + 4] = (i + 1) * (nely + 1) + (j + 1);
                                        triangles[(i * nely + j) * 6 + 5] = i * (nely + 1) + j;
                                    }
                                }
                            }
                            this.triangles = triangles;
                        }
                    }
                    else if (besoManager.smoothing)
                    {
                        // Relative area error; right after a reset currentArea is 0, so a target
                        // of 9 with no solid elements and an initial area of 18 gives 0.5, and the
                        // search starts.
                        double a = Mathf.Abs((float)((currentArea) - targetArea - solidArea)) / initialArea;

                        // lowest starts at 0 from InitMesh, so the first interval runs up to twice
                        // the converged isovalue.
                        highest = isovalue * 2;
                        while (status == BESOStatus.Run && a > tolerance && curIter < maxIter)
                        {
                            temp = (highest + lowest) * 0.5;
                            smoothing.UpdateValues(dc_nd, temp);
                            lock (smoothing) smoothing.ComputeMarchingSquares();
                            currentArea = MeshMethods.GetMeshArea(smoothing.Vertices, smoothing.Faces);

                            check = Mathf.Abs((float)((currentArea - targetArea - solidArea) / initialArea));
                            // This step measures the area at both bounds and pushes the bound
                            // whose area is nearer the target outward by a tenth of highest; equal
                            // distances leave both bounds as they are.
                            if (bdCheck == 3)
                            {
                                smoothing.UpdateValues(dc_nd, highest);
                                lock (smoothing) smoothing.ComputeMarchingSquares();
                                double area_maxvalue = MeshMethods.GetMeshArea(smoothing.Vertices, smoothing.Faces);

                                smoothing.UpdateValues(dc_nd, lowest);
                                lock (smoothing) smoothing.ComputeMarchingSquares();
                                double area_minvalue = MeshMethods.GetMeshArea(smoothing.Vertices, smoothing.Faces);
                                // The smoothing keeps the contour at temp, the one measured.
                                smoothing.UpdateValues(dc_nd, temp);
                                lock (smoothing) smoothing.ComputeMarchingSquares();

                                double targetWithSolid = targetArea + solidArea;

                                float d1 = Mathf.Abs((float)(area_minvalue - targetWithSolid));
                                float d2 = Mathf.Abs((float)(area_maxvalue - targetWithSolid));
                                if (d1 > d2)
                                {
                                    highest = highest + highest * 1e-01f;
                                }
                                if (d1 < d2)
                                {
                                    lowest = lowest - highest * 1e-01f;
                                }
                                bdCheck = 0;
                            }
                            else
                            {
                                // Area above the target moves lowest up to temp, and area below
                                // moves highest down to it, halving the interval.
                                if (currentArea - targetArea - solidArea > 0)
                                {
                                    lowest = temp;
                                }
                                else
                                {
                                    highest = temp;
                                }
                            }
                            bdCheck++;

                            a = check;
                            curIter++;
                            isovalue = temp;
                            smoothingUpdate++;
                        }
                        // Set however the loop ended, including at maxIter or when status left
                        // Run. On later passes this branch runs again with highest reset from the
                        // last isovalue, and the loop resumes only while the error exceeds
                        // tolerance and curIter is under maxIter.
                        smoothing_convergence = true;
                    }
                }
            }
        }, token);
        task.Start();
    }

    void InitAlgorithm()
    {
        // A seed of 0 selects plain BESO; any other seed gives an RP_BESO set up with that seed
        // and the random penalty.
        if (besoManager.seedArray[ID] == 0)
        {
            _BESO = new BESO(besoManager.ibeso);
        }
        else
        {
            _BESO = new RP_BESO(besoManager.ibeso);
            _BESO.SetParameters(besoManager.seedArray[ID], besoManager.randomPenalty);
        }

    }

    void OnApplicationQuit()
    {
        // Clears the flag the task's loop runs on, so the loop ends when the application quits.
        gameManager.start = false;

    }
}

/*
 * Runs a two-dimensional bi-directional evolutionary structural optimisation on a regular nelx by
 * nely grid of four-node elements. Stiffness assembly, the linear solve and filtering are done by
 * native routines from Solver.dll. The expected order is a parameterized or copy constructor, then
 * Initialize (element stiffness, index triplets and filter weights), then repeated Optimize calls
 * that each run one iteration until convergence is set. Each iteration passes the densities Xe
 * through FE for displacements U, GetDc for weighted sensitivities dc, the native filter and a
 * history average, ADD_DEL to rethreshold Xe, and GetNodalSensitivity to average dc onto nodes.
 * RP_BESO changes only the sensitivity step, scaling it by per-element random factors from
 * SetParameters.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using System;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text;
using System.Globalization;


/// <summary>
/// Elements are numbered column by column, so element (row i, column j) is at j * nely + i. Nodes
/// use the same order with nely + 1 per column, and node n owns dofs 2n (x) and 2n + 1 (y).
/// </summary>
public class BESO
{
    /// <summary>
    /// While true, the next DefineSupports call rebuilds free_dofs from the support lists and then
    /// clears this flag; set it again after editing FixedID, RollerXID or RollerYID.
    /// </summary>
    public bool changeSupports = true;
    public int nelx;
    public int nely;
    /// <summary>
    /// Node indices that carry loads; ForceVec holds each node's load vector at the same list
    /// position.
    /// </summary>
    public List<int> ForceID = new List<int>();
    public List<Vector2> ForceVec = new List<Vector2>();
    /// <summary>
    /// FixedID nodes lose both dofs, RollerXID nodes only their x dof and RollerYID nodes only
    /// their y dof.
    /// </summary>
    public List<int> FixedID = new List<int>();
    public List<int> RollerXID = new List<int>();
    public List<int> RollerYID = new List<int>();
    /// <summary>
    /// Element indices that ADD_DEL forces to 1.0 and to Xmin respectively; NonSolidDomain is
    /// applied second, so an element in both lists ends at Xmin.
    /// </summary>
    public List<int> NonVoidDomain = new List<int>();
    public List<int> NonSolidDomain = new List<int>();
    public double E = 1.0;
    public double nu = 0.3;
    /// <summary>
    /// Both have length 2 * (nelx + 1) * (nely + 1) and are recreated as zeros on every FE call.
    /// </summary>
    public double[] U;
    public double[] F;
    public int[] free_dofs;
    /// <summary>
    /// Index arrays of N * 64 entries filled by PreFE, paired with vk, which FE fills with 64
    /// scaled stiffness values per element in element order.
    /// </summary>
    public int[] ik;
    public int[] jk;
    public double[] vk;
    public bool OutputK = false;
    /// <summary>
    /// Set to nelx * nely by Initialize and the copy constructors, and used as the length of the
    /// per-element arrays.
    /// </summary>
    public int N; // number of the nodes
    public double rmin;
    public double vf;
    public double p;
    public double ert;
    public int maxIter;
    /// <summary>
    /// Initialize sets every entry to 1.0 and ADD_DEL only writes 1.0 or Xmin, which is why FE and
    /// GetDc can test Xe[id] == Xmin by exact equality.
    /// </summary>
    public double[] Xe;
    public double[] C;
    public double Compliance;
    public List<double> HistoryC = new List<double>();
    public List<double> HistoryV = new List<double>();
    public double[] dc;
    public double[] dc_old;
    public double[] dc_nd;
    /// <summary>
    /// Number of elements touching each node: 1 at a corner, 2 on an edge and 4 inside; it is the
    /// divisor in GetNodalSensitivity.
    /// </summary>
    public int[] valance;
    public double[] Ke;
    /// <summary>
    /// Target volume fraction of the current iteration; it starts at 1.0 and shrinks by ert on each
    /// Optimize call until it reaches vf.
    /// </summary>
    public double vol = 1.0;
    /// <summary>
    /// Starting at 1.0 keeps the convergence test false until Optimize has more than ten iterations
    /// of compliance history.
    /// </summary>
    public double delta = 1.0;
    public double isovalue = 1.0;
    public double Xmin = 0.001;
    public int iter = 0;
    public bool convergence = false;
    public string info;
    public StringBuilder initInfo;
    public StringBuilder optInfo;
    public StringBuilder outputInfo;
    /// <summary>
    /// Filter weights in coordinate form built by PreFlt; sh receives their row sums from
    /// GetRowSum.
    /// </summary>
    public int[] ih;
    public int[] jh;
    public double[] vh;
    public double[] sh;
    public Stopwatch stopwatch;
    public bool smoothing;
    /// <summary>
    /// In GetDc, drawn_w is added to the normalised sensitivity and scored_w multiplies the sum.
    /// Initialize allocates these arrays as zeros, so scored_w must be filled before GetDc can give
    /// non-zero sensitivities.
    /// </summary>
    public double[] scored_w;
    public double[] drawn_w;
    public double[] drawn_ndl_w;
    public double score = 0.0;
    // lambda for multi objective design
    public double lambda_s = 1.0;
    /// <summary>
    /// lambda_e weighs the normalised sensitivity and lambda_d weighs drawn_w in GetDc.
    /// </summary>
    public double lambda_e = 1.0;
    public double lambda_d = 1.0;

    // random number for better performance
    public int Seed;
    /// <summary>
    /// Seeded by SetParameters; RP_BESO's constructor creates an unseeded one first.
    /// </summary>
    public System.Random random;
    public double[] RandomNumbers;

    // static functions based on strong typed structure, this piece of code aims to increase the performance
    [DllImport("Solver.dll")]
    public static extern void PreFE(int nelx, int nely, int[] ik, int[] jk);

    /// <summary>
    /// num_triplets is passed as ik.Length; U receives values only for the free dofs, in free_dofs
    /// order.
    /// </summary>
    [DllImport("Solver.dll")]
    public static extern void Assembly_Solve(int num_freeDofs, int num_allDofs, int num_triplets, int[] free_dofs, int[] ik, int[] jk, double[] vk,double[] F, double[] U);

    [DllImport("Solver.dll")]
    public static extern double TransposeMultiply(int rows, int cols, double[] A, double[] U);

    /// <summary>
    /// Optimize passes dc with the row sums sh and then reads dc back as the filtered sensitivity.
    /// </summary>
    [DllImport("Solver.dll")]
    public static extern void Flt(int dc_length, double[] dc, double[] sh);

    [DllImport("Solver.dll")]
    public static extern void GetRowSum(int coo_length, int rows, int[] ih, int[] jh, double[] vh, double[] sh);


    /// <summary>
    /// Leaves stopwatch, optInfo and outputInfo null, and Initialize and Optimize both use them.
    /// </summary>
    public BESO() { }

    /// <summary>
    /// Constructor of multi-objective BESO solver
    /// </summary>
    /// <param name="NonVoidDomain">The list including solid elements</param>
    /// <param name="NonSolidDomain">The list including void elements</param>
    /// <param name="rmin">Filter radios</param>
    /// <param name="E">Young's modulus</param>
    /// <param name="nu">Poisson's ratio</param>
    /// <param name="ert">volume removal ratio on each iteration</param>
    /// <param name="p">Penalty</param>
    /// <param name="vf">volume fraction</param>
    /// <param name="maxIter">Maximum number of iterations</param>
    /// <returns></returns>
    public BESO(List<int> NonVoidDomain, List<int> NonSolidDomain, double rmin, double E, double nu, double ert = 0.02, double p = 3, double vf = 0.5, int maxIter = 100, double score = 0.0, double lambda_e = 1.0, double lambda_s = 1.0, double lambda_d = 1.0) 
	{
        // Both checks throw before any field is set; vf must lie strictly between 0 and 1, so 0.5
        // passes and 1.0 fails.
        if (rmin <= 0) { throw new Exception("Rmin must be large than 0."); }
        if (vf <= 0 || vf >= 1) { throw new Exception("Vt must be large than 0 and be less than 1."); }
        this.vf = vf;
        this.p = p;
        this.ert = ert;
        this.maxIter = maxIter;
        this.rmin = rmin;
        this.E = E;
        this.nu = nu;
        this.score=score;
        this.lambda_e = lambda_e;
        this.lambda_s = lambda_s;
        this.lambda_d = lambda_d;
        // The lists are stored by reference, so later edits by the caller show up in ADD_DEL.
        this.NonVoidDomain = NonVoidDomain;
        this.NonSolidDomain = NonSolidDomain;
        stopwatch = new Stopwatch();
        optInfo = new StringBuilder("====================== Optimization ======================\n");
        outputInfo = new StringBuilder();
    }

    /// <summary>
    /// Copy constructor of multi-objective BESO
    /// </summary>
    /// <returns></returns>
    public BESO(BESO ibeso)
	{
        // Requires ibeso to have been initialised, since every array is cloned without null
        // checks. iter, vol, delta, the histories and changeSupports keep their field defaults, so
        // the copy starts a new run from ibeso's current Xe, and its first FE call rebuilds
        // free_dofs, F and U.
        this.vf = ibeso.vf;
        this.p = ibeso.p;
        this.ert = ibeso.ert;
        this.maxIter = ibeso.maxIter;
        this.rmin = ibeso.rmin;
        this.nelx = ibeso.nelx;
        this.nely = ibeso.nely;
        this.E = ibeso.E;
        this.nu = ibeso.nu;
        this.N = nely * nelx;
        ibeso.ForceID.ForEach(i => ForceID.Add(i));
        ibeso.ForceVec.ForEach(i => ForceVec.Add(i));
        ibeso.FixedID.ForEach(i => FixedID.Add(i));
        ibeso.RollerXID.ForEach(i => RollerXID.Add(i));
        ibeso.RollerYID.ForEach(i => RollerYID.Add(i));
        ibeso.NonVoidDomain.ForEach(i => NonVoidDomain.Add(i));
        ibeso.NonSolidDomain.ForEach(i => NonSolidDomain.Add(i));
        this.Xe = (double[])ibeso.Xe.Clone();
        this.dc = (double[])ibeso.dc.Clone();
        this.C = (double[])ibeso.C.Clone();
        this.dc_nd = (double[])ibeso.dc_nd.Clone();
        this.dc_old= (double[])ibeso.dc_old.Clone();
        // Allocated as zeros rather than cloned; GetNodalSensitivity clears it before use anyway.
        this.valance= new int[this.dc_nd.Length];
        this.Ke = (double[])ibeso.Ke.Clone();
        this.smoothing = ibeso.smoothing;
        this.ih = (int[])ibeso.ih.Clone();
        this.jh = (int[])ibeso.jh.Clone();
        this.vh = (double[])ibeso.vh.Clone();
        this.sh = (double[])ibeso.sh.Clone();
        this.ik = (int[])ibeso.ik.Clone();
        this.jk = (int[])ibeso.jk.Clone();
        this.stopwatch = new Stopwatch();
        this.scored_w = (double[])ibeso.scored_w.Clone();
        this.drawn_w = (double[])ibeso.drawn_w.Clone();
        this.drawn_ndl_w = (double[])ibeso.drawn_ndl_w.Clone();
        this.score = ibeso.score;
        this.lambda_e = ibeso.lambda_e;
        this.lambda_s = ibeso.lambda_s;
        this.lambda_d = ibeso.lambda_d;
        optInfo = new StringBuilder("====================== Optimization ======================\n");
        outputInfo = new StringBuilder();
    }

    /// <summary>
    /// Create random seed
    /// </summary>
    /// <param name="Seed">Random number</param>
    /// <param name="penalty"> The max and min number of the element penalty</param>
    public void SetParameters(int Seed, int penalty=15)
	{
        this.Seed = Seed;
        random = new System.Random(Seed);
        // N must already be set by Initialize or a copy constructor, otherwise the array is empty.
        RandomNumbers = new double[N];
        for (int i = 0; i < N; i++) {
            // random.Next excludes its upper bound, so with penalty 15 each factor is an integer
            // from 85 to 114 times 0.01, that is 0.85 to 1.14; the same Seed always gives the same
            // factors.
            RandomNumbers[i] = (random.Next(100-penalty, 100+penalty))*0.01;
        }
    }


    /// <summary>
    /// Set parameters
    /// </summary>
    /// <param name="nelx">Element number of x side</param>
    /// <param name="nely">Element number of y side</param>
    /// <param name="smoothing">Filter</param>
    public void Initialize(int nelx, int nely, bool smoothing=false)
	{
        // stopwatch must already exist, which only the parameterized and copy constructors ensure;
        // N must be set before the per-element arrays are sized.
        initInfo = new StringBuilder("====================== Launch BESO ======================\n");
        // add parameters
        this.nelx = nelx;
        this.nely = nely;
        this.smoothing = smoothing;
        this.drawn_w = new double [nelx*nely];
        this.scored_w = new double[nelx * nely];
        this.drawn_ndl_w = new double[(nelx+1) * (nely+1)];
        N = nely * nelx;
        dc = new double[N];
        C = new double[N];
        dc_old = new double[N];
        dc_nd = new double[(nelx + 1) * (nely + 1)];
        valance = new int[dc_nd.Length];
        Xe = new double[N];
        // Starts fully solid, matching the initial vol of 1.0.
        Xe = Xe.Select(p => 1.0).ToArray();
        stopwatch.Start();
        GetKe();
        // 64 entries per element, one for each pair of its 8 dofs.
        ik = new int[N * 64];
        jk = new int[N * 64];
        PreFE(nelx, nely, ik, jk);
        stopwatch.Stop();
        // The timing reported as PreFE also includes GetKe.
        initInfo.Append("PreFE: " + stopwatch.Elapsed.TotalMilliseconds.ToString() + "\n");
        stopwatch.Restart();
        PreFlt();
        stopwatch.Stop();
        initInfo.Append("PreFlt: " + stopwatch.Elapsed.TotalMilliseconds.ToString() + "\n");
    }


    /// <summary>
    /// Main optimizer of BESO
    /// </summary>
    public virtual void Optimize()
	{
        // Stop the loop if the iteration reaches the maximum iteration number
        if (iter < maxIter) {
            // Checked at the start of the following call, so convergence is reported one call
            // after the iteration that reached it. It needs a compliance change below 0.001 and a
            // volume within 0.01 of vf.
            if (delta < 0.001 && Math.Abs(vol - vf)<0.01) { convergence = true; return; }
            optInfo.Append("====================== Iter: " + iter.ToString() + " ======================\n");
            iter += 1;
            // get Volume fraction for current iteration
            vol = Math.Max(vf, vol * (1.0 - ert));
            HistoryV.Add(vol);
            stopwatch.Restart();
            FE();
            stopwatch.Stop();
            optInfo.Append("FEA:" + stopwatch.Elapsed.TotalMilliseconds.ToString() + "\n");
            stopwatch.Restart();
            // Reads the U that FE has just solved, so these two calls cannot be swapped.
            GetDc();
            HistoryC.Add(Compliance);
            stopwatch.Stop();
            optInfo.Append("Getting Sensitivity:" + stopwatch.Elapsed.TotalMilliseconds.ToString() + "\n");
            stopwatch.Restart();
            Flt(dc.Length, dc, sh);
            // From the second iteration on, each filtered sensitivity is averaged with the
            // previous one; on the first, dc_old is still all zeros and would halve every value.
            if (iter > 1) {
                for (int i = 0; i < nely; i++) {
                    for (int j = 0; j < nelx; j++) {
                        dc[j * nely + i] = (dc[j * nely + i] + dc_old[j * nely + i]) * 0.5;
                    }
                }
            }
            // Stores the filtered and averaged values, before ADD_DEL and before the next GetDc
            // overwrites dc.
            dc_old = (double[])dc.Clone();
            stopwatch.Stop();
            optInfo.Append("Flt:" + stopwatch.Elapsed.TotalMilliseconds.ToString() + "\n");
            stopwatch.Restart();
            ADD_DEL(vol);
            stopwatch.Stop();
            optInfo.Append("ADD & DEL:" + stopwatch.Elapsed.TotalMilliseconds.ToString() + "\n");
            stopwatch.Restart();
            GetNodalSensitivity();
            stopwatch.Stop();
            optInfo.Append("Cal dc_node:" + stopwatch.Elapsed.TotalMilliseconds.ToString() + "\n");
            stopwatch.Restart();
            // HistoryC holds iter entries here, so from iteration 11 the sum of the last five
            // compliances is compared with the sum of the five before. For example, sums of 10.0
            // and 10.05 give delta ≈ 0.005.
            if (iter > 10) {
                double sum1 = 0;
                double sum2 = 0;

                for (int i = 1; i < 6; i++) {
                    sum1 += HistoryC[HistoryC.Count - i];
                    sum2 += HistoryC[HistoryC.Count - 5 - i];
                }

                delta = Math.Abs((sum1 - sum2) / sum2);
            }
            optInfo.Append("Checking Convergence:" + stopwatch.Elapsed.TotalMilliseconds.ToString() + "\n");
            optInfo.Append("============ Performance ============\n");
            optInfo.Append("Volume: " + vol.ToString() + "\n");
            optInfo.Append("Compliance: " + Compliance.ToString() + "\n");
            optInfo.Append("Change: " + delta.ToString() + "\n\n");
            // outputInfo writes name,value lines with the invariant culture so the decimal point
            // is fixed, while optInfo and info use the current culture.
            outputInfo.Append("Iteration," + iter.ToString() + "\n");
            outputInfo.Append("Volume," + vol.ToString(CultureInfo.InvariantCulture) + "\n");
            outputInfo.Append("Compliance," + Compliance.ToString(CultureInfo.InvariantCulture) + "\n");
            outputInfo.Append("Change," + delta.ToString(CultureInfo.InvariantCulture) + "\n");
            info= "Iter: " + iter.ToString() + ", Volume: " + vol.ToString() + ", Compliance: " + Compliance.ToString() + ", Change: " + delta.ToString();
        }
        else
		{
            // Reached once iter equals maxIter, whatever delta is.
            convergence = true;

        }
    }


    /// <summary>
    /// Math for the sensitivity of each nodal value
    /// </summary>
    public void GetNodalSensitivity()
	{
        // Each element adds its sensitivity to its four corner nodes; nodes are column-major with
        // nely + 1 per column. Both sums start from zero on every iteration.
        Array.Clear(dc_nd);
        Array.Clear(valance);
        for (int i = 0; i < nelx; i++) {
            for (int j = 0; j < nely; j++) {
                dc_nd[i * (nely + 1) + j] += dc[i * nely + j];
                dc_nd[(i + 1) * (nely + 1) + j] += dc[i * nely + j];
                dc_nd[(i + 1) * (nely + 1) + j + 1] += dc[i * nely + j];
                dc_nd[i * (nely + 1) + j + 1] += dc[i * nely + j];
                valance[i * (nely + 1) + j] += 1;
                valance[(i + 1) * (nely + 1) + j] += 1;
                valance[(i + 1) * (nely + 1) + j + 1] += 1;
                valance[i * (nely + 1) + j + 1] += 1;
            }
        }
        // Every node touches at least one element when nelx and nely are positive, so no divisor
        // here is zero.
        for (int i = 0; i < dc_nd.Length; i++) {
            dc_nd[i] /= valance[i];
        }
    }

    public void PreFlt()
	{
        // R is the floored radius, which bounds the window, and weights are rmin minus the centre
        // distance; with rmin = 1.5, R = 1, so direct neighbours at distance 1 get weight 0.5.
        int R = (int)Math.Floor(rmin);
        // Sized for the full (2R + 1)² window of every element, 9N for R = 1; windows clipped at
        // the grid edge fill fewer slots, and cc counts the slots actually written.
        ih = new int[(int)(N * Math.Pow(2 * R + 1, 2))];
        jh = new int[ih.Length];
        vh = new double[ih.Length];
        sh = new double[N];
        int cc = 0;
        for (int i = 0; i < nelx; i++) {
            for (int j = 0; j < nely; j++) {
                // row and col are built one-based and stored minus one, so ih and jh hold
                // zero-based element indices.
                int row = i * nely + j + 1;
                int kk1 = Math.Max(i - R, 0);
                int kk2 = Math.Min(i + R + 1, nelx);
                int ll1 = Math.Max(j - R, 0);
                int ll2 = Math.Min(j + R + 1, nely);
                for (int k = kk1; k < kk2; k++) {
                    for (int l = ll1; l < ll2; l++) {
                        int col = k * nely + l + 1;
                        // Neighbours at distance rmin or more get weight zero but are still
                        // stored; with rmin = 1.5 a diagonal neighbour at √2 gets about 0.086.
                        double fac = Math.Max(0.0, rmin - Math.Sqrt(((i - k) * (i - k) + (j - l) * (j - l))));
                        ih[cc] = row - 1;
                        jh[cc] = col - 1;
                        vh[cc] = fac;
                        cc++;
                    }
                }
            }
        }
        // Only the first cc entries are given as the triplet count.
        GetRowSum(cc, N, ih, jh, vh, sh);
    }


    /// <summary>
    /// Bi-directional add/del material algorithm
    /// </summary>
    /// <param name="volfra">cuurent volume fraction</param>
    public void ADD_DEL(double volfra)
	{
        // two-side bisection
        double l1 = dc.Min();
        double l2 = dc.Max();
        double lmid = 0;
        double vv = volfra * nely * nelx;
        while ((l2 - l1) / l2 > 1.0e-5) {
            lmid = 0.5 * (l1 + l2);
            // add/del material
            double sumx = 0;
            for (int i = 0; i < nely; i++) {
                for (int j = 0; j < nelx; j++) {
                    int k = j * nely + i;
                    // Xe is fully rewritten on each pass, so only the last pass's layout remains.
                    Xe[k] = dc[k] > lmid ? 1.0 : Xmin;
                    sumx += Xe[k];
                }
            }

            // forced material distribution
            for (int i = 0; i < NonVoidDomain.Count; i++) {
                // sumx is corrected by the difference between 1.0 and Xmin rather than recounted.
                if (Xe[NonVoidDomain[i]] != 1.0) {
                    Xe[NonVoidDomain[i]] = 1.0;
                    sumx += 1.0-Xmin;
                }
			}

            // forced material empty
            for (int i = 0; i < NonSolidDomain.Count; i++) {
                if (Xe[NonSolidDomain[i]] != Xmin) {
                    Xe[NonSolidDomain[i]] = Xmin;
                    sumx -= 1.0-Xmin;
                }
            }
            // new dc_avg
            if (sumx - vv > 0) {
                l1 = lmid;
            } else {
                l2 = lmid;
            }
        } // end bisection loop
        // Keeps the final threshold of the bisection.
        isovalue = lmid;
    }


    /// <summary>
    /// Get element sensitivities
    /// </summary>
    public virtual void GetDc()
	{
        Compliance = 0.0;
        double exp1 = Math.Pow(Xmin, p);
        double exp2 = Math.Pow(Xmin, p - 1.0);
        for (int i = 0; i < nely; i++) {
            for (int j = 0; j < nelx; j++) {
                // n1 and n2 are one-based node numbers in columns j and j + 1 at row i. The dofs
                // are gathered as n1, n2, n2 + 1, n1 + 1, each x then y. With nely = 2, the
                // element at i = 0, j = 0 has n1 = 1 and n2 = 4 and reads U[0], U[1], U[6], U[7],
                // U[8], U[9], U[2], U[3].
                int n1 = (nely + 1) * j + i + 1;
                int n2 = (nely + 1) * (j + 1) + i + 1;
                double[] udofs = {
                    U[2 * n1 - 2], U[2 * n1 - 1],
                    U[2 * n2 - 2], U[2 * n2 - 1],
                    U[2 * n2], U[2 * n2 + 1],
                    U[2 * n1], U[2 * n1 + 1]
                };
                // The one scalar returned for this element's udofs and Ke gives both its
                // compliance share (half of it) and its raw sensitivity (a quarter of it).
                double temp = TransposeMultiply(8, 8, Ke, udofs);
                int id = j * nely + i;
                C[id] = 0.5 * temp;
                dc[id] = 0.25 * temp;
                // Elements at Xmin are scaled by Xmin^p for compliance and by Xmin^(p-1) for
                // sensitivity; with Xmin = 0.001 and p = 3 these are 1e-9 and 1e-6, while solid
                // elements keep factor 1.
                C[id] *= Xe[id] == Xmin ? exp1 : 1.0;
                dc[id] *= Xe[id] == Xmin ? exp2 : 1.0;
            }
        }
        double min_dc = dc.Min();
        double max_dc = dc.Max();
        for (int i = 0; i < dc.Length; i++) {
            // Maps the raw sensitivities onto 0..1, with the smallest at 0 and the largest at 1,
            // before the weights are applied.
            double e_score = (dc[i]-min_dc) / (max_dc-min_dc);

            dc[i] = scored_w[i] * (lambda_e * e_score + lambda_d * drawn_w[i]);
        }
        // C keeps the unweighted values, so the weighting of dc does not change Compliance.
        Compliance = C.Sum();
    }


    /// <summary>
    /// Set loads
    /// </summary>
    public void DefineLoads()
	{
        // Writes into the F that FE has just zeroed; a node repeated in ForceID keeps its last
        // vector rather than a sum.
        for (int i = 0; i < ForceID.Count; i++) {
            F[ForceID[i] * 2] = ForceVec[i].x;
            F[ForceID[i] * 2 + 1] = ForceVec[i].y;
        }
    }

    /// <summary>
    /// Set boundary conditions
    /// </summary>
    /// <param name="num_allDofs">Number of all dofs</param>
    /// <returns>Number of the fixed dofs</returns>
    public int DefineSupports(int num_allDofs)
	{
        // The count is recomputed on every call, but free_dofs only when changeSupports is true.
        // Distinct counts a dof shared by several lists once, matching what Except removes, so for
        // valid node ids num_allDofs minus this count equals free_dofs.Length.
        List<int> fixdofs = new List<int>();
        for (int j = 0; j < FixedID.Count; j++) {
            fixdofs.Add(FixedID[j] * 2);
            fixdofs.Add(FixedID[j] * 2 + 1);
        }
        for (int j = 0; j < RollerXID.Count; j++) {
            fixdofs.Add(RollerXID[j] * 2);
        }
        for (int j = 0; j < RollerYID.Count; j++) {
            fixdofs.Add(RollerYID[j] * 2 + 1);
        }
        int num_fixedDofs = fixdofs.Distinct().Count();
        if (changeSupports) {
            int[] alldofs = new int[num_allDofs];
            for (int i = 0; i < num_allDofs; i++) { alldofs[i] = i; }
            free_dofs = alldofs.Except(fixdofs).ToArray();
            changeSupports = false;
        }
        return num_fixedDofs;

    }

    /// <summary>
    /// Finite element analysis
    /// </summary>
    public void FE()
	{
        // Two dofs per node: a 2 by 1 element grid has 6 nodes and 12 dofs.
        int num_allDofs = 2 * (nelx + 1) * (nely + 1);
        F = new double[num_allDofs];
        U = new double[num_allDofs];
        DefineLoads();
        int num_fixedDofs = DefineSupports(num_allDofs);
        int num_freeDofs = num_allDofs - num_fixedDofs;
        // Element (column i, row j) fills the 64-entry block at (i * nely + j) * 64 in row-major
        // order, so the parallel columns write disjoint slots.
        vk = new double[64 * N];
        double exp=Math.Pow(Xmin,p);
        Parallel.For(0, nelx, i =>
        {
            for (int j = 0; j < nely; j++)
            {
                // Elements at Xmin get stiffness scaled by Xmin^p, solid elements by 1.
                double cur = Xe[i * nely + j] == Xmin ? exp : 1.0;
                for (int k = 0; k < 8; k++)
                {
                    for (int l = 0; l < 8; l++)
                    {
                        vk[i * nely * 64 + j * 64 + k * 8 + l] = cur * Ke[k * 8 + l];
                    }
                }
            }
        });
        double[] U_freedof = new double[num_freeDofs];
        // The solved values come back in free_dofs order and are scattered into U, so the entries
        // of fixed dofs stay zero.
        Assembly_Solve(num_freeDofs, num_allDofs, ik.Length, free_dofs, ik, jk, vk, F, U_freedof);
        Parallel.For(0, num_freeDofs, i => { U[free_dofs[i]] = U_freedof[i]; });
    }


    /// <summary>
    /// Get stiffness matrix of one element
    /// </summary>
    public void GetKe()
	{
        // Builds the 8×8 element stiffness in row-major order from eight values scaled by c = E /
        // (1 - nu²); with E = 1 and nu = 0.3, c ≈ 1.0989. Every diagonal entry is k[0], and entry
        // (r, s) equals entry (s, r), so Ke is symmetric.
        double c = E / (1 - nu * nu);
        double[] k = { c * (0.5 - nu / 6.0), c * (0.125 + nu / 8.0),
                        c * (-0.25 - nu / 12.0), c * (-0.125 + 0.375 * nu), c * (-0.25 + nu / 12.0),
                        c * (-0.125 - nu / 8.0), c * (nu / 6.0), c * (0.125 - 0.375 * nu) };
        Ke = new double[] {
            k[0],  k[1],   k[2],   k[3],   k[4],  k[5],  k[6],  k[7],
            k[1],  k[0],   k[7],   k[6],   k[5],  k[4],  k[3],  k[2],
            k[2],  k[7],   k[0],   k[5],   k[6],  k[3],  k[4],  k[1],
            k[3],  k[6],   k[5],   k[0],   k[7],  k[2],  k[1],  k[4],
            k[4],  k[5],   k[6],   k[7],   k[0],  k[1],  k[2],  k[3],
            k[5],  k[4],   k[3],   k[2],   k[1],  k[0],  k[7],  k[6],
            k[6],  k[3],   k[4],   k[1],   k[2],  k[7],  k[0],  k[5],
            k[7],  k[2],   k[1],   k[4],   k[3],  k[6],  k[5],  k[0] };
    }

    /// <summary>
    /// Important model information, check it before optimization
    /// </summary>
    /// <returns>model info</returns>
    public StringBuilder ModelInfo()
	{
        // Both node counts are (nelx + 1) * (nely + 1) and both element counts are N, since
        // display and optimisation use the same grid.
        StringBuilder sb = new StringBuilder("=================== Model Info ===================\n");
        sb.Append("Disp Nodes: " + ((nelx + 1) * (nely + 1)).ToString() + "\n");
        sb.Append("Disp Elements: " + N.ToString() + "\n");
        sb.Append("\n");
        sb.Append("Opt Nodes: " + ((nelx + 1) * (nely + 1)).ToString() + "\n");
        sb.Append("Opt Elements: " + N.ToString() + "\n");
        sb.Append("\n");
        sb.Append("=================== Parameters Info ===================\n");
        sb.Append("xCount: " + nelx.ToString() + "\n");
        sb.Append("yCount: " + nely.ToString() + "\n");
        return sb;
    }

    /// <summary>
    /// Write the node based sensitivity into a file for designing post processor
    /// </summary>
    /// <param name="path">Path of the file</param>
    public void WriteDc_nd(string path) {
        // Overwrites the file with one nodal value per line in node order, formatted with the
        // current culture, so the decimal separator follows the machine's locale.
        StreamWriter sw = new StreamWriter(path);
        for (int i = 0; i < dc_nd.Length; i++)
		{
            sw.WriteLine(dc_nd[i].ToString());
        }
        sw.Flush();
        sw.Close();
        sw.Dispose();
    }

}


/// <summary>
/// SetParameters must run after Initialize and before the first Optimize, or RandomNumbers is still
/// null when GetDc reads it.
/// </summary>
public class RP_BESO : BESO
{
    public RP_BESO() { }
    public RP_BESO(List<int> NonVoidDomain, List<int> NonSolidDomain, double rmin, double E, double nu, double ert = 0.02, double p = 3, double vf = 0.5, int maxIter = 100, double score = 0.0, double lambda_e = 1.0, double lambda_s = 1.0, double lambda_d = 1.0)
    {
        // This unseeded generator is replaced by a seeded one when SetParameters runs; the rest
        // matches BESO's parameterized constructor.
        random = new System.Random();
        if (rmin <= 0) { throw new Exception("Rmin must be large than 0."); }
        if (vf <= 0 || vf >= 1) { throw new Exception("Vt must be large than 0 and be less than 1."); }
        this.vf = vf;
        this.p = p;
        this.ert = ert;
        this.maxIter = maxIter;
        this.rmin = rmin;
        this.E = E;
        this.nu = nu;
        this.score = score;
        this.lambda_e = lambda_e;
        this.lambda_s = lambda_s;
        this.lambda_d = lambda_d;
        this.NonVoidDomain = NonVoidDomain;
        this.NonSolidDomain = NonSolidDomain;
        stopwatch = new Stopwatch();
        optInfo = new StringBuilder("====================== Optimization ======================\n");
        outputInfo = new StringBuilder();
    }

    /// <summary>
    /// Copies the same state as BESO's copy constructor, so a base run's layout can continue under
    /// randomised sensitivities; RandomNumbers is not copied, so SetParameters is needed here too.
    /// </summary>
    public RP_BESO(BESO ibeso)
    {
        this.vf = ibeso.vf;
        this.p = ibeso.p;
        this.ert = ibeso.ert;
        this.maxIter = ibeso.maxIter;
        this.rmin = ibeso.rmin;
        this.nelx = ibeso.nelx;
        this.nely = ibeso.nely;
        this.E = ibeso.E;
        this.nu = ibeso.nu;
        this.N = nely * nelx;
        ibeso.ForceID.ForEach(i => ForceID.Add(i));
        ibeso.ForceVec.ForEach(i => ForceVec.Add(i));
        ibeso.FixedID.ForEach(i => FixedID.Add(i));
        ibeso.RollerXID.ForEach(i => RollerXID.Add(i));
        ibeso.RollerYID.ForEach(i => RollerYID.Add(i));
        ibeso.NonVoidDomain.ForEach(i => NonVoidDomain.Add(i));
        ibeso.NonSolidDomain.ForEach(i => NonSolidDomain.Add(i));
        this.Xe = (double[])ibeso.Xe.Clone();
        this.dc = (double[])ibeso.dc.Clone();
        this.C = (double[])ibeso.C.Clone();
        this.dc_nd = (double[])ibeso.dc_nd.Clone();
        this.dc_old = (double[])ibeso.dc_old.Clone();
        this.valance = new int[this.dc_nd.Length];
        this.Ke = (double[])ibeso.Ke.Clone();
        this.smoothing = ibeso.smoothing;
        this.ih = (int[])ibeso.ih.Clone();
        this.jh = (int[])ibeso.jh.Clone();
        this.vh = (double[])ibeso.vh.Clone();
        this.sh = (double[])ibeso.sh.Clone();
        this.ik = (int[])ibeso.ik.Clone();
        this.jk = (int[])ibeso.jk.Clone();
        this.lambda_e = ibeso.lambda_e;
        this.lambda_s = ibeso.lambda_s;
        this.lambda_d = ibeso.lambda_d;
        this.score = ibeso.score;
        this.stopwatch = new Stopwatch();
        this.scored_w = (double[])ibeso.scored_w.Clone();
        this.drawn_w = (double[])ibeso.drawn_w.Clone();
        this.drawn_ndl_w = (double[])ibeso.drawn_ndl_w.Clone();
        optInfo = new StringBuilder("====================== Optimization ======================\n");
        outputInfo = new StringBuilder();
    }

    /// <summary>
    /// Rewrite the function of GetDc, add the random number into the sensitivity calculation
    /// </summary>
    public override void GetDc()
    {
        Compliance = 0.0;
        double exp1 = Math.Pow(Xmin, p);
        double exp2 = Math.Pow(Xmin, p - 1.0);
        for (int i = 0; i < nely; i++) {
            for (int j = 0; j < nelx; j++) {
                int n1 = (nely + 1) * j + i + 1;
                int n2 = (nely + 1) * (j + 1) + i + 1;
                double[] udofs = {
                    U[2 * n1 - 2], U[2 * n1 - 1],
                    U[2 * n2 - 2], U[2 * n2 - 1],
                    U[2 * n2], U[2 * n2 + 1],
                    U[2 * n1], U[2 * n1 + 1]
                };
                double temp = BESO.TransposeMultiply(8, 8, Ke, udofs);
                int id = j * nely + i;
                C[id] = 0.5 * temp;
                dc[id] = 0.25 * temp;
                C[id] *= Xe[id] == Xmin ? exp1 : 1.0;
                dc[id] *= Xe[id] == Xmin ? exp2 : 1.0;
            }
        }
        double min_dc = dc.Min();
        double max_dc = dc.Max();
        for (int i = 0; i < dc.Length; i++)
        {
            double e_score = (dc[i] - min_dc) / (max_dc - min_dc);
            dc[i] = scored_w[i] * (lambda_e * e_score + lambda_d * drawn_w[i]);
            // Applied after the weighting, with a factor fixed for the whole run; for example, a
            // weighted 0.6 with factor 1.07 becomes 0.642.
            dc[i] *= RandomNumbers[i];

        }
        Compliance = C.Sum();
    }
}

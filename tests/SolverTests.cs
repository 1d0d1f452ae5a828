using System;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The native solver (native/Solver.cpp) through BESO.cs, on the cantilever that BESOManager
/// builds: the solve and compliance, a full optimization, and the sensitivity filter.
/// </summary>
public class SolverTests
{
    // The manager's BESO set up as BESOManager.Awake does (without the panels Awake also
    // touches), and the copy a Solution runs (Solution.InitAlgorithm, seed 0).
    static BESO Cantilever()
    {
        Engine.Clear();
        GameObject go = new GameObject("BESOManager");
        // Inactive, so the engine does not send Awake on AddComponent.
        go.SetActive(false);
        BESOManager m = go.AddComponent<BESOManager>();
        m.ibeso = new BESO(m.SolidDomain, m.VoidDomain, m.rmin, m.E, m.nu, m.ert, m.p, m.vf, m.iter_max, 0, m.lambda_e, m.lambda_s, m.lambda_d);
        m.StartBCs();
        m.ibeso.Initialize(m.nelx, m.nely, false);
        BESO beso = new BESO(m.ibeso);
        // Solution gives the solver its omega_s column, all 1 after ResetScoreWeights.
        beso.scored_w = Enumerable.Repeat(1.0, beso.N).ToArray();
        return beso;
    }

    [Fact]
    public void ComplianceIsHalfTheWorkOfTheLoad()
    {
        BESO beso = Cantilever();
        beso.Optimize();
        double work = beso.F.Zip(beso.U, (f, u) => f * u).Sum();
        Assert.True(work > 0);
        Assert.Equal(0.5 * work, beso.Compliance, 1e-9 * work);
        // The support holds: the left edge does not move.
        for (int d = 0; d < 2 * (beso.nely + 1); d++)
        {
            Assert.Equal(0.0, beso.U[d]);
        }
    }

    [Fact]
    public void OptimizationReachesTheVolumeAndKeepsTheDomains()
    {
        BESO beso = Cantilever();
        // A small void block near the middle of the beam, away from the load.
        for (int i = 14; i < 17; i++)
        {
            for (int j = 8; j < 11; j++)
            {
                beso.NonSolidDomain.Add(i * beso.nely + j);
            }
        }
        while (!beso.convergence)
        {
            beso.Optimize();
        }
        int solid = beso.Xe.Count(x => x == 1.0);
        Assert.InRange(solid, beso.vf * beso.N - 2, beso.vf * beso.N + 2);
        Assert.NotEmpty(beso.NonVoidDomain);
        Assert.All(beso.NonVoidDomain, e => Assert.Equal(1.0, beso.Xe[e]));
        Assert.All(beso.NonSolidDomain, e => Assert.Equal(beso.Xmin, beso.Xe[e]));
        Assert.True(beso.HistoryC.Last() > beso.HistoryC.First());

        // Each node holds the mean of the last iteration's sensitivities of the elements it touches.
        for (int i = 0; i <= beso.nelx; i++)
        {
            for (int j = 0; j <= beso.nely; j++)
            {
                double sum = 0;
                int count = 0;
                for (int e = 0; e < 4; e++)
                {
                    int ei = i - e / 2;
                    int ej = j - e % 2;
                    if (ei >= 0 && ei < beso.nelx && ej >= 0 && ej < beso.nely)
                    {
                        sum += beso.dc[ei * beso.nely + ej];
                        count++;
                    }
                }
                Assert.Equal(sum / count, beso.dc_nd[i * (beso.nely + 1) + j], 1e-9 * Math.Abs(sum / count));
            }
        }
    }

    [Fact]
    public void FilterKeepsConstantsAndSpreadsASpike()
    {
        BESO beso = Cantilever();
        // A radius between whole cells still reaches the direct neighbours.
        beso.rmin = 1.5;
        beso.PreFlt();
        double[] dc = Enumerable.Repeat(0.75, beso.N).ToArray();
        BESO.Flt(dc.Length, dc, beso.sh);
        Assert.All(dc, v => Assert.Equal(0.75, v, 1e-12));

        int ci = 10, cj = 8;
        dc = new double[beso.N];
        dc[ci * beso.nely + cj] = 1.0;
        BESO.Flt(dc.Length, dc, beso.sh);
        for (int i = 0; i < beso.nelx; i++)
        {
            for (int j = 0; j < beso.nely; j++)
            {
                double d = Math.Sqrt((i - ci) * (i - ci) + (j - cj) * (j - cj));
                double v = dc[i * beso.nely + j];
                if (d == 0)
                {
                    Assert.InRange(v, 1e-6, 0.5);
                }
                else if (d < beso.rmin)
                {
                    Assert.True(v > 0, $"element ({i}, {j}) at {d} got nothing");
                }
                else
                {
                    Assert.Equal(0.0, v);
                }
            }
        }
    }
}

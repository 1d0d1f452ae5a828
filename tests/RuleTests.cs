using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Rules of the solver, marching squares, mesh fitting and the brush, one test each.
/// </summary>
public class RuleTests
{
    // A small cantilever as BESOManager sets it up; callers run copies, as Solution does.
    static BESO Beam(int nelx, int nely, double ert)
    {
        BESO ibeso = new BESO(new List<int>(), new List<int>(), 1.5, 1.0, 0.3, ert, 3, 0.5, 100);
        ibeso.Initialize(nelx, nely);
        for (int i = 0; i <= nely; i++)
        {
            ibeso.FixedID.Add(i);
        }
        ibeso.ForceID.Add((nelx + 1) * (nely + 1) - 1 - nely / 2);
        ibeso.ForceVec.Add(new Vector2(0, -1));
        ibeso.scored_w = Enumerable.Repeat(1.0, ibeso.N).ToArray();
        return ibeso;
    }

    // Reports a scripted compliance for each iteration (the last entry repeats).
    class Scripted : BESO
    {
        public double[] Script;

        public Scripted(BESO ibeso) : base(ibeso)
        {
        }

        public override void GetDc()
        {
            base.GetDc();
            Compliance = Script[Math.Min(iter, Script.Length) - 1];
        }
    }

    [Fact]
    public void BisectionHitsTheVolumeAgainstBothDomains()
    {
        BESO beso = new BESO(Beam(6, 4, 0.02));
        for (int k = 0; k < beso.N; k++)
        {
            beso.dc[k] = k + 1;
        }
        // The six weakest elements must stay solid and the two strongest void, so the threshold
        // alone would miss the target by four elements.
        for (int k = 0; k < 6; k++)
        {
            beso.NonVoidDomain.Add(k);
        }
        beso.NonSolidDomain.Add(22);
        beso.NonSolidDomain.Add(23);
        beso.ADD_DEL(0.5);

        Assert.InRange(beso.Xe.Count(x => x == 1.0), 11, 12);
        for (int k = 0; k < beso.N; k++)
        {
            bool free = k >= 6 && k < 22;
            double expected = k < 6 || (free && beso.dc[k] > beso.isovalue) ? 1.0 : beso.Xmin;
            Assert.Equal(expected, beso.Xe[k]);
        }
    }

    [Fact]
    public void ConvergenceWaitsTenIterationsComparesTwoWindowsAndNeedsTheVolume()
    {
        // ert 0 keeps the volume where it is put.
        Scripted beso = new Scripted(Beam(6, 3, 0.0));
        // Iterations 1-5 and 6-10 both sum to 50, so a check at iteration 10 would pass; the
        // windows at 11 are 2-6 (60) and 7-11 (60.02).
        beso.Script = new[] { 10, 10, 10, 10, 10, 20, 12, 8, 5, 5, 30.02 };
        beso.vol = beso.vf;
        for (int n = 1; n <= 11; n++)
        {
            beso.Optimize();
            Assert.False(beso.convergence, "converged after iteration " + n);
        }
        Assert.Equal(0.02 / 60, beso.delta, 1e-12);
        beso.Optimize();
        Assert.True(beso.convergence);
        Assert.Equal(11, beso.iter);

        Scripted off = new Scripted(Beam(6, 3, 0.0));
        off.Script = new[] { 10.0 };
        off.vol = off.vf + 0.012;
        for (int n = 0; n < 15; n++)
        {
            off.Optimize();
        }
        Assert.Equal(0.0, off.delta);
        Assert.False(off.convergence);
        off.vol = off.vf + 0.008;
        off.Optimize();
        Assert.True(off.convergence);
    }

    [Fact]
    public void ASolverRunsWithoutACopy()
    {
        // Built with the parameters and initialized, as BESOManager builds ibeso.
        BESO beso = Beam(6, 4, 0.02);
        beso.Optimize();
        Assert.Equal(1, beso.iter);
        Assert.All(beso.dc_nd, v => Assert.True(v > 0));
    }

    [Fact]
    public void SupportsFixTheirDofsAndLeaveTheRestFreeOnce()
    {
        // A 2 x 1 grid: six nodes, twelve dofs. Node 1 is fixed and also a roller in x, which
        // the support panel allows; FE takes the free count as twelve minus the returned number.
        BESO beso = new BESO();
        beso.FixedID.Add(1);
        beso.RollerXID.Add(3);
        beso.RollerXID.Add(1);
        beso.RollerYID.Add(4);
        int fixedDofs = beso.DefineSupports(12);
        Assert.Equal(new[] { 0, 1, 4, 5, 7, 8, 10, 11 }, beso.free_dofs);
        Assert.Equal(4, fixedDofs);
    }

    [Fact]
    public void RandomFactorsFollowTheSeedAndThePenalty()
    {
        BESO ibeso = Beam(12, 6, 0.02);
        int[] seeds = { 14, 14, 32 };
        RP_BESO[] runs = new RP_BESO[3];
        for (int r = 0; r < 3; r++)
        {
            runs[r] = new RP_BESO(ibeso);
            runs[r].SetParameters(seeds[r], 75);
            for (int n = 0; n < 5; n++)
            {
                runs[r].Optimize();
            }
        }
        Assert.Equal(runs[0].RandomNumbers, runs[1].RandomNumbers);
        Assert.Equal(runs[0].Xe, runs[1].Xe);
        Assert.Equal(runs[0].HistoryC, runs[1].HistoryC);
        Assert.NotEqual(runs[0].RandomNumbers, runs[2].RandomNumbers);
        Assert.NotEqual(runs[0].Xe, runs[2].Xe);
        // Penalty 75: factors 0.25 to 1.74, and 72 of them spread over most of that.
        Assert.All(runs[0].RandomNumbers, f => Assert.InRange(f, 0.25 - 1e-9, 1.74 + 1e-9));
        Assert.True(runs[0].RandomNumbers.Min() < 0.4 && runs[0].RandomNumbers.Max() > 1.6);
    }

    // Marching squares over unit cells, node values column-major as GenQuads numbers them,
    // isovalue 0.25. Returns the triangle areas.
    static List<double> March(int nelx, int nely, double[] values, List<int> solid, List<int> voids)
    {
        Vector3[] nodes = new Vector3[(nelx + 1) * (nely + 1)];
        for (int i = 0; i <= nelx; i++)
        {
            for (int j = 0; j <= nely; j++)
            {
                nodes[i * (nely + 1) + j] = new Vector3(i, j, 0);
            }
        }
        Smoothing s = new Smoothing(MeshMethods.GenQuads(nelx, nely), nodes, solid, voids);
        s.UpdateValues(values, 0.25);
        s.ComputeMarchingSquares();
        Assert.Equal(0, s.Faces.Length % 3);
        List<double> areas = new List<double>();
        for (int t = 0; t < s.Faces.Length; t += 3)
        {
            areas.Add(MeshMethods.TriangularArea(s.Vertices[s.Faces[t]], s.Vertices[s.Faces[t + 1]], s.Vertices[s.Faces[t + 2]]));
        }
        return areas;
    }

    [Fact]
    public void MarchingSquaresFillsTheCellAboveTheIsovalue()
    {
        // Quads columns 0..3 are the nodes (0,0), (1,0), (1,1), (0,1) of the single cell.
        int[] node = { 0, 2, 3, 1 };
        for (int flag = 1; flag < 16; flag++)
        {
            double[] values = new double[4];
            int above = 0;
            for (int k = 0; k < 4; k++)
            {
                if ((flag >> k & 1) == 1)
                {
                    values[node[k]] = 1.0;
                    above++;
                }
            }
            // Cuts lie 3/4 along each edge from a corner above. The saddles' centre value 0.5
            // is above 0.25, so their two corners join across the cell.
            double expected = above == 1 ? 0.28125 : above == 3 ? 0.96875 : above == 4 ? 1.0 : flag == 5 || flag == 10 ? 0.9375 : 0.75;
            List<double> areas = March(1, 1, values, new List<int>(), new List<int>());
            Assert.True(areas.Sum() > expected - 1e-5 && areas.Sum() < expected + 1e-5, $"flag {flag}: area {areas.Sum()}, expected {expected}");
            Assert.True(areas.Min() > 1e-6, $"flag {flag}: degenerate triangle");
        }
    }

    [Fact]
    public void MarchingSquaresDomainsOverrideTheValues()
    {
        // Three cells in a row; the right column of nodes is above, so cell 2 holds a band.
        double[] values = { 0, 0, 0, 0, 0, 0, 1, 1 };
        List<double> areas = March(3, 1, values, new List<int> { 0 }, new List<int>());
        Assert.Equal(1.75, areas.Sum(), 1e-5);
        // With the two right columns above, cell 2 is full unless it is void.
        values = new double[] { 0, 0, 0, 0, 1, 1, 1, 1 };
        areas = March(3, 1, values, new List<int>(), new List<int> { 2 });
        Assert.Equal(0.75, areas.Sum(), 1e-5);
    }

    [Fact]
    public void UnitizationMapsTheThresholdWithTheValues()
    {
        Vector3[] nodes = { new Vector3(0, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 0, 0), new Vector3(1, 1, 0) };
        Smoothing s = new Smoothing(MeshMethods.GenQuads(1, 1), nodes, new List<int>(), new List<int>());
        // 3 is halfway within [1, 5], so the contour halves the cell.
        s.UpdateValues(new double[] { 1, 1, 5, 5 }, 3);
        s.Unitization();
        s.ComputeMarchingSquares();
        Assert.Equal(0.5, MeshMethods.GetMeshArea(s.Vertices, s.Faces), 1e-5);
    }

    [Fact]
    public void GridFitsTheMapAlongTheLimitingAxisCentred()
    {
        Engine.Clear();
        GameObject map = new GameObject("MapMeshB");
        map.transform.position = new Vector3(4, 2.25f, 0);
        map.transform.localScale = new Vector3(7.6f, 4.2f, 1);
        // 32 x 20 is limited by the height, 40 x 10 by the width.
        int[,] grids = { { 32, 20 }, { 40, 10 } };
        for (int g = 0; g < 2; g++)
        {
            int nelx = grids[g, 0], nely = grids[g, 1];
            float size = MeshMethods.GetMeshSize(nelx, nely, map);
            Assert.Equal(Math.Min(7.6 / nelx, 4.2 / nely), size, 1e-5);
            Mesh mesh = MeshMethods.GenMesh(nelx, nely, map, size);
            Vector3[] v = mesh.vertices;
            Assert.Equal(4.0, (mesh.bounds.min.x + mesh.bounds.max.x) / 2, 1e-4);
            Assert.Equal(2.25, (mesh.bounds.min.y + mesh.bounds.max.y) / 2, 1e-4);
            Assert.Equal(mesh.bounds.min.x + size, v[nely + 1].x, 1e-4);
            Assert.Equal(mesh.bounds.min.y + size, v[1].y, 1e-4);
            Assert.Equal(nelx * nely * size * size, MeshMethods.GetMeshArea(v, mesh.triangles), 1e-3);
        }
        // Winding does not change the area: a 2 x 3 right triangle both ways round.
        Vector3[] tri = { new Vector3(0, 0, 0), new Vector3(2, 0, 0), new Vector3(0, 3, 0) };
        Assert.Equal(6.0, MeshMethods.GetMeshArea(tri, new[] { 0, 1, 2, 0, 2, 1 }), 1e-6);
    }

    [Fact]
    public void BrushWeightFallsOffAndStopsAtTheOpacity()
    {
        Engine.Clear();
        GameObject go = new GameObject("BrushSystem");
        go.SetActive(false);
        BrushSystem brush = go.AddComponent<BrushSystem>();
        brush.Opacity = 0.4f;
        // On white: the full opacity at the centre, half of it halfway out, none at the rim.
        Assert.Equal(0.6, brush.CalWeight(0f, 1f), 1e-6);
        Assert.Equal(0.8, brush.CalWeight(0.5f, 1f), 1e-6);
        Assert.Equal(1.0, brush.CalWeight(1f, 1f), 1e-6);
        // Over paint: darker by the falloff, but never below 1 - opacity.
        Assert.Equal(0.7, brush.CalWeight(0.5f, 0.9f), 1e-6);
        Assert.Equal(0.6, brush.CalWeight(0.5f, 0.7f), 1e-6);
        Assert.Equal(0.6, brush.CalWeight(0f, 0.6f), 1e-6);
    }
}

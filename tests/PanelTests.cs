/*
 * Checks the parameters, options and scoring panels: confirm applies the values to BESOManager and
 * to the next run, cancel puts back what was there before, and confirming with nothing changed
 * leaves the derived weights alone. Further tests follow a smoothed run down to its contour meshes
 * and their areas, and follow scores into the next run's per-element weights. Values gathers the
 * manager's parameters and the ibeso template's copies so that a restore of both can be checked at
 * once.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class PanelTests : Session
{
    [Fact]
    public void ParametersApplyANewGridAndCancelRestoresThem()
    {
        Open("MultiSolution");
        Type("ParametersManager.OpenPanel", "set ResX_Sld 41", "set Vf_Sld 0.4");

        // The preview shows the new grid while the panel is open: 41 rounds up to 42 x 20 cells.
        Assert.True(Get<Transform>("PreviewMeshPanel").gameObject.activeSelf);
        // The preview grid has 42 x 20 cells, that is 43 * 21 = 903 vertices.
        Assert.Equal(43 * 21, Get<MeshFilter>("PreviewMesh").mesh.vertexCount);

        Type("ParametersManager.CheckParas");
        Assert.Equal(42, besoManager.nelx);
        // The supports stay at nodes 0 to 20 because the grid keeps 20 rows; the load moves to 42
        // * 21 + 10 = 892, the middle of the new right edge.
        Assert.Equal(Enumerable.Range(0, 21), besoManager.defaultFixedID);
        Assert.Equal(new[] { 42 * 21 + 10 }, besoManager.defaultForceID);
        RunToEnd();
        BESO beso = besoManager.SolutionB._BESO;
        Assert.Equal(Enumerable.Range(0, 21), beso.FixedID);
        Assert.Equal(new[] { 42 * 21 + 10 }, beso.ForceID);
        Assert.Equal(new Vector2(0, -1), beso.ForceVec.Single());
        Assert.Equal(42 * 20, beso.Xe.Length);
        // Target 0.4 of 840 elements with a 0.01 margin accepts 328 to 344 solid elements.
        Assert.InRange(beso.Xe.Count(x => x == 1.0) / 840.0, 0.39, 0.41);
        // The design mesh keeps a vertex at every node of the 42 x 20 grid.
        Assert.Equal(43 * 21, Get<MeshFilter>("DesignMeshB").mesh.vertexCount);

        double[] before = Values();
        Type("ParametersManager.OpenPanel");
        foreach (string slider in new[] { "ResX_Sld", "ResY_Sld", "Rmin_Sld", "Vf_Sld", "E_Sld", "nu_Sld", "structural_weight_Sld", "scoring_weight_Sld", "drawing_weight_Sld" })
        {
            // All nine sliders get one value, so every field is moved before the cancel.
            Type("set " + slider + " 0.7");
        }
        Type("ParametersManager.CancelParas");
        double[] after = Values();
        for (int i = 0; i < before.Length; i++)
        {
            // The values are compared one by one, within 1e-9.
            Assert.Equal(before[i], after[i], 1e-9);
        }
        Assert.False(Get<Transform>("PreviewMeshPanel").gameObject.activeSelf);
    }

    double[] Values()
    {
        BESOManager m = besoManager;
        // nelx and nely are widened to double so that one array holds every value, including
        // ibeso's copies, which the cancel must also restore.
        return new[] { m.nelx, m.nely, m.rmin, m.vf, m.E, m.nu, m.lambda_e, m.lambda_s, m.lambda_d, m.ibeso.rmin, m.ibeso.vf, m.ibeso.E, m.ibeso.nu };
    }

    [Fact]
    public void OptionsReachTheNextRunAndCancelRestoresThem()
    {
        Open("MultiSolution");
        Type("OptionsManager.OpenOptionsPanel", "set Option_Smoothing true", "set Seed_SldB 7", "set Penalty_Sld 30", "OptionsManager.CheckOptions");

        Assert.True(besoManager.smoothing);
        // Only B's seed moved to 7; A, C and D keep 0, 32 and 41.
        Assert.Equal(new[] { 0, 7, 32, 41 }, besoManager.seedArray);
        Assert.Equal(30, besoManager.randomPenalty);
        // Solution B runs an RP_BESO, which holds the seed and the random factors.
        RP_BESO beso = Assert.IsType<RP_BESO>(besoManager.SolutionB._BESO);
        Assert.Equal(7, beso.Seed);
        // Penalty 30 draws factors from 0.70 to 1.29 (the default 75 reaches 0.25 and 1.74).
        Assert.All(beso.RandomNumbers, r => Assert.InRange(r, 0.695, 1.295));

        Type("OptionsManager.OpenOptionsPanel", "set Option_Smoothing false", "set Seed_SldA 5", "set Seed_SldB 9", "set Penalty_Sld 10", "OptionsManager.CancelOptions");
        Assert.True(besoManager.smoothing);
        Assert.Equal(new[] { 0, 7, 32, 41 }, besoManager.seedArray);
        Assert.Equal(30, besoManager.randomPenalty);
    }

    [Fact]
    public void ApplyingParametersWithNothingMovedKeepsTheScoreWeights()
    {
        Open("MultiSolution");
        RunToEnd();
        // A score of 10 for A and a scoring weight of 0.5 give nonuniform omega_s values after the
        // second run.
        Type("ScoringSystem.OpenScoringPanel", "set Score_solA 10", "ScoringSystem.CheckScoring",
            "ParametersManager.OpenPanel", "set scoring_weight_Sld 0.5", "ParametersManager.CheckParas");
        RunToEnd();
        // The matrix is cloned so that a change made in place to omega_s would show up in the
        // comparison.
        double[,] weights = (double[,])besoManager.omega_s.Clone();

        Type("ParametersManager.OpenPanel", "ParametersManager.CheckParas");
        // An open and confirm with nothing moved must leave every score weight exactly as it was.
        Assert.Equal(weights, besoManager.omega_s);
    }

    [Fact]
    public void SmoothedRunShowsContourMeshesOfTheTargetArea()
    {
        Open("MultiSolution");
        // The volume fraction is set after smoothing is on, so the reset it starts sets the target.
        Type("OptionsManager.OpenOptionsPanel", "set Option_Smoothing true", "set Seed_SldA 5", "set Seed_SldB 6", "set Seed_SldC 7", "set Seed_SldD 8",
            "OptionsManager.CheckOptions", "ParametersManager.OpenPanel", "set Vf_Sld 0.45", "ParametersManager.CheckParas");
        // Kept so the assert after the run can tell that the old design mesh was destroyed and not
        // left alive.
        Mesh replaced = besoManager.SolutionA.designMesh;
        RunToEnd();
        Assert.True(replaced == null, "the replaced design mesh is still alive");

        foreach (string letter in new[] { "A", "B", "C", "D" })
        {
            GameObject map = Get<Transform>("MapMesh" + letter).gameObject;
            Mesh mesh = Get<MeshFilter>("DesignMesh" + letter).mesh;
            Vector3[] grid = MeshMethods.GenMesh(32, 20, map, MeshMethods.GetMeshSize(32, 20, map)).vertices;
            // At least one vertex lies off every grid node, so the mesh is a contour and not the
            // cell grid.
            Assert.Contains(mesh.vertices, v => grid.All(g => (g - v).magnitude > 1e-4));

            // Solution's areas: the target volume plus the solid domain, within its tolerance.
            Solution solution = Get<Solution>("Solution" + letter);
            double cell = MeshMethods.GetMeshSize(32, 20, map) * MeshMethods.GetMeshSize(32, 20, map);
            // Target area is cells times cell area; for example, with no solid domain, 0.45 * 640
            // = 288 cells.
            double target = (0.45 * 640 + besoManager.SolidDomain.Count) * cell;
            double area = MeshMethods.GetMeshArea(mesh.vertices, mesh.triangles);
            // The allowed error is the solution's tolerance as a share of all 640 cells.
            Assert.True(Math.Abs(area - target) <= solution.tolerance * 640 * cell, letter + ": area " + area + ", target " + target);

            // The contour shown is the one at the search's last isovalue.
            solution.smoothing.UpdateValues(solution._BESO.dc_nd, solution.temp);
            solution.smoothing.ComputeMarchingSquares();
            // The two areas must agree to 9 decimal places.
            Assert.Equal(area, MeshMethods.GetMeshArea(solution.smoothing.Vertices, solution.smoothing.Faces), 9);
        }
    }

    [Fact]
    public void ScoresWeightTheNextRunAndCancelOrClearUndoThem()
    {
        Open("MultiSolution");
        RunToEnd();
        // A's final densities are copied to predict the weights that its score will produce.
        double[] xe = (double[])besoManager.SolutionA._BESO.Xe.Clone();

        Type("ScoringSystem.OpenScoringPanel", "set Score_solB 6", "ScoringSystem.CheckScoring", "ScoringSystem.OpenScoringPanel", "ScoringSystem.ClearScores");
        Assert.Equal(new double[4], besoManager.Scores);
        // Clearing zeroes all four scores and puts every score weight back to 1.
        Assert.All(besoManager.omega_s.Cast<double>(), w => Assert.Equal(1.0, w));

        Type("ScoringSystem.OpenScoringPanel", "set Score_solA 10", "set Score_solC 5", "ScoringSystem.CancelScoring");
        // Cancel drops the unconfirmed 10 and 5, so the scores stay zero.
        Assert.Equal(new double[4], besoManager.Scores);

        Type("ScoringSystem.OpenScoringPanel", "set Score_solA 8", "ScoringSystem.CheckScoring");
        Assert.Equal(new double[] { 8, 0, 0, 0 }, besoManager.Scores);

        // Run reads the weights on its first frame: 1 + 0.1 * 8 * Xe for A, 1 for the others.
        Type("BESOManager.Reset", "BESOManager.Run");
        double[] weights = besoManager.SolutionA._BESO.scored_w;
        for (int i = 0; i < xe.Length; i++)
        {
            // A solid element gets 1 + 0.8 * 1 = 1.8, and a void element a little over 1 by its
            // Xmin.
            Assert.Equal(1 + 0.8 * xe[i], weights[i], 1e-6);
        }
        // An unscored solution gets weight 1 for every element.
        Assert.All(besoManager.SolutionC._BESO.scored_w, w => Assert.Equal(1.0, w));
    }
}

/*
 * Drives the multi-solution page through the inherited Open, Get, Type and RunToEnd helpers and
 * checks what a user would see. The tests cover the page's starting cantilever, its buttons and
 * algorithm lists, a full run of all four solutions down to each design mesh's triangles, clicks
 * on grid vertices that sit under a load marker, and a confirm followed at once by another panel's
 * confirm. Each test begins by opening the page.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class HostTests : Session
{
    /// <summary>
    /// The expected labels of every algorithm dropdown. They are compared as a sequence, so both
    /// the order and the count of ten must match.
    /// </summary>
    static readonly string[] Names = { "MDD", "S1", "CCF", "CC-", "KL_R", "KL_c", "VKL", "Random", "Perlin", "Texture" };

    [Fact]
    public void MultiSolutionPageStartsWithTheCantilever()
    {
        Open("MultiSolution");

        // Node IDs 0 to 20 are the 21 nodes of the left edge when nodes are numbered column by
        // column on a 20-row grid.
        Assert.Equal(Enumerable.Range(0, 21), besoManager.defaultFixedID);
        // With 33 columns of 21 nodes, the right column starts at 32 * 21 = 672, and 672 + 10 =
        // 682 is its middle node, where the single load sits.
        Assert.Equal(new[] { 682 }, besoManager.defaultForceID);
        Assert.Equal(new Vector2(0, -1), besoManager.defaultForceVec.Single());
        foreach (string name in new[] { "RunBtn", "ParasBtn", "OptionsBtn", "SetConditionsBtn", "DrawBtn", "IOBtn", "LibraryBtn", "InfoBtn" })
        {
            // The button name is the failure message, so a failing run names the button at fault.
            Assert.True(Get<Button>(name).interactable, name);
        }
        foreach (string name in new[] { "StopBtn", "ResetBtn", "ScoreBtn" })
        {
            Assert.False(Get<Button>(name).interactable, name);
        }
        foreach (string letter in new[] { "A", "B", "C", "D" })
        {
            Assert.Equal(Names, Get<Dropdown>("AlgorithmDropdown" + letter).options.Select(option => option.text));
        }
    }

    [Fact]
    public void RunFinishesAllFourSolutions()
    {
        Open("MultiSolution");
        // Frames as fast as they go, so the solvers lag them.
        Application.targetFrameRate = -1;
        RunToEnd();

        // Scoring and saving open up only once the run has finished.
        Assert.True(Get<Button>("ScoreBtn").interactable);
        Assert.True(gameManager.allowSave);
        foreach (string letter in new[] { "A", "B", "C", "D" })
        {
            Solution solution = Get<Solution>("Solution" + letter);
            Assert.True(solution.finished);
            // The shown and saved mesh has a cell's two triangles exactly where the final design is solid.
            Assert.Same(solution.designMesh, Get<MeshFilter>("DesignMesh" + letter).mesh);
            // Each element owns six indices, two triangles, so 6 * e is the first index of element
            // e's pair.
            int[] triangles = solution.designMesh.triangles;
            for (int e = 0; e < solution._BESO.N; e++)
            {
                Assert.Equal(solution._BESO.Xe[e] == 1, triangles[6 * e] != 0);
            }
        }
        BESO beso = besoManager.SolutionA._BESO;
        // Solution A's solid share must be within 0.01 of the target; for example, vf 0.5 on 640
        // elements accepts 314 to 326 solid elements.
        Assert.InRange(beso.Xe.Count(x => x == 1.0) / (double)beso.N, besoManager.vf - 0.01, besoManager.vf + 0.01);
    }

    [Fact]
    public void ClicksReachTheGridBesideAMarkerAndTheMarkerItself()
    {
        Open("MultiSolution");
        // Vertices (31, 10) and (31, 11) lie under the default load's marker at (32, 10).
        Type("SetConditionsManager.OpenPanel", "SetConditionsManager.SetFixSupports",
            "mouse 1362.5 450", "press 0", "release 0", "mouse 1362.5 487.5", "press 0", "release 0");
        // The count of 23 is the 21 default supports plus one for each click, so both clicks
        // reached grid vertices and not the marker above them.
        Assert.Equal("Supports Number: 23", Get<Text>("text_Supports").text);

        // A right-button click at the same spot, which the marker covers, must remove the load,
        // leaving force_ID empty.
        Type("press 1", "release 1");
        Assert.Empty(Get<BCMesh>("BCMesh").force_ID);
    }

    [Fact]
    public void AConfirmFollowedAtOnceByAnotherPanelKeepsItsSettings()
    {
        Open("MultiSolution");
        // The parameters confirm and the options panel's open, seed change and confirm follow one
        // another with no frames between, yet the run must still use seed 5.
        Type("ParametersManager.OpenPanel", "ParametersManager.CheckParas", "OptionsManager.OpenOptionsPanel", "set Seed_SldA 5", "OptionsManager.CheckOptions");
        RunToEnd();

        Assert.Equal(5, besoManager.SolutionA._BESO.Seed);
    }
}

/*
 * Checks page behaviour as a user steps through it: the single-solution run and the quit command,
 * pause and resume, reset, the hover info of a panel, the locking of the info panel, and which
 * buttons are usable while stopped, running and paused. Commands go through Type, and frames are
 * stepped one at a time with Host.Frames where a loop must watch the solver. AssertButtons and
 * InfoShown are small helpers that read UI state by object name.
 */
using System;
using System.Diagnostics;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PageTests : Session
{
    /// <summary>
    /// These are the ten buttons that the info panel must lock; InfoBtn is not among them.
    /// </summary>
    static readonly string[] Toolbar = { "RunBtn", "StopBtn", "ResetBtn", "ScoreBtn", "ParasBtn", "OptionsBtn", "SetConditionsBtn", "DrawBtn", "IOBtn", "LibraryBtn" };

    static void AssertButtons(string state, params (string name, bool interactable)[] expected)
    {
        foreach ((string name, bool interactable) in expected)
        {
            // Assert.True with a built message names the state and the button, which Assert.Equal
            // would not.
            Assert.True(Get<Button>(name).interactable == interactable, state + ": " + name + " should be " + (interactable ? "usable" : "locked"));
        }
    }

    static bool InfoShown(string letter)
    {
        return Get<MeshRenderer>("Info" + letter).enabled;
    }

    [Fact]
    public void SingleSolutionPageRunsToTheEndAndQuitEndsTheLoop()
    {
        Open("SingleSolution");
        // The single-solution page has no object named VisMeshB.
        Assert.DoesNotContain(Engine.Objects, obj => obj.name == "VisMeshB");
        RunToEnd();

        Assert.True(Get<Solution>("SolutionA").finished);
        Assert.Contains(Get<MeshFilter>("DesignMeshA").mesh.triangles, index => index != 0);
        // Checking false first shows that the quit command set the flag and not the run.
        Assert.False(Engine.QuitRequested);
        Type("quit");
        Assert.True(Engine.QuitRequested);
    }

    [Fact]
    public void StopThenRunResumesWhereItWas()
    {
        Open("SingleSolution");
        Solution solution = Get<Solution>("SolutionA");
        Type("BESOManager.Run");
        Stopwatch watch = Stopwatch.StartNew();
        // Frames are stepped until three iterations have run or 30 seconds have passed, so a
        // stalled solver cannot hang the test.
        while (solution._BESO.iter < 3 && watch.Elapsed.TotalSeconds < 30)
        {
            Host.Frames(1);
        }
        int before = solution._BESO.iter;
        Type("BESOManager.Pause");
        int paused = solution._BESO.iter;
        Type("frames 10");
        Assert.Equal(paused, solution._BESO.iter);
        // The pause may let the current step finish, so the count may rise between the two reads
        // but must not drop.
        Assert.True(paused >= before, "paused at " + paused + " after " + before);
        // The run must not have converged, otherwise there would be nothing left to resume.
        Assert.False(solution._BESO.convergence);

        Type("BESOManager.Run");
        while (!gameManager.runned && watch.Elapsed.TotalSeconds < 60)
        {
            // Every frame after resuming must keep the count at or above the paused value; a
            // restart would bring it back toward zero.
            Assert.True(solution._BESO.iter >= paused, "iterations restarted at " + solution._BESO.iter);
            Host.Frames(1);
        }
        Assert.True(gameManager.runned);
        Assert.True(solution._BESO.iter > paused);
    }

    [Fact]
    public void ResetAfterARunClearsTheSolutions()
    {
        Open("MultiSolution");
        RunToEnd();
        Type("BESOManager.Reset");

        foreach (string letter in new[] { "A", "B", "C", "D" })
        {
            Solution solution = Get<Solution>("Solution" + letter);
            Assert.False(solution.finished);
            Assert.Equal(0, solution.iter_old);
            Assert.Equal(0, solution._BESO.iter);
            Mesh design = Get<MeshFilter>("DesignMesh" + letter).mesh;
            // Unity's == null also reports a destroyed mesh, so either a destroyed mesh or an
            // empty one passes.
            Assert.True(design == null || design.triangles.Length == 0, "design " + letter + " not empty");
        }
        Assert.False(gameManager.allowScoring);
        Assert.False(gameManager.allowSave);
        Assert.False(Get<Button>("ScoreBtn").interactable);
        Type("IOSystem.OpenIOPanel");
        // With saving no longer allowed after the reset, the IO panel's confirm button must be
        // locked.
        Assert.False(Get<Button>("CheckBtn").interactable);
    }

    [Fact]
    public void HoveringPanelAShowsItsFigures()
    {
        Open("MultiSolution");
        RunToEnd();
        // (400, 675) lies over panel A and (5, 5) lies over no panel.
        Type("mouse 400 675");

        BESO beso = besoManager.SolutionA._BESO;
        string[] shown = Get<TextMeshPro>("InfoA").text.Split('\n');
        Assert.True(InfoShown("A"));
        Assert.Equal("Iteration: " + beso.iter, shown[0]);
        // The figures are rounded to three decimals and shown with default formatting.
        Assert.Equal("Compliance: " + Math.Round(beso.Compliance, 3), shown[1]);
        Assert.Equal("Volume fraction: " + Math.Round(beso.vol, 3), shown[2]);
        Assert.Equal("Change: " + Math.Round(beso.delta, 3), shown[3]);
        Assert.Equal("Random Seed: " + besoManager.seedArray[0], shown[4]);
        Assert.True(beso.iter > 0);

        Type("mouse 5 5");
        Assert.False(InfoShown("A"));
    }

    [Fact]
    public void InfoPanelLocksToolbarAndSolutionsUntilClosed()
    {
        Open("MultiSolution");
        Type("InfoManager.OpenPanel");
        foreach (string name in Toolbar)
        {
            Assert.False(Get<Button>(name).interactable, name);
        }
        // While the panel is open, hovering must show neither the info nor the name of solution A.
        Type("mouse 400 675");
        Assert.False(InfoShown("A"));
        Assert.False(Get<MeshRenderer>("NameA").enabled);

        // The mouse leaves panel A before the close, so the later hover is a fresh entry onto the
        // panel.
        Type("mouse 5 5", "InfoManager.ClosePanel");
        Assert.True(Get<Button>("RunBtn").interactable);
        Assert.True(Get<Button>("ParasBtn").interactable);
        Type("mouse 400 675");
        Assert.True(InfoShown("A"));
    }

    [Fact]
    public void DefaultButtonsFollowRunningPausedAndStopped()
    {
        Open("SingleSolution");
        (string, bool)[] idle = { ("RunBtn", true), ("StopBtn", false), ("ParasBtn", true), ("OptionsBtn", true), ("SetConditionsBtn", true), ("DrawBtn", true), ("IOBtn", true), ("LibraryBtn", true), ("InfoBtn", true) };
        AssertButtons("stopped", idle);
        AssertButtons("stopped", ("ResetBtn", false), ("ScoreBtn", false));

        Type("BESOManager.Run");
        // While running, LibraryBtn, InfoBtn, StopBtn and ResetBtn stay usable and the rest are
        // locked.
        AssertButtons("running", ("RunBtn", false), ("StopBtn", true), ("ResetBtn", true), ("ScoreBtn", false), ("ParasBtn", false), ("OptionsBtn", false),
            ("SetConditionsBtn", false), ("DrawBtn", false), ("IOBtn", false), ("LibraryBtn", true), ("InfoBtn", true));

        Type("BESOManager.Pause");
        AssertButtons("paused", idle);
        AssertButtons("paused", ("ResetBtn", true), ("ScoreBtn", false));
    }

    [Fact]
    public void AResetReleasesThePanelMeshItReplaces()
    {
        Open("MultiSolution");
        Mesh shown = Get<MeshFilter>("VisMeshA").mesh;
        Type("BESOManager.Reset");

        // Unity's == null is true for a destroyed object, so this checks that the reset destroyed
        // the old mesh, while the collider is still given one.
        Assert.True(shown == null, "the replaced mesh is still alive");
        Assert.True(Get<MeshCollider>("VisMeshA").sharedMesh != null);
    }
}

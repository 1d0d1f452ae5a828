/*
 * Drives the conditions panel of the MultiSolution scene with scripted input. The helpers turn a
 * grid vertex into pointer and button commands. Each test places supports and loads by clicking,
 * shift-clicking and right-clicking. It then checks the node ids and force vectors held by BCMesh
 * and by each solution's BESO, and the solid-domain element lists of the BESO manager. Node (i, j)
 * is i * 21 + j. Element (i, j) is i * 20 + j.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ConditionsTests : Session
{
    // Vertex (i, j) of the default 32 x 20 grid is node i * 21 + j, at pixel (200 + 37.5 i, 75 + 37.5 j).
    static void Point(int i, int j)
    {
        // Vertex (16, 10) gives "mouse 800 450", the pointer position of node 16 * 21 + 10 = 346.
        // Invariant keeps the decimal point a dot in every culture, so a half pixel such as 237.5
        // is written the same way everywhere.
        Type(FormattableString.Invariant($"mouse {200 + 37.5 * i} {75 + 37.5 * j}"));
    }

    static void Click(int i, int j)
    {
        Point(i, j);
        Type("press 0", "release 0");
    }

    static void ShiftClick(int i, int j)
    {
        Point(i, j);
        // Shift is held across both the press and the release, so the whole click is a
        // shift-click. The tests expect it to fill the vertices on the line from the previous
        // click.
        Type("key LeftShift down", "press 0", "release 0", "key LeftShift up");
    }

    static void RightClick(int i, int j)
    {
        Point(i, j);
        Type("press 1", "release 1");
    }

    static void EnterLoad(string x, string y)
    {
        // Both fields are set before the check runs. An empty field leaves the panel open, so a
        // caller can simply call this again with new values.
        Type("set InputField_X " + x, "set InputField_Y " + y, "SetConditionsManager.SetLoadCheck");
    }

    [Fact]
    public void TheRunUsesTheSupportsAndLoadsPlacedWithTheMouse()
    {
        Open("MultiSolution");
        Button check = Get<Button>("CheckButton");
        // ClearSetting empties the scene's own supports and loads, so only what is placed below is
        // expected in the asserts.
        Type("SetConditionsManager.OpenPanel", "SetConditionsManager.ClearSetting", "SetConditionsManager.SetFixSupports");
        Click(0, 0);
        ShiftClick(0, 4);
        RightClick(0, 2);
        Type("SetConditionsManager.SetRollerXSupports");
        Click(16, 0);
        Type("SetConditionsManager.SetRollerYSupports");
        Click(0, 20);
        // Supports alone leave the check button off; it is expected to turn on once a load has
        // been entered.
        Assert.False(check.interactable);

        Type("SetConditionsManager.SetLoads");
        Click(32, 20);
        EnterLoad("1", "-2");
        Click(24, 10);
        EnterLoad("0", "-1");
        Assert.True(check.interactable);
        Type("SetConditionsManager.CheckPanel");
        RunToEnd();

        // Every one of the four solutions is expected to carry the same conditions.
        foreach (Solution solution in new[] { besoManager.SolutionA, besoManager.SolutionB, besoManager.SolutionC, besoManager.SolutionD })
        {
            BESO beso = solution._BESO;
            Assert.Equal(new[] { 0, 1, 3, 4 }, beso.FixedID);
            Assert.Equal(new[] { 16 * 21 }, beso.RollerXID);
            Assert.Equal(new[] { 20 }, beso.RollerYID);
            // Load nodes keep the order in which they were clicked: (32, 20) is 692 and (24, 10)
            // is 514.
            Assert.Equal(new[] { 32 * 21 + 20, 24 * 21 + 10 }, beso.ForceID);
            Assert.Equal(new[] { new Vector2(1, -2), new Vector2(0, -1) }, beso.ForceVec);
        }
    }

    [Fact]
    public void RemovingALoadTakesItsVectorAndSolidElements()
    {
        Open("MultiSolution");
        BCMesh bcMesh = Get<BCMesh>("BCMesh");
        Type("SetConditionsManager.OpenPanel", "SetConditionsManager.SetLoads");
        Click(16, 10);
        EnterLoad("2", "-1");
        // A vertex on the top edge has elements below it only.
        Click(24, 20);
        EnterLoad("0", "-3");
        // These are the four elements around vertex (16, 10). Columns 15 and 16 with rows 9 and 10
        // give 309, 310, 329 and 330.
        int[] around = { 15 * 20 + 9, 15 * 20 + 10, 16 * 20 + 9, 16 * 20 + 10 };
        foreach (int element in around)
        {
            Assert.Contains(element, besoManager.SolidDomain);
        }

        RightClick(16, 10);

        // Nothing was cleared, so the scene's own load at node 682, vertex (32, 10), stays first.
        // The removed load at 346 drops out together with its vector (2, -1).
        Assert.Equal(new[] { 682, 24 * 21 + 20 }, bcMesh.force_ID);
        Assert.Equal(new[] { new Vector2(0, -1), new Vector2(0, -3) }, bcMesh.force_Vec);
        // 629 and 630 are the elements left of (32, 10), and 479 and 499 are those below (24, 20).
        // The four elements around (16, 10) are gone.
        Assert.Equal(new[] { 629, 630, 479, 499 }, besoManager.SolidDomain);
    }

    [Fact]
    public void CancellingPutsBackTheSolidDomainAndDropsAPendingLoadLine()
    {
        Open("MultiSolution");
        Type("SetConditionsManager.OpenPanel", "SetConditionsManager.ClearSetting", "SetConditionsManager.SetLoads");
        Click(16, 0);
        EnterLoad("0", "-1");
        Type("SetConditionsManager.CancelPanel", "BESOManager.Reset");
        // After the cancel and reset, only the elements of the scene's own load at 682 are
        // expected back. The cleared settings and the new load at (16, 0) leave nothing behind.
        Assert.Equal(new[] { 629, 630 }, besoManager.ibeso.NonVoidDomain);

        BCMesh bcMesh = Get<BCMesh>("BCMesh");
        Type("SetConditionsManager.OpenPanel", "SetConditionsManager.SetLoads");
        Click(20, 20);
        // Each SetLoadCancel drops the point or shift-line picked before a load was entered. Only
        // (10, 15), node 225, ends up with a load.
        Type("SetConditionsManager.SetLoadCancel");
        ShiftClick(24, 20);
        Type("SetConditionsManager.SetLoadCancel");
        Click(10, 15);
        EnterLoad("0", "-1");
        Assert.Equal(new[] { 682, 10 * 21 + 15 }, bcMesh.force_ID);
    }

    [Fact]
    public void RemovingALoadKeepsTheElementsOfOtherColumnsAndOfItsNeighbours()
    {
        Open("MultiSolution");
        Type("SetConditionsManager.OpenPanel", "SetConditionsManager.ClearSetting", "SetConditionsManager.SetLoads");
        Click(24, 20);
        EnterLoad("0", "-1");
        Click(24, 0);
        EnterLoad("0", "-1");
        RightClick(24, 20);
        // Removing the top load leaves 460 and 480, the row-0 elements of columns 23 and 24 above
        // (24, 0).
        Assert.Equal(new[] { 460, 480 }, besoManager.SolidDomain);

        Click(24, 20);
        EnterLoad("0", "-1");
        RightClick(24, 0);
        Assert.Equal(new[] { 479, 499 }, besoManager.SolidDomain);

        // (25, 20) shares element 499 with (24, 20); its marker alone is under pixel (1200, 825).
        Click(25, 20);
        EnterLoad("0", "-1");
        // The right-click lands on the (25, 20) marker alone. That load's own element 519 goes,
        // while 499 stays because (24, 20) still uses it.
        Type("mouse 1300 600", "mouse 1200 825", "press 1", "release 1");
        Assert.Equal(new[] { 479, 499 }, besoManager.SolidDomain);
    }

    [Fact]
    public void AnEmptyFieldKeepsTheLoadPanelOpenAndALoadLineSkipsLoadedVertices()
    {
        Open("MultiSolution");
        BCMesh bcMesh = Get<BCMesh>("BCMesh");
        Type("SetConditionsManager.OpenPanel", "SetConditionsManager.SetLoads");
        Click(16, 10);
        // An empty X field is not taken. The panel stays open, and the next call enters (0, -1)
        // for node 346.
        EnterLoad("", "-1");
        EnterLoad("0", "-1");
        Click(16, 5);
        // The point at (16, 5), node 341, is cancelled here, yet the next shift-click still draws
        // its line from this point.
        Type("SetConditionsManager.SetLoadCancel");
        ShiftClick(16, 15);
        EnterLoad("1", "0");

        // The line to (16, 15) adds nodes 342 to 351 in order. It skips 346, which already has a
        // load, and 341, the cancelled start. Entry 10, node 351, gets (1, 0).
        Assert.Equal(new[] { 682, 346, 342, 343, 344, 345, 347, 348, 349, 350, 351 }, bcMesh.force_ID);
        Assert.Equal(new Vector2(0, -1), bcMesh.force_Vec[1]);
        Assert.Equal(new Vector2(1, 0), bcMesh.force_Vec[10]);
    }

    [Fact]
    public void TheDrawingPanelNumbersEachMarkerByItsPlaceInItsList()
    {
        Open("MultiSolution");
        Type("SetConditionsManager.OpenPanel", "SetConditionsManager.SetRollerXSupports");
        Click(16, 0);
        Click(20, 0);
        Type("SetConditionsManager.SetRollerYSupports");
        Click(8, 20);
        Click(12, 20);
        Type("SetConditionsManager.SetLoads");
        Click(24, 10);
        EnterLoad("0", "1");
        // After the check, opening the drawing panel fills DrawMesh.AllPrefabs with a marker for
        // each support and load.
        Type("SetConditionsManager.CheckPanel", "BrushSystem.OpenDrawingPanel");

        // Marker types 0 fixed, 1 roller X, 2 roller Y, 3 load.
        List<int>[] ids = { new List<int>(), new List<int>(), new List<int>(), new List<int>() };
        foreach (GameObject marker in Get<DrawMesh>("DrawMesh").AllPrefabs)
        {
            SupportObj support = marker.GetComponent<SupportObj>();
            if (support != null)
            {
                // A marker with a SupportObj files its id under its type; any other marker is read
                // as a LoadObj.
                ids[support.type].Add(support.id);
            }
            else
            {
                ids[3].Add(marker.GetComponent<LoadObj>().id);
            }
        }
        // Nothing was cleared, so the fixed list holds the scene's 21 own supports, numbered 0 to
        // 20. The other lists hold 0 and 1: two rollers of each kind were placed, and the loads
        // are the scene's load at 682 and the one at (24, 10).
        Assert.Equal(Enumerable.Range(0, 21), ids[0]);
        Assert.All(ids.Skip(1), list => Assert.Equal(new[] { 0, 1 }, list));
    }
}

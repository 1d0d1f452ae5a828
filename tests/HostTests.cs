using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class HostTests : Session
{
    static readonly string[] Names = { "MDD", "S1", "CCF", "CC-", "KL_R", "KL_c", "VKL", "Random", "Perlin", "Texture" };

    [Fact]
    public void MultiSolutionPageStartsWithTheCantilever()
    {
        Open("MultiSolution");

        Assert.Equal(Enumerable.Range(0, 21), besoManager.defaultFixedID);
        Assert.Equal(new[] { 682 }, besoManager.defaultForceID);
        Assert.Equal(new Vector2(0, -1), besoManager.defaultForceVec.Single());
        foreach (string name in new[] { "RunBtn", "ParasBtn", "OptionsBtn", "SetConditionsBtn", "DrawBtn", "IOBtn", "LibraryBtn", "InfoBtn" })
        {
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
        RunToEnd();

        Assert.True(Get<Button>("ScoreBtn").interactable);
        Assert.True(gameManager.allowSave);
        foreach (string letter in new[] { "A", "B", "C", "D" })
        {
            Assert.True(Get<Solution>("Solution" + letter).finished);
            Assert.Contains(Get<MeshFilter>("DesignMesh" + letter).mesh.triangles, index => index != 0);
        }
        BESO beso = besoManager.SolutionA._BESO;
        Assert.InRange(beso.Xe.Count(x => x == 1.0) / (double)beso.N, besoManager.vf - 0.01, besoManager.vf + 0.01);
    }
}

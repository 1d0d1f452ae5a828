using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class IOTests : Session
{
    [Fact]
    public void SavedModelGivesEveryValueBack()
    {
        Open("MultiSolution");
        BESO beso = besoManager.SolutionA._BESO;
        beso.convergence = true;
        beso.nelx = 40;
        beso.nely = 24;
        beso.rmin = 2.5;
        beso.vf = 0.4;
        beso.ert = 0.03;
        beso.smoothing = true;
        beso.lambda_e = 2;
        beso.lambda_s = 3;
        beso.lambda_d = 4;
        beso.FixedID.Add(50);
        beso.RollerXID.Add(5);
        beso.RollerYID.AddRange(new[] { 6, 7 });
        beso.ForceID.Add(100);
        beso.ForceVec.Add(new Vector2(1.5f, -2));
        beso.NonVoidDomain.Add(200);
        beso.NonSolidDomain.Add(300);
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
        new SaveModel(beso, besoManager.SolutionA.designMesh, 0, 30, 7, folder, true).WriteBESOModel();

        Get<IOSystem>("IOSystem").ReadBESOModel(folder + "Solution_A.ibeso");
        Directory.Delete(folder, true);

        Assert.Equal((40, 24, 2.5, 0.4, 0.03, true), (besoManager.nelx, besoManager.nely, besoManager.rmin, besoManager.vf, besoManager.ert, besoManager.smoothing));
        Assert.Equal((30, 7), (besoManager.randomPenalty, besoManager.seedArray[0]));
        Assert.Equal((2.0, 3.0, 4.0), (besoManager.lambda_e, besoManager.lambda_s, besoManager.lambda_d));
        Assert.Equal(beso.FixedID, besoManager.defaultFixedID);
        Assert.Equal(beso.RollerXID, besoManager.defaultRollerXID);
        Assert.Equal(beso.RollerYID, besoManager.defaultRollerYID);
        Assert.Equal(beso.ForceID, besoManager.defaultForceID);
        Assert.Equal(beso.ForceVec, besoManager.defaultForceVec);
        Assert.Equal(beso.NonVoidDomain, besoManager.SolidDomain);
        Assert.Equal(beso.NonSolidDomain, besoManager.VoidDomain);
    }
}

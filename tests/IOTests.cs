/*
 * Checks that saved files hold the solver's values and read back into BESOManager, both by calling
 * SaveModel and IOSystem directly and by going through the IO panel. Each test writes into its own
 * random folder under the temporary path and deletes that folder afterwards. Choose answers the
 * file dialog by swapping Console.In for a reader that holds the path, then puts the old reader
 * back. Paint supplies a drawing so that texture files have content.
 */
using System;
using System.Globalization;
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
        // Every field gets a value that differs from the defaults, so each one read back shows
        // that it really was saved and loaded.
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
        // The trailing separator is needed because file names are appended to the folder by plain
        // concatenation.
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
        // Index 0 produces the "_A" file names; 30 and 7 come back as the random penalty and
        // solution A's seed.
        SaveModel save = new SaveModel(beso, besoManager.SolutionA.designMesh, 0, 30, 7, folder, true);
        // A decimal comma splits neither a model field nor an OBJ coordinate.
        CultureInfo culture = CultureInfo.CurrentCulture;
        // German formatting writes 2.5 as "2,5", which would break comma-separated fields and
        // space-separated OBJ coordinates.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            save.WriteBESOModel();
            save.WriteObj();
            // The read stays inside the try so that parsing also runs under the German culture.
            Get<IOSystem>("IOSystem").ReadBESOModel(folder + "Solution_A.ibeso");
        }
        finally
        {
            // Restoring the culture in finally keeps a failure here from changing number
            // formatting for later tests.
            CultureInfo.CurrentCulture = culture;
        }
        string[] obj = File.ReadAllLines(folder + "Model_A.obj");
        // The OBJ lines are already in memory, so the folder can go before any assert runs.
        Directory.Delete(folder, true);

        // Each vertex line must read "v x y 0" with invariant decimal points, in the mesh's own
        // vertex order; z is always written as 0.
        Assert.Equal(save.designMesh.vertices.Select(v => FormattableString.Invariant($"v {v.x} {v.y} 0")), obj.Where(line => line.StartsWith("v ")));

        Assert.Equal((40, 24, 2.5, 0.4, 0.03, true), (besoManager.nelx, besoManager.nely, besoManager.rmin, besoManager.vf, besoManager.ert, besoManager.smoothing));
        Assert.Equal((30, 7), (besoManager.randomPenalty, besoManager.seedArray[0]));
        Assert.Equal((2.0, 3.0, 4.0), (besoManager.lambda_e, besoManager.lambda_s, besoManager.lambda_d));
        Assert.Equal(beso.FixedID, besoManager.defaultFixedID);
        Assert.Equal(beso.RollerXID, besoManager.defaultRollerXID);
        Assert.Equal(beso.RollerYID, besoManager.defaultRollerYID);
        Assert.Equal(beso.ForceID, besoManager.defaultForceID);
        Assert.Equal(beso.ForceVec, besoManager.defaultForceVec);
        // Domains load under swapped names: NonVoidDomain becomes SolidDomain, and NonSolidDomain
        // becomes VoidDomain.
        Assert.Equal(beso.NonVoidDomain, besoManager.SolidDomain);
        Assert.Equal(beso.NonSolidDomain, besoManager.VoidDomain);
    }

    [Fact]
    public void SavedResultsHoldTheRunAndTheModelOpensAgain()
    {
        Open("MultiSolution");
        // Painting and confirming the brush panel gives the run a recorded texture, so Texture.png
        // has something to write.
        Paint();
        Type("BrushSystem.CheckPanel");
        RunToEnd();
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
        try
        {
            Type("IOSystem.OpenIOPanel", "set Save_Conditions true", "set Save_ElemSensitivity true", "set Save_NdlSensitivity true",
                "set Save_MeshModel true", "set Save_Iteration true", "set Save_Texture true");
            // SaveMode selects saving and SelectFile opens the dialog, which reads the folder from
            // standard input.
            Choose(folder, "IOSystem.SaveMode");

            foreach (string letter in new[] { "A", "B", "C", "D" })
            {
                Solution solution = Get<Solution>("Solution" + letter);
                BESO beso = solution._BESO;
                // The compliance is written with the current culture's default formatting, which
                // this test does not change.
                Assert.Contains("Compliance," + beso.Compliance, File.ReadAllLines(folder + "Solution_" + letter + ".ibeso"));
                Assert.Equal(beso.dc.Select(v => v.ToString()), File.ReadAllLines(folder + "ElemSen_" + letter + ".esen"));
                // With dc one value per element, the element sensitivity file has N lines.
                Assert.Equal(beso.N, beso.dc.Length);
                Assert.Equal(beso.dc_nd.Select(v => v.ToString()), File.ReadAllLines(folder + "NdlSen_" + letter + ".nsen"));
                // The iteration file holds exactly the text that outputInfo gathered during the
                // run.
                Assert.Equal(beso.outputInfo.ToString(), File.ReadAllText(folder + "Iter_" + letter + ".iter"));
                Assert.Equal(beso.HistoryC.Select(v => v.ToString()), File.ReadAllLines(folder + "Iter_" + letter + ".comp"));
                Assert.Equal(beso.HistoryV.Select(v => v.ToString()), File.ReadAllLines(folder + "Iter_" + letter + ".vol"));
                string[] obj = File.ReadAllLines(folder + "Model_" + letter + ".obj");
                // Vertex and face lines must match the mesh one to one: one "v" line per vertex
                // and one "f" line per triangle.
                Assert.Equal(solution.designMesh.vertexCount, obj.Count(line => line.StartsWith("v ")));
                Assert.Equal(solution.designMesh.triangles.Length / 3, obj.Count(line => line.StartsWith("f ")));
            }
            // Comparing bytes holds only because saving encodes the same texture with the same PNG
            // encoder.
            Assert.Equal(besoManager.recorded_Texture.EncodeToPNG(), File.ReadAllBytes(folder + "Texture.png"));

            // Cancel puts back the choices that the panel opened with.
            Type("IOSystem.OpenIOPanel", "set Save_Conditions false", "set Save_Iteration false", "set Save_Texture false", "IOSystem.CancelIO");
            // Every save option must still be true after the cancel, in the order conditions,
            // element and nodal sensitivities, mesh, iterations, texture.
            Assert.Equal(new[] { true, true, true, true, true, true }, new[] { besoManager.saveConditions, besoManager.saveElemSen,
                besoManager.saveNdlSen, besoManager.saveMdl, besoManager.saveIter, besoManager.saveTexture });

            BESO saved = besoManager.SolutionA._BESO;
            // Duplicates are dropped because the loaded SolidDomain is expected to hold each
            // element once, in first-seen order.
            int[] solid = saved.NonVoidDomain.Distinct().ToArray();
            // A new grid, a new volume fraction and a new drawing are set up first, so the load
            // has to overwrite all of them.
            Type("ParametersManager.OpenPanel", "set ResX_Sld 40", "set Vf_Sld 0.3", "ParametersManager.CheckParas");
            Paint();
            Type("BrushSystem.CheckPanel");
            Choose(folder + "Solution_A.ibeso", "IOSystem.OpenMdlMode");
            // The drawing starts again at the loaded model's size.
            Type("BrushSystem.OpenDrawingPanel");
            // 128 x 80 is the loaded 32 x 20 model at 4 pixels per cell.
            Assert.Equal((128, 80), (Get<DrawMesh>("DrawMesh").texture.width, Get<DrawMesh>("DrawMesh").texture.height));
            // Cancelling closes the drawing panel without applying it, so the loaded conditions
            // are left as they are.
            Type("BrushSystem.CancelPanel");
            // These are the values of the saved default run, not the 40 and 0.3 set just before
            // the load.
            Assert.Equal((32, 20, 0.5), (besoManager.nelx, besoManager.nely, besoManager.vf));
            // Both the solver template and the brush weights must be resized to the loaded 640
            // elements.
            Assert.Equal((32 * 20, 32 * 20), (besoManager.ibeso.N, Get<BrushSystem>("BrushSystem").elem_weights.Length));
            Assert.Equal(Enumerable.Range(0, 21), besoManager.defaultFixedID);
            Assert.Equal(new[] { 682 }, besoManager.defaultForceID);
            Assert.Equal(solid, besoManager.SolidDomain);
        }
        finally
        {
            // The folder exists only if saving got far enough to create it, so the check keeps
            // cleanup from throwing and hiding the real failure.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }
    }

    [Fact]
    public void SavedDrawingOpensWithTheSamePixels()
    {
        Open("MultiSolution");
        Paint();
        Texture2D drawing = Get<DrawMesh>("DrawMesh").texture;
        // The pixels are copied out before saving and loading, since the loaded result may replace
        // the texture that is compared against it.
        Color[] pixels = new Color[drawing.width * drawing.height];
        for (int i = 0; i < pixels.Length; i++)
        {
            // Index i runs row by row: column i % width, row i / width.
            pixels[i] = drawing.GetPixel(i % drawing.width, i / drawing.width);
        }
        // The folder is created here because saving is given only the bare path "drawing"; the
        // file it produces is then opened as "drawing.png".
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName + Path.DirectorySeparatorChar;
        Choose(folder + "drawing", "IOSystem.SaveTexMode");
        Choose(folder + "drawing.png", "IOSystem.OpenTexMode");

        Texture2D loaded = besoManager.recorded_Texture;
        Assert.Equal((drawing.width, drawing.height), (loaded.width, loaded.height));
        for (int i = 0; i < pixels.Length; i++)
        {
            // Colours are compared exactly, so the PNG round trip must lose nothing for the
            // painted values.
            Assert.Equal(pixels[i], loaded.GetPixel(i % drawing.width, i / drawing.width));
        }

        // On a narrower grid the same drawing opens cropped to the model's texture.
        Type("ParametersManager.OpenPanel", "set ResX_Sld 24", "ParametersManager.CheckParas");
        Choose(folder + "drawing.png", "IOSystem.OpenTexMode");
        Directory.Delete(folder, true);
        loaded = besoManager.recorded_Texture;
        // Only the width shrinks to 24 cells of TexRes pixels; the height stays because nely is
        // unchanged.
        Assert.Equal((24 * besoManager.TexRes, drawing.height), (loaded.width, loaded.height));
        for (int i = 0; i < pixels.Length; i++)
        {
            // Only columns inside the narrower texture are compared, because cropping keeps the
            // left columns starting at x = 0.
            if (i % drawing.width < loaded.width)
            {
                Assert.Equal(pixels[i], loaded.GetPixel(i % drawing.width, i / drawing.width));
            }
        }
    }

    /// <summary>
    /// Opens the drawing panel and paints one stroke over the central area with the mouse.
    /// </summary>
    static void Paint()
    {
        Type("BrushSystem.OpenDrawingPanel", "mouse 10 10", "mouse 700 400", "press 0", "mouse 760 430", "mouse 820 460", "release 0");
    }

    /// <summary>
    /// Picks the dialog's mode, opens it and answers it with path on standard input.
    /// </summary>
    static void Choose(string path, string mode)
    {
        TextReader input = Console.In;
        // The trailing newline ends the line, so a single line read returns exactly the path.
        Console.SetIn(new StringReader(path + "\n"));
        try
        {
            Type(mode, "IOSystem.SelectFile");
        }
        finally
        {
            // Restoring in finally keeps a throwing Type call from leaving later tests reading
            // from this reader.
            Console.SetIn(input);
        }
    }
}

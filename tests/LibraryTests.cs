/*
 * Calls solver and SaveModel methods directly on small hand-built grids and meshes, then reads
 * back the files they write. Each instance creates a uniquely named folder under the temporary
 * path in its constructor, and Dispose deletes it after the inherited cleanup. Grid builds an
 * initialized BESO with no supports or loads, Faces turns an OBJ file into comparable face
 * strings, and one test checks that UpdateWeights passes lambda_s to all four solutions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

/// <summary>
/// Library calls: result files (into a fresh temporary folder), the model summary, lambda_s.
/// </summary>
public class LibraryTests : Session, IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder and no two
    /// tests share files.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "LibraryTests-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

    public LibraryTests()
    {
        Directory.CreateDirectory(dir);
    }

    void IDisposable.Dispose()
    {
        // The inherited Dispose runs first; only then is the folder removed, together with
        // everything in it.
        Dispose();
        Directory.Delete(dir, true);
    }

    static BESO Grid(int nelx, int nely)
    {
        // The lists are empty, so the grid has no supports or loads; Initialize then sizes it for
        // nelx by nely elements.
        BESO beso = new BESO(new List<int>(), new List<int>(), 1.5, 1.0, 0.3);
        beso.Initialize(nelx, nely);
        return beso;
    }

    [Fact]
    public void WeightsAndTheirTextureAreWritten()
    {
        // 3 x 2 elements; element (0, 0) weighs 1, the rest 0.5.
        double[] w = { 1.0, 0.5, 0.5, 0.5, 0.5, 0.5 };
        SaveModel.WriteWeights(w, dir);
        string[] lines = File.ReadAllLines(dir + "weights.txt");
        Assert.Equal(w.Length, lines.Length);
        for (int i = 0; i < w.Length; i++)
        {
            // Each line must parse back to exactly the weight that was written, in order.
            Assert.Equal(w[i], double.Parse(lines[i]));
        }

        // Three by two elements at 4 pixels each give the 12 x 8 image that is checked below; the
        // second array is all zeros.
        SaveModel.WriteWeightTexture(3, 2, w, new double[6], dir, 4);
        // The 1 x 1 size is only a placeholder, because LoadImage resizes the texture to the PNG
        // it decodes.
        Texture2D texture = new Texture2D(1, 1);
        Assert.True(texture.LoadImage(File.ReadAllBytes(dir + "Texture_w.png")));
        Assert.Equal(12, texture.width);
        Assert.Equal(8, texture.height);
        // Grey at the corner of the heavy element (bottom left), white at the opposite one.
        Assert.Equal(0.5, texture.GetPixel(0, 0).r, 0.01);
        Assert.Equal(1.0, texture.GetPixel(11, 7).r, 0.01);
    }

    // Each face as the coordinates of its three corners.
    static List<string> Faces(string file)
    {
        List<string> vertices = new List<string>();
        List<string> faces = new List<string>();
        foreach (string line in File.ReadAllLines(file))
        {
            string[] parts = line.Split(' ');
            if (parts[0] == "v")
            {
                vertices.Add(line);
            }
            else if (parts[0] == "f")
            {
                // OBJ indices are 1-based. Concatenating the three vertex lines makes faces
                // compare by coordinates, so a file whose vertices are renumbered by welding still
                // gives equal strings.
                faces.Add(vertices[int.Parse(parts[1]) - 1] + vertices[int.Parse(parts[2]) - 1] + vertices[int.Parse(parts[3]) - 1]);
            }
        }
        // The vertex count goes last; with two faces it lands at index 2.
        faces.Add(vertices.Count + " vertices");
        return faces;
    }

    [Fact]
    public void WeldedObjHasFewerVerticesAndTheSameFaces()
    {
        // Two triangles over a unit square with three vertices each, as a smoothed mesh has.
        Mesh mesh = new Mesh();
        // Vertices 0 and 3 share (0, 0) and vertices 2 and 4 share (1, 1), so welding can merge
        // six vertices down to four.
        mesh.vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(0, 0, 0), new Vector3(1, 1, 0), new Vector3(0, 1, 0) };
        mesh.triangles = new[] { 0, 1, 2, 3, 4, 5 };
        // Index 1 names the file Model_B; the same file is overwritten by both writes below.
        SaveModel save = new SaveModel(new BESO { convergence = true }, mesh, 1, 75, 14, dir, true);
        save.WriteObj(false);
        List<string> plain = Faces(dir + "Model_B.obj");
        save.WriteObj(true);
        List<string> welded = Faces(dir + "Model_B.obj");
        Assert.Equal("6 vertices", plain[2]);
        Assert.Equal("4 vertices", welded[2]);
        // Both files must give the same two faces in the same order.
        Assert.Equal(plain.GetRange(0, 2), welded.GetRange(0, 2));
    }

    [Fact]
    public void NodalSensitivitiesAreWrittenOneANode()
    {
        BESO beso = Grid(3, 2);
        for (int i = 0; i < beso.dc_nd.Length; i++)
        {
            beso.dc_nd[i] = 0.5 * i;
        }
        beso.WriteDc_nd(dir + "dc_nd.txt");
        string[] lines = File.ReadAllLines(dir + "dc_nd.txt");
        // A 3 x 2 grid has 4 * 3 = 12 nodes, one line each.
        Assert.Equal(12, lines.Length);
        for (int i = 0; i < lines.Length; i++)
        {
            Assert.Equal(0.5 * i, double.Parse(lines[i]));
        }
    }

    [Fact]
    public void ModelInfoNamesTheCounts()
    {
        string info = Grid(5, 3).ModelInfo().ToString();
        // Each expected line includes its newline, so for example "xCount: 5" cannot match a
        // longer number; 5 x 3 elements give 6 * 4 = 24 nodes.
        foreach (string line in new[] { "Disp Nodes: 24\n", "Disp Elements: 15\n", "Opt Nodes: 24\n", "Opt Elements: 15\n", "xCount: 5\n", "yCount: 3\n" })
        {
            Assert.Contains(line, info);
        }
    }

    [Fact]
    public void UpdateWeightsHandsLambdaSToAllFourSolutions()
    {
        Open("MultiSolution");
        besoManager.lambda_s = 0.35;
        // Setting the manager field alone changes nothing; UpdateWeights is the call that passes
        // it to each solution's solver.
        besoManager.UpdateWeights();
        foreach (Solution solution in new[] { besoManager.SolutionA, besoManager.SolutionB, besoManager.SolutionC, besoManager.SolutionD })
        {
            Assert.Equal(0.35, solution._BESO.lambda_s);
        }
    }
}

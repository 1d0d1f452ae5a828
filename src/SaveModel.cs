/*
 * Writes a converged BESO solution into one folder: a key/value model file, per-element and
 * per-node sensitivity lists, iteration, compliance and volume histories, an OBJ mesh and PNG
 * textures. The constructor rejects an unconverged solution and creates the folder. After that,
 * the instance Write methods can be called in any order, and each one opens, writes and closes its
 * own file. Most file names are the folder path plus a fixed stem and a letter from names chosen
 * by ID. The static WriteWeights and WriteWeightTexture take their data and folder as arguments
 * instead of using instance state.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using Unity.Collections;
using System.Diagnostics;
using System.Globalization;

public class SaveModel
{
    public BESO ibeso;
    public Mesh designMesh;
    /// <summary>
    /// File names are appended directly to this path, so it needs a trailing separator: "out/"
    /// gives "out/Model_A.obj", but "out" gives "outModel_A.obj".
    /// </summary>
    public string path;
    /// <summary>
    /// This is an index into names, so it must be 0 to 3. It sets the letter in the sensitivity,
    /// iteration, model and OBJ file names; for example, 1 gives "Solution_B.ibeso".
    /// </summary>
    public int ID;
    public double randomPenalty;
    public int random_seed;
    public bool smoothing;
    
    public string[] names;

    /// <summary>
    /// Used only to time vertex welding in WriteObj.
    /// </summary>
    public System.Diagnostics.Stopwatch stopwatch;

    public SaveModel(BESO ibeso, Mesh designMesh, int ID, double randomPenalty, int random_seed, string path, bool smoothing)
    {
        stopwatch = new System.Diagnostics.Stopwatch();
        // The check runs before any field is set or the folder is created, so an unconverged
        // solution writes nothing to disk.
        if (!ibeso.convergence)
            throw new Exception("The ibeso hasn't reached convergence yet");
        this.ibeso = ibeso;
        this.designMesh = designMesh;
        this.ID = ID;
        this.path = path;
        this.randomPenalty = randomPenalty;
        this.random_seed = random_seed;
        this.smoothing = smoothing;
        names = new string[] { "A", "B", "C", "D" };

        if (!Directory.Exists(path))
            Directory.CreateDirectory(path);

    }

    /// <summary>
    /// Writes weights.txt inside path, one value per line, in the current culture's number format.
    /// </summary>
    public static void WriteWeights(double[] weights, string path)
    {
        //Create format
        StreamWriter weightStream = new StreamWriter(path + "weights.txt");

        for (int i = 0; i < weights.Length; i++)
            weightStream.WriteLine(weights[i].ToString());

        weightStream.Flush();
        weightStream.Close();
        weightStream.Dispose();
    }

    /// <summary>
    /// Turns per-element weights into a grayscale PNG named Texture_w.png. Element values are first
    /// averaged onto the (nelx+1) by (nely+1) grid of corner nodes. Each element is then filled
    /// with a texRes by texRes block, interpolated bilinearly between its four nodes.
    /// </summary>
    public static void WriteWeightTexture(int nelx, int nely, double[] scored_w, double[] drawn_w, string path, int texRes = 100)
    {
        double[] color = new double[(nelx + 1) * (nely + 1)];
        int[] count = new int[(nelx + 1) * (nely + 1)];

        //summing for color 
        for (int i = 0; i < nelx; i++)
        {
            for (int j = 0; j < nely; j++)
            {
                // Each element adds its weight minus 0.5 to its four corner nodes. Nodes are
                // indexed column by column with nely+1 per column, and elements with nely per
                // column. For example, with nely = 2, element 2 (i = 1, j = 0) touches nodes 3, 6,
                // 7 and 4.
                color[i * (nely + 1) + j] += scored_w[i * nely + j]-0.5;
                color[(i + 1) * (nely + 1) + j] += scored_w[i * nely + j]-0.5;
                color[(i + 1) * (nely + 1) + j + 1] += scored_w[i * nely + j]-0.5;
                color[i * (nely + 1) + j + 1] += scored_w[i * nely + j]-0.5;

                count[i * (nely + 1) + j] ++;
                count[(i + 1) * (nely + 1) + j] ++;
                count[(i + 1) * (nely + 1) + j + 1] ++;
                count[i * (nely + 1) + j + 1] ++;
            }
        }

        //averaging for color
        for (int i = 0; i < color.Length; i++)
            color[i] /= count[i];

        //initiate a texture
        Texture2D texture = new Texture2D(nelx * texRes, nely * texRes);
        NativeArray<Color32> colors = texture.GetRawTextureData<Color32>();

        //sample img into colors
        for (int i = 0; i < nelx; i++)
        {
            for (int j = 0; j < nely; j++)
            {
                double v1 = color[i * (nely + 1) + j];
                double v2 = color[(i + 1) * (nely + 1) + j];
                double v3 = color[(i + 1) * (nely + 1) + j + 1];
                double v4 = color[i * (nely + 1) + j + 1];
                for (int i1 = 0; i1 < texRes; i1++)
                {
                    for (int j1 = 0; j1 < texRes; j1++)
                    {
                        int x = i * texRes + i1;
                        int y = j * texRes + j1;
                        // These are bilinear weights over the block. At i1 = j1 = 0 the value is
                        // v1; with texRes 100, at i1 = 50 and j1 = 0 it is (v1 + v2) / 2.
                        // Subtracting from 1 maps a weight of 0.5 to white and a weight of 1 to
                        // mid gray. Values outside 0 to 1 are clamped when the Color is converted
                        // to Color32.
                        float c = (float)(1 - (v1 * (texRes - i1) * (texRes - j1) + v2 * i1 * (texRes - j1) + v4 * (texRes - i1) * j1 + v3 * i1 * j1) / texRes / texRes);
                        // The texture is laid out row by row with width nelx*texRes, so y, which
                        // follows j, selects the row.
                        colors[x + y * texture.width] = new Color(c, c, c, 1);
                    }
                }
            }
        }

        texture.Apply();

        if (texture != null)
        {
            byte[] bytes = texture.EncodeToPNG();
            File.WriteAllBytes(path + "Texture_w.png", bytes);
        }
        UnityEngine.Object.Destroy(texture);

    }

    /// <summary>
    /// A null texture writes nothing. Otherwise the file is Texture.png with no ID letter, so a
    /// later call to the same folder overwrites it.
    /// </summary>
    public void WriteTexture(Texture2D texture)
    {
        if(texture != null)
        {
            byte[] bytes = texture.EncodeToPNG();
            File.WriteAllBytes(path+"Texture.png",bytes);
        }
    }

    /// <summary>
    /// WriteNdlSen and WriteElemSen write dc_nd and dc, one value per line, in the current
    /// culture's format, unlike the invariant-culture model file.
    /// </summary>
    public void WriteNdlSen()
    {
        //Create format
        StreamWriter ndlSensitivityStream = new StreamWriter(path + "NdlSen_" + names[ID] + ".nsen");

        for (int i = 0; i < ibeso.dc_nd.Length; i++)
            ndlSensitivityStream.WriteLine(ibeso.dc_nd[i].ToString());

        ndlSensitivityStream.Flush();
        ndlSensitivityStream.Close();
        ndlSensitivityStream.Dispose();
    }

    public void WriteElemSen()
    {
        //Create format
        StreamWriter elemSensitivityStream = new StreamWriter(path + "ElemSen_" + names[ID] + ".esen");

        for (int i = 0; i < ibeso.dc.Length; i++)
            elemSensitivityStream.WriteLine(ibeso.dc[i].ToString());

        elemSensitivityStream.Flush();
        elemSensitivityStream.Close();
        elemSensitivityStream.Dispose();
    }

    /// <summary>
    /// Writes the text of outputInfo exactly as it is.
    /// </summary>
    public void WriteIteration()
    {
        StreamWriter iterStream = new StreamWriter(path + "Iter_" + names[ID] + ".iter");

        iterStream.Write(ibeso.outputInfo.ToString());

        iterStream.Flush();
        iterStream.Close();
        iterStream.Dispose();
    }

    /// <summary>
    /// The compliance and volume histories share the Iter_ stem with the iteration file and differ
    /// only by extension. Each holds one value per line.
    /// </summary>
    public void WriteCompliance()
    {
        StreamWriter iterStream = new StreamWriter(path + "Iter_" + names[ID] + ".comp");
        for (int i = 0; i < ibeso.HistoryC.Count; i++)
            iterStream.WriteLine(ibeso.HistoryC[i].ToString());

        iterStream.Flush();
        iterStream.Close();
        iterStream.Dispose();
    }

    public void WriteVolume()
    {
        StreamWriter iterStream = new StreamWriter(path + "Iter_" + names[ID] + ".vol");
        for (int i = 0; i < ibeso.HistoryV.Count; i++)
            iterStream.WriteLine(ibeso.HistoryV[i].ToString());

        iterStream.Flush();
        iterStream.Close();
        iterStream.Dispose();
    }

    /// <summary>
    /// The layout must stay in step with IOSystem.ReadBESOModel. Numbers are written with the
    /// invariant culture, so a decimal comma never splits a field. Lines starting with '#' or '*' are
    /// section markers that the reader skips. Iteration, Volume, Compliance, Change and Score are
    /// written for reference but not read back.
    /// </summary>
    public void WriteBESOModel()
    {
        StreamWriter BESOModelStream = new StreamWriter(path + "Solution_" + names[ID] + ".ibeso");

        BESOModelStream.WriteLine("# .ibeso file written by iBESO");
        BESOModelStream.WriteLine("*Parameters");
        BESOModelStream.WriteLine("CountX," + ibeso.nelx.ToString());
        BESOModelStream.WriteLine("CountY," + ibeso.nely.ToString());
        BESOModelStream.WriteLine("Rmin," + ibeso.rmin.ToString(CultureInfo.InvariantCulture));
        BESOModelStream.WriteLine("Vf," + ibeso.vf.ToString(CultureInfo.InvariantCulture));
        BESOModelStream.WriteLine("Ert," + ibeso.ert.ToString(CultureInfo.InvariantCulture));
        BESOModelStream.WriteLine("Smoothing," + ibeso.smoothing.ToString());

        BESOModelStream.WriteLine("*Solution");
        BESOModelStream.WriteLine("Iteration," + ibeso.iter.ToString());
        BESOModelStream.WriteLine("Volume," + ibeso.vol.ToString(CultureInfo.InvariantCulture));
        BESOModelStream.WriteLine("Compliance," + ibeso.Compliance.ToString(CultureInfo.InvariantCulture));
        BESOModelStream.WriteLine("Change," + ibeso.delta.ToString(CultureInfo.InvariantCulture));

        BESOModelStream.WriteLine("*Random");
        BESOModelStream.WriteLine("RandomPenalty," + randomPenalty.ToString(CultureInfo.InvariantCulture));
        BESOModelStream.WriteLine("Seed," + random_seed.ToString());

        BESOModelStream.WriteLine("*Subjective weights");
        BESOModelStream.WriteLine("Score," + ibeso.score.ToString(CultureInfo.InvariantCulture));
        BESOModelStream.WriteLine("LambdaE," + ibeso.lambda_e.ToString(CultureInfo.InvariantCulture));
        BESOModelStream.WriteLine("LambdaS," + ibeso.lambda_s.ToString(CultureInfo.InvariantCulture));
        BESOModelStream.WriteLine("LambdaD," + ibeso.lambda_d.ToString(CultureInfo.InvariantCulture));

        BESOModelStream.WriteLine("*Boundary Conditions");
        // Each list section is a "Key,count" line followed by count value lines, which is the
        // shape ReadBESOModel expects. If a count does not match the lines that follow, everything
        // read after it is misread.
        BESOModelStream.WriteLine("ForceID," + ibeso.ForceID.Count.ToString());
        for (int i = 0; i < ibeso.ForceID.Count; i++)
            BESOModelStream.WriteLine(ibeso.ForceID[i].ToString());
        BESOModelStream.WriteLine("ForceVec," + ibeso.ForceVec.Count.ToString());
        for (int i = 0; i < ibeso.ForceVec.Count; i++)
            BESOModelStream.WriteLine(ibeso.ForceVec[i].x.ToString(CultureInfo.InvariantCulture) + "," + ibeso.ForceVec[i].y.ToString(CultureInfo.InvariantCulture));
        BESOModelStream.WriteLine("Fixed," + ibeso.FixedID.Count.ToString());
        for (int i = 0; i < ibeso.FixedID.Count; i++)
            BESOModelStream.WriteLine(ibeso.FixedID[i].ToString());
        BESOModelStream.WriteLine("RollerX," + ibeso.RollerXID.Count.ToString());
        for (int i = 0; i < ibeso.RollerXID.Count; i++)
            BESOModelStream.WriteLine(ibeso.RollerXID[i].ToString());
        BESOModelStream.WriteLine("RollerY," + ibeso.RollerYID.Count.ToString());
        for (int i = 0; i < ibeso.RollerYID.Count; i++)
            BESOModelStream.WriteLine(ibeso.RollerYID[i].ToString());

        BESOModelStream.WriteLine("NonVoidDomain," + ibeso.NonVoidDomain.Count.ToString());
        for (int i = 0; i < ibeso.NonVoidDomain.Count; i++)
            BESOModelStream.WriteLine(ibeso.NonVoidDomain[i].ToString());
        BESOModelStream.WriteLine("NonSolidDomain," + ibeso.NonSolidDomain.Count.ToString());
        for (int i = 0; i < ibeso.NonSolidDomain.Count; i++)
            BESOModelStream.WriteLine(ibeso.NonSolidDomain[i].ToString());

        BESOModelStream.Flush();
        BESOModelStream.Close();
        BESOModelStream.Dispose();
    }

    /// <summary>
    /// Writes the mesh as a 2D OBJ: each vertex has z set to 0, and face indices are shifted by one
    /// because OBJ counts from 1, so triangle 0, 1, 2 becomes "f 1 2 3". With weld set, the mesh
    /// first goes through MeshMethods.WeldVertices with a tolerance of 1e-8, and that step is timed
    /// and logged.
    /// </summary>
    public void WriteObj(bool weld = false)
    {
        Mesh newMesh;
        if (weld)
        {
            UnityEngine.Debug.Log("Vertices Count" + designMesh.vertexCount.ToString());
            stopwatch.Restart();
            newMesh = MeshMethods.WeldVertices(designMesh, 0.00000001);
            stopwatch.Stop();
            UnityEngine.Debug.Log("Welding time: " + stopwatch.Elapsed.TotalMilliseconds.ToString() + " ms");
            UnityEngine.Debug.Log("Updated Vertices Count" + newMesh.vertexCount.ToString());
        }
        else
            newMesh = designMesh;

        StreamWriter ObjStream = new StreamWriter(path + "Model_" + names[ID] + ".obj");
        StringBuilder ObjText = new StringBuilder("# OBJ file written by iBESO\n");

        ObjText.AppendLine("# " + newMesh.vertices.Length + " vertices");
        foreach (Vector3 vertex in newMesh.vertices)
        {
            ObjText.Append("v ");
            ObjText.Append(vertex.x.ToString(CultureInfo.InvariantCulture));
            ObjText.Append(" ");
            ObjText.Append(vertex.y.ToString(CultureInfo.InvariantCulture));
            ObjText.AppendLine(" 0");
        }

        ObjText.AppendLine("# " + (newMesh.triangles.Length / 3).ToString() + " faces");
        int[] triangles = newMesh.triangles;
        if(smoothing)
        {
            for (int i = 0; i < newMesh.triangles.Length / 3; i++)
            {
                ObjText.Append("f");
                ObjText.Append(" ");
                ObjText.Append((triangles[i * 3] + 1).ToString());
                ObjText.Append(" ");
                ObjText.Append((triangles[i * 3 + 1] + 1).ToString());
                ObjText.Append(" ");
                ObjText.Append((triangles[i * 3 + 2] + 1).ToString());
                ObjText.AppendLine();
            }
        }
        else
        {
            for (int i = 0; i < newMesh.triangles.Length / 3; i++)
            {
                ObjText.Append("f");
                ObjText.Append(" ");
                ObjText.Append((triangles[i * 3] + 1).ToString());
                ObjText.Append(" ");
                ObjText.Append((triangles[i * 3 + 1] + 1).ToString());
                ObjText.Append(" ");
                ObjText.Append((triangles[i * 3 + 2] + 1).ToString());
                ObjText.AppendLine();
            }
        }

        ObjText.AppendLine("# end of OBJ file");

        // The whole text is built in memory and written to the file in a single call.
        ObjStream.Write(ObjText.ToString());
        ObjStream.Flush();
        ObjStream.Close();
        ObjStream.Dispose();
    }
}

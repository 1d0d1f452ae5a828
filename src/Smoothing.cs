/*
 * Builds a filled 2D triangle mesh of the region where per-node scalar values on a quad mesh
 * exceed a threshold, using marching squares. A caller constructs it with quads, node positions
 * and solid/void element lists, supplies values and threshold through UpdateValues, may rescale
 * both with Unitization, then calls ComputeMarchingSquares and reads the public Vertices and
 * Faces. ComputeFlags sorts each quad into one of 16 corner cases and records how many triangles
 * that case emits; the sum sizes the output arrays, and Table chooses which quad edges are
 * interpolated. Every triangle gets its own three vertices, none are shared, and every z
 * coordinate is 0.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using System.Threading.Tasks;
using UnityEngine.Profiling;

public class Smoothing
{
    /// <summary>
    /// Node positions, indexed by the entries of Quads; only x and y feed the interpolated points.
    /// </summary>
    public Vector3[] Nodes;
    /// <summary>
    /// One row per quad element with four node indices; column k adds bit 2^k to the case flag, so
    /// this corner order must match the corner numbers used in Table.
    /// </summary>
    private int[,] Quads;
    /// <summary>
    /// Nodal values aligned with Nodes by index; ComputeFlags and the interpolation both read them.
    /// </summary>
    private double[] Values;
    /// <summary>
    /// Case index 0 to 15 per quad, one bit per corner above isovalue.
    /// </summary>
    private int[] flags;
    /// <summary>
    /// Triangles each quad will emit, summed to size the output arrays, so each count must equal
    /// what the matching branch of ComputeMarchingSquares writes.
    /// </summary>
    private int[] num_faces;
    public double isovalue;
    public Vector3[] Vertices;
    public int[] Faces;
    /// <summary>
    /// These hold quad row indices, not node indices; ComputeFlags forces solid ones to case 15 and
    /// void ones to case 0, whatever their values.
    /// </summary>
    public List<int> SolidDomain = new List<int>();//ALL Elements in solid domains will be excluded from marching squares
    public List<int> VoidDomain = new List<int>();//ALL Elements in void domains will be excluded from marching squares


    private Stopwatch stopwatch;

    /// <summary>
    /// Indexed by case flag; each row is a pair (start corner, other corner) of one quad edge the
    /// contour crosses, and the point is interpolated from the start corner. Rows 0 and 1 serve
    /// every case; rows 2 and 3 exist only for the saddle cases 5 and 10. Index 0 is null and there
    /// is no index 15, because those cases have no crossing.
    /// </summary>
    private List<int[,]> Table = new List<int[,]>(15) {
        null,
        new int[,] { { 0, 3 }, { 0, 1 } },//1
        new int[,] { { 1, 0 }, { 1, 2 } },//2
        new int[,] { { 0, 3 }, { 1, 2 } },//3
        new int[,] { { 2, 1 }, { 2, 3 } },//4
        new int[,] { { 0, 3 }, { 2, 3 }, { 0, 1 }, { 2, 1 } },//5
        new int[,] { { 2, 3 }, { 1, 0 } },//6
        new int[,] { { 0, 3 }, { 2, 3 } },//7
        new int[,] { { 3, 0 }, { 3, 2 } },//8
        new int[,] { { 3, 2 }, { 0, 1 } },//9
        new int[,] { { 3, 2 }, { 1, 2 }, { 3, 0 }, { 1, 0 } },//10
        new int[,] { { 3, 2 }, { 1, 2 } },//11
        new int[,] { { 3, 0 }, { 2, 1 } },//12
        new int[,] { { 0, 1 }, { 2, 1 } },//13
        new int[,] { { 3, 0 }, { 1, 0 } } //14
    };

    public Smoothing()
    {

    }

    /// <summary>
    /// Sizes flags and num_faces from the quad count; the solid and void lists are stored as given,
    /// not copied.
    /// </summary>
    public Smoothing(int[,] quads, Vector3[] vertices, List<int> solidDomain, List<int> voidDomain)
    {
        Quads = quads;
        Nodes = vertices;
        flags = new int[Quads.GetLength(0)];
        num_faces = new int[Quads.GetLength(0)];
        this.SolidDomain = solidDomain;
        this.VoidDomain = voidDomain;
    }

    /// <summary>
    /// Values is kept by reference, so Unitization rescales the caller's array in place. The
    /// threshold is on the scale of the values, the nodal sensitivities.
    /// </summary>
    public void UpdateValues(double[] values, double isovalue)
    {
        Values = values;
        this.isovalue = isovalue;
    }

    public void Unitization()
    {
        // Min and max are taken before any value changes. For example, values spanning 2 to 6 with
        // isovalue 3 become 0 to 1 with isovalue 0.25.
        double min = Values.Min();
        double max = Values.Max();

        Parallel.For(0, Values.Length, (i) => Values[i] = (Values[i] - min) / (max - min));
        // The threshold is mapped with the same min and max as the values.
        isovalue = (isovalue - min) / (max - min);
    }

    /// <summary>
    /// Transform the value into 0,1 flags as vertex states 
    /// Values[i]>isovalue,flag==1, otherwise flag==0
    /// </summary>
    void ComputeFlags()
    {
        // Each iteration writes only index i of flags and num_faces, so the quads can be
        // classified in parallel.
        Parallel.For(0, Quads.GetLength(0), (i) =>
        {
            int flag = 0;
            flag += (Values[Quads[i, 0]] > isovalue) ? 1 : 0;
            flag += (Values[Quads[i, 1]] > isovalue) ? 2 : 0;
            flag += (Values[Quads[i, 2]] > isovalue) ? 4 : 0;
            flag += (Values[Quads[i, 3]] > isovalue) ? 8 : 0;
            // Counts follow the shape above the threshold: one corner is a single triangle, two
            // neighbouring corners a two-triangle quadrilateral, three corners a three-triangle
            // pentagon, the saddles 5 and 10 four triangles, and 15 the whole quad as two.
            if (flag == 1 || flag == 2 || flag == 4 || flag == 8) num_faces[i] = 1;
            else if (flag == 15 || flag == 3 || flag == 6 || flag == 9 || flag == 12) num_faces[i] = 2;
            else if (flag == 7 || flag == 11 || flag == 13 || flag == 14) num_faces[i] = 3;
            else if (flag == 5 || flag == 10) num_faces[i] = 4;
            else num_faces[i] = 0;
            flags[i] = flag;
        });
        // Runs after the parallel pass so the forced cases overwrite the computed ones.
        for (int i = 0; i < SolidDomain.Count; i++)
        {
            flags[SolidDomain[i]] = 15;
            num_faces[SolidDomain[i]] = 2;
        }


        // Applied after the solid list, so an element listed in both ends up empty.
        for (int i = 0; i < VoidDomain.Count; i++)
        {
            flags[VoidDomain[i]] = 0;
            num_faces[VoidDomain[i]] = 0;
        }
    }

    public void ComputeMarchingSquares()
    {

        ComputeFlags();
        int total_faces = 0;
        // The total sizes Vertices and Faces at three entries per triangle.
        foreach (int i in num_faces)
        {
            total_faces += i;
        }


        // With no triangles, Vertices and Faces are not reassigned and keep what an earlier call
        // left.
        if (total_faces != 0)
        {

            Vertices = new Vector3[total_faces * 3];
            Faces = new int[total_faces * 3];

            int count = 0;
            for (int id = 0; id < flags.Length; id++)
            {
                int flagsi = flags[id];
                // Cases 0 and 15 have no Table row, so the edge lookups run only for 1 to 14; case
                // 15 is handled after this block and case 0 emits nothing.
                if (flagsi > 0 && flagsi < 15)
                {
                    // q0 to q1 is the first crossed edge and q2 to q3 the second, each starting at
                    // the corner the interpolation measures from.
                    Vector3 q0 = Nodes[Quads[id, Table[flagsi][0, 0]]];
                    Vector3 q1 = Nodes[Quads[id, Table[flagsi][0, 1]]];
                    Vector3 q2 = Nodes[Quads[id, Table[flagsi][1, 0]]];
                    Vector3 q3 = Nodes[Quads[id, Table[flagsi][1, 1]]];
                    // The ratio is negative when the threshold lies between the two values, and
                    // the point formula q + (q - q') * r then lands between q and q'.
                    double r0 = LinearInterpolation(isovalue, Values[Quads[id, Table[flagsi][0, 0]]], Values[Quads[id, Table[flagsi][0, 1]]]);
                    double r1 = LinearInterpolation(isovalue, Values[Quads[id, Table[flagsi][1, 0]]], Values[Quads[id, Table[flagsi][1, 1]]]);

                    if (flagsi == 1 || flagsi == 2)
                    {
                        // Corner triangle for cases 1 and 2: the crossing on the second edge, the
                        // start corner of the first edge, and the crossing on the first edge. For
                        // case 1 both edges start at corner 0.
                        Vertices[3 * count] = new Vector3((float)(q2.x + (q2.x - q3.x) * r1), (float)(q2.y + (q2.y - q3.y) * r1), 0);
                        Vertices[3 * count + 1] = q0;
                        Vertices[3 * count + 2] = new Vector3((float)(q0.x + (q0.x - q1.x) * r0), (float)(q0.y + (q0.y - q1.y) * r0), 0);
                        Faces[3 * count] = 3 * count;
                        Faces[3 * count + 1] = 3 * count + 1;
                        Faces[3 * count + 2] = 3 * count + 2;
                        count++;
                    }
                    if (flagsi == 4 || flagsi == 8)
                    {
                        // Same triangle as cases 1 and 2 with the two crossing points swapped,
                        // reversing the winding.
                        Vertices[3 * count] = new Vector3((float)(q0.x + (q0.x - q1.x) * r0), (float)(q0.y + (q0.y - q1.y) * r0), 0);
                        Vertices[3 * count + 1] = q0;
                        Vertices[3 * count + 2] = new Vector3((float)(q2.x + (q2.x - q3.x) * r1), (float)(q2.y + (q2.y - q3.y) * r1), 0);
                        Faces[3 * count] = 3 * count;
                        Faces[3 * count + 1] = 3 * count + 1;
                        Faces[3 * count + 2] = 3 * count + 2;
                        count++;

                    }
                    // Two neighbouring corners above the threshold: the strip between them and the
                    // two crossings is split into two triangles along the q0 to second-crossing
                    // diagonal. For case 3, q0 is corner 0 and q2 is corner 1.
                    if (flagsi == 3 || flagsi == 6 || flagsi == 9 || flagsi == 12)
                    {
                        Vertices[3 * count] = new Vector3((float)(q2.x + (q2.x - q3.x) * r1), (float)(q2.y + (q2.y - q3.y) * r1), 0);
                        Vertices[3 * count + 1] = q0;
                        Vertices[3 * count + 2] = new Vector3((float)(q0.x + (q0.x - q1.x) * r0), (float)(q0.y + (q0.y - q1.y) * r0), 0);
                        Faces[3 * count] = 3 * count;
                        Faces[3 * count + 1] = 3 * count + 1;
                        Faces[3 * count + 2] = 3 * count + 2;
                        count++;

                        Vertices[3 * count] = q2;
                        Vertices[3 * count + 1] = q0;
                        Vertices[3 * count + 2] = new Vector3((float)(q2.x + (q2.x - q3.x) * r1), (float)(q2.y + (q2.y - q3.y) * r1), 0);
                        Faces[3 * count] = 3 * count;
                        Faces[3 * count + 1] = 3 * count + 1;
                        Faces[3 * count + 2] = 3 * count + 2;
                        count++;

                    }
                    // Three corners above the threshold: a pentagon of those corners and the two
                    // crossings, split into three triangles; these cases address corners directly
                    // by column.
                    if (flagsi == 13)
                    {
                        Vertices[3 * count] = Nodes[Quads[id, 3]];
                        Vertices[3 * count + 1] = Nodes[Quads[id, 2]];
                        Vertices[3 * count + 2] = Nodes[Quads[id, 0]];
                        Faces[3 * count] = 3 * count;
                        Faces[3 * count + 1] = 3 * count + 1;
                        Faces[3 * count + 2] = 3 * count + 2;
                        count++;

                        Vertices[3 * count] = Nodes[Quads[id, 0]];
                        Vertices[3 * count + 1] = Nodes[Quads[id, 2]];
                        Vertices[3 * count + 2] = new Vector3((float)(q0.x + (q0.x - q1.x) * r0), (float)(q0.y + (q0.y - q1.y) * r0), 0);
                        Faces[3 * count] = 3 * count;
                        Faces[3 * count + 1] = 3 * count + 1;
                        Faces[3 * count + 2] = 3 * count + 2;
                        count++;

                        Vertices[3 * count] = new Vector3((float)(q2.x + (q2.x - q3.x) * r1), (float)(q2.y + (q2.y - q3.y) * r1), 0);
                        Vertices[3 * count + 1] = new Vector3((float)(q0.x + (q0.x - q1.x) * r0), (float)(q0.y + (q0.y - q1.y) * r0), 0);
                        Vertices[3 * count + 2] = Nodes[Quads[id, 2]];
                        Faces[3 * count] = 3 * count;
                        Faces[3 * count + 1] = 3 * count + 1;
                        Faces[3 * count + 2] = 3 * count + 2;
                        count++;

                    }
                    if (flagsi == 14)
                    {
                        Vertices[3 * count] = Nodes[Quads[id, 3]];
                        Vertices[3 * count + 1] = Nodes[Quads[id, 2]];
                        Vertices[3 * count + 2] = Nodes[Quads[id, 1]];
                        Faces[3 * count] = 3 * count;
                        Faces[3 * count + 1] = 3 * count + 1;
                        Faces[3 * count + 2] = 3 * count + 2;
                        count++;

                        Vertices[3 * count] = new Vector3((float)(q0.x + (q0.x - q1.x) * r0), (float)(q0.y + (q0.y - q1.y) * r0), 0);
                        Vertices[3 * count + 1] = Nodes[Quads[id, 3]];
                        Vertices[3 * count + 2] = Nodes[Quads[id, 1]];
                        Faces[3 * count] = 3 * count;
                        Faces[3 * count + 1] = 3 * count + 1;
                        Faces[3 * count + 2] = 3 * count + 2;
                        count++;

                        Vertices[3 * count] = new Vector3((float)(q0.x + (q0.x - q1.x) * r0), (float)(q0.y + (q0.y - q1.y) * r0), 0);
                        Vertices[3 * count + 1] = Nodes[Quads[id, 1]];
                        Vertices[3 * count + 2] = new Vector3((float)(q2.x + (q2.x - q3.x) * r1), (float)(q2.y + (q2.y - q3.y) * r1), 0);
                        Faces[3 * count] = 3 * count;
                        Faces[3 * count + 1] = 3 * count + 1;
                        Faces[3 * count + 2] = 3 * count + 2;
                        count++;

                    }
                    if (flagsi == 7)
                    {
                        Vertices[3 * count] = Nodes[Quads[id, 0]];
                        Vertices[3 * count + 1] = Nodes[Quads[id, 2]];
                        Vertices[3 * count + 2] = Nodes[Quads[id, 1]];
                        Faces[3 * count] = 3 * count;
                        Faces[3 * count + 1] = 3 * count + 1;
                        Faces[3 * count + 2] = 3 * count + 2;
                        count++;

                        Vertices[3 * count] = new Vector3((float)(q0.x + (q0.x - q1.x) * r0), (float)(q0.y + (q0.y - q1.y) * r0), 0);
                        Vertices[3 * count + 1] = Nodes[Quads[id, 2]];
                        Vertices[3 * count + 2] = Nodes[Quads[id, 0]];
                        Faces[3 * count] = 3 * count;
                        Faces[3 * count + 1] = 3 * count + 1;
                        Faces[3 * count + 2] = 3 * count + 2;
                        count++;

                        Vertices[3 * count] = new Vector3((float)(q0.x + (q0.x - q1.x) * r0), (float)(q0.y + (q0.y - q1.y) * r0), 0);
                        Vertices[3 * count + 1] = new Vector3((float)(q2.x + (q2.x - q3.x) * r1), (float)(q2.y + (q2.y - q3.y) * r1), 0);
                        Vertices[3 * count + 2] = Nodes[Quads[id, 2]];
                        Faces[3 * count] = 3 * count;
                        Faces[3 * count + 1] = 3 * count + 1;
                        Faces[3 * count + 2] = 3 * count + 2;
                        count++;

                    }
                    if (flagsi == 11)
                    {
                        Vertices[3 * count] = Nodes[Quads[id, 3]];
                        Vertices[3 * count + 1] = Nodes[Quads[id, 1]];
                        Vertices[3 * count + 2] = Nodes[Quads[id, 0]];
                        Faces[3 * count] = 3 * count;
                        Faces[3 * count + 1] = 3 * count + 1;
                        Faces[3 * count + 2] = 3 * count + 2;
                        count++;

                        Vertices[3 * count] = new Vector3((float)(q0.x + (q0.x - q1.x) * r0), (float)(q0.y + (q0.y - q1.y) * r0), 0);
                        Vertices[3 * count + 1] = Nodes[Quads[id, 1]];
                        Vertices[3 * count + 2] = Nodes[Quads[id, 3]];
                        Faces[3 * count] = 3 * count;
                        Faces[3 * count + 1] = 3 * count + 1;
                        Faces[3 * count + 2] = 3 * count + 2;
                        count++;

                        Vertices[3 * count] = new Vector3((float)(q0.x + (q0.x - q1.x) * r0), (float)(q0.y + (q0.y - q1.y) * r0), 0);
                        Vertices[3 * count + 1] = new Vector3((float)(q2.x + (q2.x - q3.x) * r1), (float)(q2.y + (q2.y - q3.y) * r1), 0);
                        Vertices[3 * count + 2] = Nodes[Quads[id, 1]];
                        Faces[3 * count] = 3 * count;
                        Faces[3 * count + 1] = 3 * count + 1;
                        Faces[3 * count + 2] = 3 * count + 2;
                        count++;
                    }
                    // Saddle case: the two above-threshold corners are joined across the quad.
                    // Each Table row pair cuts away one below-threshold corner. For case 5, rows 0
                    // and 1 cut corner 3 and rows 2 and 3 cut corner 1.
                    if (flagsi == 5 || flagsi == 10)
                    {
                        Vertices[3 * count] = new Vector3((float)(q0.x + (q0.x - q1.x) * r0), (float)(q0.y + (q0.y - q1.y) * r0), 0);
                        Vertices[3 * count + 1] = q0;
                        Vertices[3 * count + 2] = new Vector3(q2.x + (float)((q2.x - q3.x) * r1), (float)(q2.y + (q2.y - q3.y) * r1), 0);
                        Faces[3 * count] = 3 * count;
                        Faces[3 * count + 1] = 3 * count + 1;
                        Faces[3 * count + 2] = 3 * count + 2;
                        count++;

                        Vertices[3 * count] = new Vector3((float)(q2.x + (q2.x - q3.x) * r1), (float)(q2.y + (q2.y - q3.y) * r1), 0);
                        Vertices[3 * count + 1] = q0;
                        Vertices[3 * count + 2] = q2;
                        Faces[3 * count] = 3 * count;
                        Faces[3 * count + 1] = 3 * count + 1;
                        Faces[3 * count + 2] = 3 * count + 2;
                        count++;
                        // The second cut uses Table rows 2 and 3 with the same point formula.
                        Vector3 q02 = Nodes[Quads[id, Table[flagsi][2, 0]]];
                        Vector3 q12 = Nodes[Quads[id, Table[flagsi][2, 1]]];
                        Vector3 q22 = Nodes[Quads[id, Table[flagsi][3, 0]]];
                        Vector3 q32 = Nodes[Quads[id, Table[flagsi][3, 1]]];
                        double r02 = LinearInterpolation(isovalue, Values[Quads[id, Table[flagsi][2, 0]]], Values[Quads[id, Table[flagsi][2, 1]]]);
                        double r12 = LinearInterpolation(isovalue, Values[Quads[id, Table[flagsi][3, 0]]], Values[Quads[id, Table[flagsi][3, 1]]]);
                        Vertices[3 * count] = new Vector3((float)(q02.x + (q02.x - q12.x) * r02), (float)(q02.y + (q02.y - q12.y) * r02), 0);
                        Vertices[3 * count + 1] = q02;
                        Vertices[3 * count + 2] = new Vector3((float)(q22.x + (q22.x - q32.x) * r12), (float)(q22.y + (q22.y - q32.y) * r12), 0);
                        Faces[3 * count] = 3 * count;
                        Faces[3 * count + 1] = 3 * count + 1;
                        Faces[3 * count + 2] = 3 * count + 2;
                        count++;

                        Vertices[3 * count] = new Vector3((float)(q22.x + (q22.x - q32.x) * r12), (float)(q22.y + (q22.y - q32.y) * r12), 0);
                        Vertices[3 * count + 1] = q02;
                        Vertices[3 * count + 2] = q22;
                        Faces[3 * count] = 3 * count;
                        Faces[3 * count + 1] = 3 * count + 1;
                        Faces[3 * count + 2] = 3 * count + 2;
                        count++;
                    }
                }
                // Full quad, including every solid element, split along the diagonal from corner 0
                // to corner 2.
                if (flagsi == 15)
                {
                    Vertices[3 * count] = Nodes[Quads[id, 0]];
                    Vertices[3 * count + 1] = Nodes[Quads[id, 2]];
                    Vertices[3 * count + 2] = Nodes[Quads[id, 1]];
                    Faces[3 * count] = 3 * count;
                    Faces[3 * count + 1] = 3 * count + 1;
                    Faces[3 * count + 2] = 3 * count + 2;
                    count++;

                    Vertices[3 * count] = Nodes[Quads[id, 3]];
                    Vertices[3 * count + 1] = Nodes[Quads[id, 2]];
                    Vertices[3 * count + 2] = Nodes[Quads[id, 0]];
                    Faces[3 * count] = 3 * count;
                    Faces[3 * count + 1] = 3 * count + 1;
                    Faces[3 * count + 2] = 3 * count + 2;
                    count++;
                }
            }
            // Runs only after all triangles are written, since it relies on unwritten slots still
            // holding their default 0.
            CompressData();
        }
    }

    /// <summary>
    /// Keeps the entries whose face index is non-zero, plus entry 0, which is a real index for the
    /// first triangle's first vertex. Any other 0 marks a slot no branch wrote. Survivors keep
    /// their order.
    /// </summary>
    void CompressData()//Discard the blank vertices and corresponding renumber faces
    {
        List<Vector3> vertices = new List<Vector3>();
        List<int> faces = new List<int>();
        for (int i = 0; i < Faces.Length; i++)
        {
            if (Faces[i] != 0 || i == 0)
            {
                vertices.Add(Vertices[i]);
                faces.Add(Faces[i]);
            }
        }
        Vertices = vertices.ToArray();
        Faces = faces.ToArray();
    }


    /// <summary>
    /// Returns the signed ratio that the callers use as q0 + (q0 - q1) * r. For v0 = 0.2, v1 = 0.8
    /// and iso = 0.5, r = 0.3 / -0.6 = -0.5, which places the point at the midpoint. For v0 = 0.4,
    /// v1 = 0.8 and iso = 0.5, r = -0.25, a quarter of the way from q0.
    /// </summary>
    private double LinearInterpolation(double iso, double v0, double v1)
    {
        return (iso - v0) / (v0 - v1);
    }
}

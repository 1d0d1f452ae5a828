/*
 * Static helpers that build and measure the flat grid meshes the solutions draw on. Vertices lie
 * column by column, with vertex (x, y) at index x * (nely + 1) + y, and GenQuads, GenFaces and
 * Solution's triangle code all index that layout. GetMeshSize picks a square cell size that fits
 * the grid in mapmeshObj's scale, and GenMesh and GenMeshwithUV repeat its test to center the
 * grid. WeldVertices merges near-coincident points through a KD-tree search.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;

public class MeshMethods
{
    public static Mesh WeldVertices(Mesh mesh, double tolerance = 1.0e-8)
    {
        Mesh newMesh = new Mesh();
        List<int> newVert = new List<int>();

        // Holds, for each old vertex, the index of the welded vertex it merges into; the triangle
        // indices are remapped through it below.
        int[] newTriangles = new int[mesh.vertexCount];
        var tree = new KDTree.KDTree<int>(3);
        for (int i = 0; i < mesh.vertexCount; i++)
        {
            tree.AddPoint(new[] { mesh.vertices[i].x, mesh.vertices[i].y, 0.0 }, i);
        }
        var sets = KDTreeMultiSearch(mesh.vertices, tree, tolerance);
        var indicVisited = new bool[mesh.vertexCount];
        int counter = 0;
        for (int i = 0; i < sets.Length; i++)
        {
            // A group is kept once, under its lowest index: vertices 0 to 3 with 1 and 2
            // coinciding give sets {0}, {1,2}, {1,2}, {3}; i = 0 becomes 0, i = 1 maps 1 and 2 to
            // 1, i = 2 is skipped, and i = 3 becomes 2.
            int lowestIndex = sets[i].Min();
            if (indicVisited[lowestIndex]) continue;
            indicVisited[lowestIndex] = true;
            newVert.Add(i);
            for (int j = 0; j < sets[i].Count; j++)
            {
                newTriangles[sets[i][j]] = counter;
            }
            counter++;
        }

        Vector3[] weldedVertices = new Vector3[newVert.Count];
        for (int i = 0; i < newVert.Count; i++)
        {
            weldedVertices[i] = mesh.vertices[newVert[i]];
        }
        int[] correctedTriangles = new int[mesh.triangles.Length];
        for (int i = 0; i < mesh.triangles.Length; i++)
        {
            correctedTriangles[i] = newTriangles[mesh.triangles[i]];
        }
        newMesh.vertices = weldedVertices;
        newMesh.triangles = correctedTriangles;

        return newMesh;
    }

    static List<int>[] KDTreeMultiSearch(Vector3[] pts, KDTree.KDTree<int> tree, double radius, int maxReturned = 128)
    {
        List<int>[] indices = new List<int>[pts.Length];
        // Ranges hold pts.Length / ProcessorCount * 2 points, rounded up, so 1000 points on 8
        // processors give ranges of 250; each index is written by one range only, so the array
        // needs no lock.
        System.Threading.Tasks.Parallel.ForEach(System.Collections.Concurrent.Partitioner.Create(0, pts.Length, (int)Math.Ceiling(pts.Length / (double)Environment.ProcessorCount * 2)), (rng, loopState) =>
        {
            for (int i = rng.Item1; i < rng.Item2; i++)
            {
                Vector3 pt = pts[i];
                // The radius is squared before it is passed as the distance limit, and each set
                // holds at most maxReturned points.
                indices[i] = tree.NearestNeighbors(new[] { pt.x, pt.y, pt.z }, maxReturned, radius * radius).ToList();
            }
        });
        return indices;
    }

    public static float GetMeshSize(int nelx, int nely, GameObject mapmeshObj)
    {
        // Fits the width when the grid is wider than tall and its height at that size stays under
        // the scale's y; otherwise fits the height. With scale 10 by 4 and 20 by 5 elements, 5 *
        // 10 / 20 = 2.5 < 4, so the size is 0.5.
        if (nelx > nely && nely * mapmeshObj.transform.localScale.x / nelx < mapmeshObj.transform.localScale.y) return mapmeshObj.transform.localScale.x / nelx;
        else return mapmeshObj.transform.localScale.y / nely;
    }

    public static int[,] GenQuads(int nelx, int nely)
    {
        int[,] quads = new int[nelx * nely, 4];

        System.Threading.Tasks.Parallel.For(0, nelx, i =>
        {
            for (int j = 0; j < nely; j++)
            {
                // Corners run (i, j), (i+1, j), (i+1, j+1), (i, j+1); with nely = 2, quad 2 (i =
                // 1, j = 0) gets vertices 3, 6, 7, 4. Each column writes its own rows, so the
                // parallel loop needs no lock.
                quads[i * nely + j, 0] = i * (nely + 1) + j;
                quads[i * nely + j, 1] = (i + 1) * (nely + 1) + j;
                quads[i * nely + j, 2] = (i + 1) * (nely + 1) + j + 1;
                quads[i * nely + j, 3] = i * (nely + 1) + j + 1;
            }
        });

        return quads;
    }

    public static Mesh GenMeshwithUV(int nelx, int nely, GameObject mapmeshObj, float meshsize)
    {
        Mesh mesh = new Mesh();
        Vector3 startPt = mapmeshObj.transform.position - mapmeshObj.transform.localScale * 0.5f;

        if (nelx > nely && nely * meshsize < mapmeshObj.transform.localScale.y) startPt = new Vector3(startPt.x, startPt.y + (mapmeshObj.transform.localScale.y - nely * meshsize) * 0.5f, 0);
        else startPt = new Vector3(startPt.x + (mapmeshObj.transform.localScale.x - nelx * meshsize) * 0.5f, startPt.y, 0);
        Vector3[] vertices = new Vector3[(nelx + 1) * (nely + 1)];
        Vector2[] uv = new Vector2[vertices.Length];
        Vector3[] normals = new Vector3[vertices.Length];
        System.Threading.Tasks.Parallel.For(0, nelx + 1, x =>
        {
            for (int y = 0; y < nely + 1; y++)
            {
                vertices[x * (nely + 1) + y] = startPt + new Vector3(x * meshsize, y * meshsize);
                uv[x * (nely + 1) + y] = new Vector2((float)x / nelx, (float)y / nely);
                normals[x * (nely + 1) + y] = new Vector3(0, 0, -1);
            }
        });
        mesh.vertices = vertices;
        mesh.triangles = GenFaces(nelx, nely);
        mesh.uv = uv;
        mesh.normals = normals;
        return mesh;
    }

    public static Mesh GenMesh(int nelx, int nely, GameObject mapmeshObj, float meshsize, bool designMesh = false)
    {
        Mesh mesh = new Mesh();
        Vector3 startPt = mapmeshObj.transform.position - mapmeshObj.transform.localScale * 0.5f;

        // The same test as GetMeshSize picks the fitted axis, and half the unused length on the
        // other axis is added to center the grid, with z set to 0; scale 10 by 4 with 20 by 5
        // cells of 0.5 leaves 1.5 of height, so the grid starts 0.75 higher.
        if (nelx > nely && nely * meshsize < mapmeshObj.transform.localScale.y) startPt = new Vector3(startPt.x, startPt.y + (mapmeshObj.transform.localScale.y - nely * meshsize) * 0.5f, 0);
        else startPt = new Vector3(startPt.x + (mapmeshObj.transform.localScale.x - nelx * meshsize) * 0.5f, startPt.y, 0);
        var vertices = GenVertices(nelx, nely, meshsize, startPt);

        mesh.vertices = vertices;
        // Design meshes get vertices only; Solution supplies their triangles later.
        if (!designMesh) mesh.triangles = GenFaces(nelx, nely);
        return mesh;
    }

    static Vector3[] GenVertices(int xCount, int yCount, double size, Vector3 startPt)
    {
        Vector3[] mesh0 = new Vector3[(xCount + 1) * (yCount + 1)];
        for (int i = 0; i < xCount + 1; i++)
        {
            for (int j = 0; j < yCount + 1; j++)
            {
                mesh0[i * (yCount + 1) + j] = startPt + new Vector3((float)(i * size), (float)(j * size));
            }
        }
        return mesh0;
    }

    static int[] GenFaces(int xCount, int yCount)
    {
        int[] mesh0 = new int[xCount * yCount * 6];

        for (int i = 0; i < xCount; i++)
        {
            for (int j = 0; j < yCount; j++)
            {
                // Each cell makes two triangles, (i+1, j+1), (i+1, j), (i, j) and (i, j+1), (i+1,
                // j+1), (i, j), sharing the diagonal from (i, j) to (i+1, j+1); both wind the same
                // way.
                mesh0[(i * yCount + j) * 6 + 0] = (i + 1) * (yCount + 1) + (j + 1);
                mesh0[(i * yCount + j) * 6 + 1] = (i + 1) * (yCount + 1) + j;
                mesh0[(i * yCount + j) * 6 + 2] = i * (yCount + 1) + j;
                mesh0[(i * yCount + j) * 6 + 3] = i * (yCount + 1) + (j + 1);
                mesh0[(i * yCount + j) * 6 + 4] = (i + 1) * (yCount + 1) + (j + 1);
                mesh0[(i * yCount + j) * 6 + 5] = i * (yCount + 1) + j;
            }
        }
        return mesh0;
    }

    public static double GetMeshArea(Vector3[] vertices, int[] triangles)
    {
        double[] areas = new double[triangles.Length / 3];
        System.Threading.Tasks.Parallel.For(0, triangles.Length / 3, i =>
        {
            areas[i] = TriangularArea(vertices[triangles[i * 3]], vertices[triangles[i * 3 + 1]], vertices[triangles[i * 3 + 2]]);
        });

        return areas.Sum();
    }

    public static float TriangularArea(Vector3 a, Vector3 b, Vector3 c)
    {
        // Half the length of the cross product: (0,0), (1,0), (0,1) gives 0.5.
        return Vector3.Cross(b - a, c - a).magnitude / 2f;
    }
}

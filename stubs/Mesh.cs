// Stand-in for UnityEngine.Mesh: vertex, triangle, uv and normal arrays with bounds taken from the
// vertices. As in Unity, the arrays are copied in when set and copied out when read.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] vertexData = Array.Empty<Vector3>();
        int[] triangleData = Array.Empty<int>();
        Vector2[] uvData = Array.Empty<Vector2>();
        Vector3[] normalData = Array.Empty<Vector3>();

        public Vector3[] vertices
        {
            get { return (Vector3[])vertexData.Clone(); }
            set
            {
                vertexData = Copy(value);
                bounds = BoundsOf(vertexData);
            }
        }

        public int[] triangles
        {
            get { return (int[])triangleData.Clone(); }
            set { triangleData = Copy(value); }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])uvData.Clone(); }
            set { uvData = Copy(value); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])normalData.Clone(); }
            set { normalData = Copy(value); }
        }

        public int vertexCount => vertexData.Length;

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        /// <summary>The box around the vertices, recomputed whenever they are set (zero size at the origin when there are none).</summary>
        public Bounds bounds { get; private set; }

        static T[] Copy<T>(T[] source)
        {
            return source == null ? Array.Empty<T>() : (T[])source.Clone();
        }

        static Bounds BoundsOf(Vector3[] points)
        {
            if (points.Length == 0)
            {
                return default;
            }
            Vector3 min = points[0];
            Vector3 max = points[0];
            foreach (Vector3 p in points)
            {
                min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            }
            return new Bounds(min, max);
        }
    }
}

// Stand-in for the Unity engine (UnityEngine): rays against the triangles of MeshColliders, and the
// tests that find the objects under the mouse, 3D and 2D apart. Rotation is ignored; scale then
// position, parents included.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Rays are tested against every triangle of each active MeshCollider in turn, with a shared
    /// best distance that shrinks as nearer hits are found, so the last hit filled in is the
    /// nearest overall; mouse picking reuses that cast for 3D and checks a box around each
    /// transform for 2D.
    /// </summary>
    public struct Ray
    {
        /// <summary>
        /// The direction is stored as given, whereas Unity's Ray constructor normalizes it; Cast
        /// normalizes its own copy, so reported distances are still measured along a unit
        /// direction.
        /// </summary>
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction;
        }

        public Vector3 origin { get; set; }

        public Vector3 direction { get; set; }
    }

    public struct RaycastHit
    {
        public Transform transform { get; internal set; }

        public int triangleIndex { get; internal set; }

        public Vector3 point { get; internal set; }

        public float distance { get; internal set; }

        public Vector2 textureCoord { get; internal set; }
    }

    public static class Physics
    {
        const double Eps = 1e-6;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo)
        {
            return Cast(origin, direction, float.PositiveInfinity, out hitInfo);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            return Cast(ray.origin, ray.direction, maxDistance, out hitInfo);
        }

        /// <summary>Nothing to bake: rays read the mesh directly.</summary>
        public static void BakeMesh(int meshID, bool convex)
        {
        }

        /// <summary>The nearest hit on any triangle of an active MeshCollider within maxDistance.</summary>
        static bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hitInfo)
        {
            hitInfo = default(RaycastHit);
            double[] o = { origin.x, origin.y, origin.z };
            double[] d = { direction.x, direction.y, direction.z };
            double length = Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]);
            if (length == 0)
            {
                return false;
            }
            for (int k = 0; k < 3; k++)
            {
                d[k] /= length;
            }
            bool found = false;
            double best = maxDistance;
            foreach (GameObject go in Engine.Objects)
            {
                if (!go.activeInHierarchy || go.destroyed)
                {
                    continue;
                }
                foreach (Component c in go.components.ToArray())
                {
                    if (c is MeshCollider collider && !c.destroyed && collider.sharedMesh != null)
                    {
                        found |= HitMesh(collider, o, d, ref best, ref hitInfo);
                    }
                }
            }
            return found;
        }

        /// <summary>Tests one collider; on a hit nearer than best, fills hit and lowers best.</summary>
        static bool HitMesh(MeshCollider collider, double[] o, double[] d, ref double best, ref RaycastHit hit)
        {
            Mesh mesh = collider.sharedMesh;
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            if (vertices == null || triangles == null || vertices.Length == 0)
            {
                return false;
            }

            // Without rotation a transform chain is world = position + lossyScale * local.
            Vector3 pos = collider.transform.position;
            Vector3 scale = collider.transform.lossyScale;
            var w = new double[vertices.Length * 3];
            for (int i = 0; i < vertices.Length; i++)
            {
                w[3 * i] = pos.x + (double)scale.x * vertices[i].x;
                w[3 * i + 1] = pos.y + (double)scale.y * vertices[i].y;
                w[3 * i + 2] = pos.z + (double)scale.z * vertices[i].z;
            }

            bool found = false;
            double bu = 0;
            double bv = 0;
            int bestTriangle = -1;
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                int a = 3 * triangles[t];
                int b = 3 * triangles[t + 1];
                int c = 3 * triangles[t + 2];
                double e1x = w[b] - w[a], e1y = w[b + 1] - w[a + 1], e1z = w[b + 2] - w[a + 2];
                double e2x = w[c] - w[a], e2y = w[c + 1] - w[a + 1], e2z = w[c + 2] - w[a + 2];
                double px = d[1] * e2z - d[2] * e2y, py = d[2] * e2x - d[0] * e2z, pz = d[0] * e2y - d[1] * e2x;
                double det = e1x * px + e1y * py + e1z * pz;
                // Both faces of a triangle can be hit here, since only a near-zero determinant is
                // skipped, unlike Unity, which by default ignores the back faces of mesh
                // colliders.
                if (Math.Abs(det) < 1e-12)
                {
                    continue;
                }
                double inv = 1 / det;
                double sx = o[0] - w[a], sy = o[1] - w[a + 1], sz = o[2] - w[a + 2];
                double u = (sx * px + sy * py + sz * pz) * inv;
                if (u < -Eps || u > 1 + Eps)
                {
                    continue;
                }
                double qx = sy * e1z - sz * e1y, qy = sz * e1x - sx * e1z, qz = sx * e1y - sy * e1x;
                double v = (d[0] * qx + d[1] * qy + d[2] * qz) * inv;
                if (v < -Eps || u + v > 1 + Eps)
                {
                    continue;
                }
                double dist = (e2x * qx + e2y * qy + e2z * qz) * inv;
                if (dist < 0 || dist > best || (found && dist >= best))
                {
                    continue;
                }
                found = true;
                best = dist;
                bestTriangle = t / 3;
                bu = u;
                bv = v;
            }
            if (!found)
            {
                return false;
            }

            int i0 = triangles[3 * bestTriangle];
            int i1 = triangles[3 * bestTriangle + 1];
            int i2 = triangles[3 * bestTriangle + 2];
            double w0 = 1 - bu - bv;
            Vector2[] uv = mesh.uv;
            Vector2 texture = new Vector2(0, 0);
            if (uv != null && uv.Length == vertices.Length)
            {
                texture = new Vector2(
                    (float)(w0 * uv[i0].x + bu * uv[i1].x + bv * uv[i2].x),
                    (float)(w0 * uv[i0].y + bu * uv[i1].y + bv * uv[i2].y));
            }
            hit.transform = collider.transform;
            hit.triangleIndex = bestTriangle;
            hit.distance = (float)best;
            hit.point = new Vector3((float)(o[0] + d[0] * best), (float)(o[1] + d[1] * best), (float)(o[2] + d[2] * best));
            hit.textureCoord = texture;
            return true;
        }

        /// <summary>
        /// Under the mouse, as Unity tracks the two apart: the nearest MeshCollider hit by the mouse
        /// ray ([0]) and the nearest BoxCollider2D whose box holds the mouse's world point ([1]).
        /// </summary>
        internal static GameObject[] ObjectsUnderMouse()
        {
            var under = new GameObject[2];
            Camera cam = Camera.main;
            if (cam == null)
            {
                return under;
            }
            Ray ray = cam.ScreenPointToRay(Input.mousePosition);
            if (Cast(ray.origin, ray.direction, float.PositiveInfinity, out RaycastHit hit))
            {
                under[0] = hit.transform.gameObject;
            }
            Vector3 m = ray.origin;
            double nearest = double.PositiveInfinity;
            foreach (GameObject go in Engine.Objects)
            {
                if (!go.activeInHierarchy || go.destroyed)
                {
                    continue;
                }
                BoxCollider2D box = go.GetComponent<BoxCollider2D>();
                if (box == null || !box.enabled)
                {
                    continue;
                }
                Vector3 p = go.transform.position;
                Vector3 s = go.transform.lossyScale;
                double depth = p.z - m.z;
                // The 2D box is the transform's lossy scale centred on its position; the
                // collider's own size and offset are not read, whereas Unity's BoxCollider2D shape
                // uses them.
                if (Math.Abs(m.x - p.x) <= Math.Abs(s.x) / 2 && Math.Abs(m.y - p.y) <= Math.Abs(s.y) / 2 && depth >= 0 && depth < nearest)
                {
                    under[1] = go;
                    nearest = depth;
                }
            }
            return under;
        }
    }
}

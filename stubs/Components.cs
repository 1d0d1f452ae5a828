// Stand-in for the Unity engine (UnityEngine): the built-in components the scripts use (mesh
// filter and renderer, colliders, animator, orthographic camera). Nothing is drawn.
namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        /// <summary>One mesh: mesh and sharedMesh are the same reference here.</summary>
        public Mesh mesh { get; set; }

        public Mesh sharedMesh
        {
            get { return mesh; }
            set { mesh = value; }
        }
    }

    public sealed class Material : Object
    {
        internal Material()
        {
        }

        public Texture mainTexture { get; set; }
    }

    public class Renderer : Component
    {
        Material ownMaterial;

        public bool enabled { get; set; } = true;

        public int sortingOrder { get; set; }

        public string sortingLayerName { get; set; } = "Default";

        public Material material
        {
            get { return ownMaterial ??= new Material(); }
            set { ownMaterial = value; }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    /// <summary>Physics.Raycast and the mouse-over test hit the triangles of sharedMesh.</summary>
    public sealed class MeshCollider : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>A unit box scaled and placed by its transform; only the mouse-over test sees it.</summary>
    public sealed class BoxCollider2D : Behaviour
    {
    }

    /// <summary>Plays nothing; remembers the last state asked for.</summary>
    public sealed class Animator : Behaviour
    {
        public string lastState { get; private set; }

        public void Play(string stateName)
        {
            lastState = stateName;
        }
    }

    /// <summary>
    /// Orthographic, looking along +z; screen pixels have (0, 0) at the bottom left and the screen's
    /// height spans 2 * orthographicSize world units.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 5;

        /// <summary>The first active, enabled camera of the scene.</summary>
        public static Camera main
        {
            get
            {
                foreach (GameObject go in Engine.Objects)
                {
                    Camera cam = go.GetComponent<Camera>();
                    if (cam != null && cam.enabled && go.activeInHierarchy)
                    {
                        return cam;
                    }
                }
                return null;
            }
        }

        float PixelsPerUnit => Screen.height / (2f * orthographicSize);

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 cam = transform.position;
            float ppu = PixelsPerUnit;
            return new Vector3(
                cam.x + (position.x - Screen.width / 2f) / ppu,
                cam.y + (position.y - Screen.height / 2f) / ppu,
                cam.z + position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 cam = transform.position;
            float ppu = PixelsPerUnit;
            return new Vector3(
                (position.x - cam.x) * ppu + Screen.width / 2f,
                (position.y - cam.y) * ppu + Screen.height / 2f,
                position.z - cam.z);
        }

        /// <summary>From the world point under the pixel on the camera plane, along +z.</summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector3 p = ScreenToWorldPoint(new Vector3(position.x, position.y, 0));
            return new Ray(p, new Vector3(0, 0, 1));
        }
    }
}

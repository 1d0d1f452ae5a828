/*
 * Builds a flat rectangle over a given mesh's bounds and shows it at a set sorting order. The
 * renderer stays hidden until CreateMaskMesh enables it. If that method runs before this object's
 * Start, Start hides the renderer again.
 */
using UnityEngine;

public class MaskMesh : MonoBehaviour
{
    public int sortingOrder = 5;
    Mesh maskMesh;
    void Start()
    {
        this.GetComponent<MeshRenderer>().enabled = false;
    }

    public void CreateMaskMesh(Mesh dispMesh) {
        maskMesh = new Mesh();

        Vector3[] vertices = {
            new Vector3(dispMesh.bounds.min.x,dispMesh.bounds.min.y,0),//0----1
            new Vector3(dispMesh.bounds.min.x,dispMesh.bounds.max.y,0),//|    |
            new Vector3(dispMesh.bounds.max.x,dispMesh.bounds.max.y,0),//|    |
            new Vector3(dispMesh.bounds.max.x,dispMesh.bounds.min.y,0) //3----2
         };

        int[] triangles = {
            0, 1, 2,
            0, 2, 3
         };

        maskMesh.vertices = vertices;
        maskMesh.triangles = triangles;
        maskMesh.name = "MaskMesh";
        this.GetComponent<MeshFilter>().mesh = maskMesh;
        this.GetComponent<MeshRenderer>().sortingLayerName = "Default";
        this.GetComponent<MeshRenderer>().sortingOrder = sortingOrder;
        this.GetComponent<MeshRenderer>().enabled = true;
    }
}

/*
 * Hides its own mesh renderer in Start and applies the sorting order set in the inspector.
 */
using UnityEngine;

public class MapMesh : MonoBehaviour
{
    public int sortingOrder;
    void Start()
    {
        this.GetComponent<MeshRenderer>().enabled = false;
        this.GetComponent<MeshRenderer>().sortingOrder = sortingOrder;
    }
}

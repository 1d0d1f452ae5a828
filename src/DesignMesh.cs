/*
 * Shows one solution's optimized design: each frame it follows the status of the Solution on
 * solutionObj, clearing the mesh on Reset and showing solution.designMesh while running or
 * stopped.
 */
using UnityEngine;

public class DesignMesh : MonoBehaviour
{
    public GameObject solutionObj;
    Solution solution;
    BESOManager besoManager;
    MeshFilter meshFilter;
    public GameObject mapmeshObj;
    public int sortingOrder = 2;

    private void Start()
    {
        besoManager = GameObject.Find("BESOManager").GetComponent<BESOManager>();
        solution = solutionObj.GetComponent<Solution>();
        meshFilter = GetComponent<MeshFilter>();
        GetComponent<MeshRenderer>().sortingOrder = sortingOrder;
    }

    private void Update()
    {
        // Score, and any status without a case such as Pause or Save, keeps whatever mesh was
        // assigned last.
        switch (solution.status)
        {
            case BESOStatus.Reset:
                meshFilter.mesh = null;
                break;
            case BESOStatus.Run:
                meshFilter.mesh = solution.designMesh;
                break;
            case BESOStatus.Stop:
                meshFilter.mesh = solution.designMesh;
                break;
            case BESOStatus.Score:
                break;
        }
    }
}

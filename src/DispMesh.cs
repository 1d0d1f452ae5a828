/*
 * Builds a full grid mesh over mapmeshObj for one solution and uses it both as the drawn backdrop
 * and as the mouse collider. Hovering shows the solution's name and info labels and a mask built
 * from the grid. While the pointer stays over it, the info text is refreshed every frame from the
 * solution's optimizer, and leaving hides the labels and mask again. On the solution's Reset the
 * grid is rebuilt from the manager's current element counts.
 */
using UnityEngine;
using TMPro;
using System;

public class DispMesh : MonoBehaviour
{
    Solution solution;
    public GameObject solutionObject;
    BESOManager besoManager;
    GameManager gameManager;
    MeshFilter meshFilter;
    Mesh dispMesh;
    float meshsize;
    public GameObject mapmeshObj;
    public GameObject maskMesh;
    public GameObject solName;
    public GameObject solInfo;
    public int sortingOrder = 1;
    public float scale = 1.1f;
    public bool mouseEnter, mouseDown;

    private void Start()
    {
        besoManager = GameObject.Find("BESOManager").GetComponent<BESOManager>();
        gameManager = GameObject.Find("GameManager").GetComponent<GameManager>();
        meshFilter = GetComponent<MeshFilter>();
        solution = solutionObject.GetComponent<Solution>();
        meshsize = MeshMethods.GetMeshSize(besoManager.nelx, besoManager.nely, mapmeshObj);
        // GenMesh is called without its designMesh flag, so the grid gets two triangles per
        // element and can serve as a collider.
        dispMesh = MeshMethods.GenMesh(besoManager.nelx, besoManager.nely, mapmeshObj, meshsize);
        dispMesh.name = "DispMesh" + solution.ID.ToString();
        meshFilter.mesh = dispMesh;
        GetComponent<MeshRenderer>().sortingOrder = sortingOrder;
        solName.GetComponent<MeshRenderer>().enabled = false;
        solInfo.GetComponent<MeshRenderer>().enabled = false;
        // The collider shares the rendered mesh, so hover hits match the drawn grid.
        GetComponent<MeshCollider>().sharedMesh = dispMesh;
    }
    private void Update()
    {
        switch (solution.status)
        {
            case BESOStatus.Reset:
                // This runs on every frame while the status stays Reset, so a new mesh and
                // collider are built each frame until the status changes; the mesh before is
                // destroyed.
                Reset();
                break;
            case BESOStatus.Run:
                break;
            case BESOStatus.Stop:
                break;
            case BESOStatus.Score:
                break;
        }
        // The values come from the optimizer that Solution runs on a background task, so each
        // frame shows whatever it wrote last; compliance, volume and change are rounded to three
        // decimals.
        if (mouseEnter)
        {
            solInfo.GetComponent<TextMeshPro>().text = "Iteration: " + solution._BESO.iter.ToString()
                                     + "\nCompliance: " + Math.Round(solution._BESO.Compliance, 3).ToString()
                                     + "\nVolume fraction: " + Math.Round(solution._BESO.vol, 3).ToString()
                                     + "\nChange: " + Math.Round(solution._BESO.delta, 3).ToString()
                                     + "\nRandom Seed: " + solution._BESO.Seed.ToString();
        }
    }
    void Reset()
    {
        Destroy(dispMesh);
        meshsize = MeshMethods.GetMeshSize(besoManager.nelx, besoManager.nely, mapmeshObj);
        dispMesh = MeshMethods.GenMesh(besoManager.nelx, besoManager.nely, mapmeshObj, meshsize);
        dispMesh.name = "DispMesh" + solution.ID.ToString();
        meshFilter.mesh = dispMesh;
        GetComponent<MeshCollider>().sharedMesh = dispMesh;
    }
    private void OnMouseEnter()
    {
        // While the game manager locks solutions, neither handler changes anything, so the labels,
        // the mask and mouseEnter keep the state they had when the lock began.
        if (!gameManager.lockSolutions)
        {
            solName.GetComponent<MeshRenderer>().enabled = true;
            solInfo.GetComponent<MeshRenderer>().enabled = true;
            maskMesh.GetComponent<MaskMesh>().CreateMaskMesh(dispMesh);
            mouseEnter = true;
        }
    }

    private void OnMouseExit()
    {
        if (!gameManager.lockSolutions)
        {
            solName.GetComponent<MeshRenderer>().enabled = false;
            solInfo.GetComponent<MeshRenderer>().enabled = false;
            maskMesh.GetComponent<MeshRenderer>().enabled = false;
            mouseEnter = false;
        }
    }
}

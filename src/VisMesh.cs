using System;
using TMPro;
using UnityEngine;

/// <summary>
/// Shows one solution as a mesh built on the map mesh grid, and shows its figures while the mouse
/// is over it.
/// </summary>
public class VisMesh : MonoBehaviour
{    
    private Solution solution;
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

    public bool mouseEnter;
    public bool mouseDown;

    // Start is called before the first frame update
    void Start()
    {
        // Both objects are looked up by name. If either is missing, Find returns null and
        // GetComponent throws.
        besoManager = GameObject.Find("BESOManager").GetComponent<BESOManager>();
        gameManager = GameObject.Find("GameManager").GetComponent<GameManager>();
        meshFilter = GetComponent<MeshFilter>();
        solution = solutionObject.GetComponent<Solution>();

        //use map mesh as datum to create the new mesh for each solution
        meshsize = MeshMethods.GetMeshSize(besoManager.nelx, besoManager.nely, mapmeshObj);     
        dispMesh = MeshMethods.GenMesh(besoManager.nelx, besoManager.nely, mapmeshObj, meshsize, false);
        // The solution ID keeps each display mesh's name distinct.
        dispMesh.name = "DispMesh" + solution.ID.ToString();
        meshFilter.mesh = dispMesh;                        
        GetComponent<MeshRenderer>().sortingOrder = sortingOrder;

        //set the name and info false, and will be turned on when the mouse is over the mesh
        solName.GetComponent<MeshRenderer>().enabled = false;
        solInfo.GetComponent<MeshRenderer>().enabled = false;

        // The collider needs the displayed mesh so that OnMouseEnter and OnMouseExit follow its
        // shape.
        GetComponent<MeshCollider>().sharedMesh = dispMesh;
    }

    // Update is called once per frame
    void Update()
    {
        // This runs every frame, so while the status stays Reset a new mesh is built on each
        // frame and the one before is destroyed.
        switch (solution.status)
        {
            case BESOStatus.Reset:
                Reset();
                break;

                case BESOStatus.Run:
                break;

            case BESOStatus.Stop:
                break;

            case BESOStatus.Score:
                break;
        }

        // The text is rebuilt every frame while hovered so the figures follow the running
        // optimisation. Values are rounded to three decimals.
        if(mouseEnter)
        {
            solInfo.GetComponent<TextMeshPro>().text = "Iteration: " + solution._BESO.iter.ToString() + "\n"
                                                    + "Compliance: " + Math.Round(solution._BESO.Compliance,3).ToString() + "\n"
                                                    + "Volume fraction: " + Math.Round(solution._BESO.vol,3).ToString() + "\n"
                                                    + "Change: "+ Math.Round(solution._BESO.delta,3).ToString() + "\n"
                                                    + "Random Seed: "+ solution._BESO.Seed;
                                                    
        }
    }

    /// <summary>
    /// The collider is reassigned too, otherwise hovering would still test the old mesh.
    /// </summary>
    void Reset()
    {
        Destroy(dispMesh);
        meshsize = MeshMethods.GetMeshSize(besoManager.nelx, besoManager.nely, mapmeshObj);
        dispMesh = MeshMethods.GenMesh(besoManager.nelx, besoManager.nely, mapmeshObj, meshsize, false);
        dispMesh.name = "DispMesh" + solution.ID.ToString();
        meshFilter.mesh = dispMesh;
        GetComponent<MeshCollider>().sharedMesh = dispMesh;
    }

    void OnMouseEnter()
    {
        // While solutions are locked, hovering changes nothing.
        if(!gameManager.lockSolutions)
        {
            //highlight the name and info, and turn the mask on
            solName.GetComponent<MeshRenderer>().enabled = true;
            solInfo.GetComponent<MeshRenderer>().enabled = true;  
            // The mask is built from the current dispMesh, so it follows the latest Reset.
            maskMesh.GetComponent<MaskMesh>().CreateMaskMesh(dispMesh);
                    
            mouseEnter = true;
        }
    }

    void OnMouseExit()
    {
        if(!gameManager.lockSolutions)
        {
            //turn off the name, info and mask
            solName.GetComponent<MeshRenderer>().enabled = false;
            solInfo.GetComponent<MeshRenderer>().enabled = false; 
            // Only the mask's renderer is hidden here.
            maskMesh.GetComponent<MeshRenderer>().enabled = false;

            mouseEnter = false;
        }
    }
}

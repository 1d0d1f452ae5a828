/*
 * Shows a preview of the mesh at the current resolution whenever GameManager.res_changed is
 * raised, and hides it again after three seconds without a new change. Update consumes the flag,
 * rebuilds the mesh through MeshMethods from BESOManager's nelx and nely, and restarts the
 * countdown.
 */
using UnityEngine;

public class PreviewMeshManager : MonoBehaviour
{
    [Header("Object")]
    public GameObject previewMeshPanel;
    public GameObject previewMeshObj;
    public int sortingOrder = 4;

    [Header("Managers")]
    public GameManager gameManager;
    public BESOManager besoManager;
    public ParametersManager parametersManager;

    [Header("MappingMesh")]
    public GameObject mapmeshObj;

    float timer = 3f;

    [HideInInspector]
    public Mesh mesh;

    float meshsize;

    MeshFilter meshFilter;
    
    // Start is called before the first frame update
    void Start()
    {
        meshFilter = previewMeshObj.GetComponent<MeshFilter>();

        // Placing the renderer in the "UI" sorting layer at sortingOrder makes the mesh draw in
        // order with the interface.
        previewMeshObj.GetComponent<MeshRenderer>().sortingOrder = sortingOrder;
        previewMeshObj.GetComponent<MeshRenderer>().sortingLayerName = "UI";

        //in order to sure all cubes that from current mapmesh object are activate to avoid that reference lost
        previewMeshPanel.SetActive(false);


    }

    // Update is called once per frame
    void Update()
    {
        if (gameManager.res_changed)
        {
            if (!previewMeshPanel.activeSelf)
            {
                previewMeshPanel.SetActive(true);
            }

            SettingMesh();


            gameManager.res_changed = false;
            // Restarting at 3 means the panel hides three seconds after the last change. For
            // example, two changes 2 s apart keep it up for about 5 s.
            timer = 3;
        }
        else
        {
            if (previewMeshPanel.activeSelf)
            {
                timer -= Time.deltaTime;
                if (timer <= 0)
                {
                    previewMeshPanel.SetActive(false);
                    timer = 3;
                }
            }
            
        }
    }

    public void SettingMesh()
    {
        meshsize = MeshMethods.GetMeshSize(besoManager.nelx, besoManager.nely, mapmeshObj);

        mesh = MeshMethods.GenMesh(besoManager.nelx, besoManager.nely, mapmeshObj, meshsize, false);

        meshFilter.mesh = mesh;
    }
}

/*
 * Support marker that, when right-clicked under the pointer, destroys itself and passes its vertex
 * id and type to BCMesh by setting remove, so RightClickEvent drops the support. The BCMesh
 * component is found by object name in Start; if none is found, the marker ignores the mouse.
 */
using UnityEngine;

public class SupportObj : MonoBehaviour
{
    bool mouseEnter;
    BCMesh bcMesh;

    public int id = -1;
    /// <summary>
    /// Set on each prefab: 0 fixed, 1 x-roller, 2 y-roller, matching RightClickEvent.
    /// </summary>
    public int type;
    void Start()
    {
        GameObject bcmesh = GameObject.Find("BCMesh");
        if(bcmesh != null){
            bcMesh = bcmesh.GetComponent<BCMesh>();
        }
    }

    void Update()
    {
        if(bcMesh != null){
            if(mouseEnter){
                // フラグ判定
                if (Input.GetMouseButtonDown(1)) {
                    // 右クリック
                    Destroy(this.gameObject);
                    bcMesh.remove = true;
                    bcMesh.curID = id;
                    bcMesh.cur_type = type;
                }
            }
        }
    }
    void OnMouseEnter() {
        if(bcMesh != null){
            mouseEnter = true;
        }
    }
    void OnMouseExit() {
        if(bcMesh != null){
            mouseEnter = false;
        }
    }
}

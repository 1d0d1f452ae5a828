/*
 * Load marker that, when right-clicked under the pointer, destroys itself and passes its vertex id
 * and type 3 to BCMesh by setting remove. BCMesh then deletes the load in RightClickEvent. The
 * BCMesh component is found by object name in Start; if none is found, the marker ignores the
 * mouse.
 */
using UnityEngine;

public class LoadObj : MonoBehaviour
{
    public int id = -1;
    /// <summary>
    /// 3 selects the load branch of BCMesh.RightClickEvent.
    /// </summary>
    public int type = 3;
    bool mouseEnter;
    BCMesh bcMesh;
    void Start()
    {
        GameObject bcmesh = GameObject.Find("BCMesh");
        if(bcmesh != null){
            bcMesh = bcmesh.GetComponent<BCMesh>();
        }
    }

    // Update is called once per frame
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

/*
 * Replaces the system cursor with normalTex, hotspot at its top-left corner, drawn in software.
 */
using UnityEngine;

public class Pointer : MonoBehaviour
{

    public Texture2D normalTex;
    public Texture2D voidTex;
    public BrushSystem brushSystem;

    void Start()
    {
        Cursor.SetCursor(normalTex, new Vector2(0, 0), CursorMode.ForceSoftware);
    }
}

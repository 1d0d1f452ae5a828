using Unity.Collections;
using UnityEngine;
using Xunit;

public class DrawTests : Session
{
    [Fact]
    public void AppliedWeightsAreFilteredWhenFilteringIsOn()
    {
        foreach (bool filtering in new[] { true, false })
        {
            Open("MultiSolution");
            BrushSystem brushSystem = Get<BrushSystem>("BrushSystem");
            brushSystem.filtering = filtering;
            Type("BrushSystem.OpenDrawingPanel");
            // Element (10, 10) covers pixels 40..43 in x and y (TexRes 4).
            Texture2D texture = brushSystem.drawMesh.texture;
            NativeArray<Color32> pixels = texture.GetRawTextureData<Color32>();
            for (int x = 40; x < 44; x++)
            {
                for (int y = 40; y < 44; y++)
                {
                    pixels[x + y * texture.width] = new Color32(64, 64, 64, 255);
                }
            }
            Type("BrushSystem.CheckPanel");

            double w = 1.0f - 64 / 255f;
            int nely = besoManager.nely;
            Assert.Equal(filtering ? 0 : w, brushSystem.elem_weights[10 * nely + 10], 6);
            for (int i = 9; i <= 11; i++)
            {
                for (int j = 9; j <= 11; j++)
                {
                    if (i != 10 || j != 10)
                    {
                        Assert.Equal(filtering ? w / 8 : 0, brushSystem.elem_weights[i * nely + j], 6);
                    }
                }
            }
        }
    }
}

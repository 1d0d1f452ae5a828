/*
 * Paints the MultiSolution texture, either by writing its raw pixels or by pointer stamps and
 * strokes, and applies the result with CheckPanel. The tests then check the element weights, the
 * solid and void domains, and the densities that each solution's run produces. The drawing texture
 * has 4 pixels per element, so the 32 x 20 grid gives 128 x 80 pixels. Other tests cover
 * cancelling, erasing, clearing, showing solution B's field, and resizing the grid.
 */
using System;
using System.Linq;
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
            // The flag is set before the panel opens, and each pass starts from a freshly opened
            // scene.
            brushSystem.filtering = filtering;
            Type("BrushSystem.OpenDrawingPanel");
            // Element (10, 10) covers pixels 40..43 in x and y (TexRes 4).
            Texture2D texture = brushSystem.drawMesh.texture;
            NativeArray<Color32> pixels = texture.GetRawTextureData<Color32>();
            for (int x = 40; x < 44; x++)
            {
                for (int y = 40; y < 44; y++)
                {
                    // The raw view writes into the texture itself, so this acts like painting grey
                    // 64 over all sixteen pixels of element (10, 10).
                    pixels[x + y * texture.width] = new Color32(64, 64, 64, 255);
                }
            }
            Type("BrushSystem.CheckPanel");

            // Grey 64 gives the weight 1 - 64/255 ≈ 0.749.
            double w = 1.0f - 64 / 255f;
            int nely = besoManager.nely;
            // Element (10, 10) is 10 * 20 + 10 = 210. With filtering on, the centre's weight is
            // spread over its eight neighbours, w / 8 ≈ 0.0936 each, and the centre gets 0. With
            // filtering off, the centre keeps w and the neighbours get 0.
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

    // Texture pixel (u, v) (TexRes 4, 128 x 80) has its centre at screen pixel (200 + 9.375 (u + 0.5), 75 + 9.375 (v + 0.5)).
    static void Point(int u, int v)
    {
        // For u = 40 the pointer goes to 200 + 9.375 * 40.5 = 579.6875. 9.375 is 37.5 / 4: one
        // element's 37.5 screen pixels spread over its 4 texture pixels.
        Type(FormattableString.Invariant($"mouse {200 + 9.375 * (u + 0.5)} {75 + 9.375 * (v + 0.5)}"));
    }

    static void Stamp(int u, int v)
    {
        Point(u, v);
        Type("press 0", "release 0");
    }

    [Fact]
    public void PaintedWeightsAndDomainsHoldInTheNextRun()
    {
        Open("MultiSolution");
        BrushSystem brushSystem = Get<BrushSystem>("BrushSystem");
        // Drawing weight 0, so only the domains can keep the squares solid or void.
        Type("ParametersManager.OpenPanel", "set drawing_weight_Sld 0", "ParametersManager.CheckParas", "BrushSystem.OpenDrawingPanel");
        Point(18, 58);
        // The button stays down while the pointer moves to u = 22, 26, 30 and 34, which makes one
        // stroke along v = 58.
        Type("press 0");
        for (int u = 22; u <= 34; u += 4)
        {
            Point(u, 58);
        }
        Type("release 0", "BrushSystem.NonVoidDomainMode");
        Stamp(110, 74);
        Type("BrushSystem.NonSolidDomainMode");
        Stamp(10, 10);
        Type("BrushSystem.CheckPanel");

        int nely = besoManager.nely;
        // v = 58 falls in element row 14 (58 / 4 = 14.5), and u = 18 to 34 spans columns 4 to 8.
        for (int i = 4; i <= 8; i++)
        {
            Assert.True(brushSystem.elem_weights[i * nely + 14] > 0, "element " + i);
        }
        Assert.Equal(0.0, brushSystem.elem_weights[20 * nely + 18]);
        // A 15 x 15 pixel square around an element's centre pixel covers it and its eight neighbours; the solid
        // square lies where a free run leaves void, the void square where it leaves solid.
        int[] solid = new int[9];
        int[] empty = new int[9];
        for (int k = 0; k < 9; k++)
        {
            // Stamp (110, 74) sits in element (27, 18), so the solid square covers columns 26 to
            // 28 and rows 17 to 19. Stamp (10, 10) sits in element (2, 2), so the void square
            // covers columns and rows 1 to 3.
            solid[k] = (26 + k / 3) * nely + 17 + k % 3;
            empty[k] = (1 + k / 3) * nely + 1 + k % 3;
        }
        // The solid check is a subset test because the solid domain can also hold the load's
        // elements. The void domain must match exactly.
        Assert.Subset(besoManager.SolidDomain.ToHashSet(), solid.ToHashSet());
        Assert.Equal(empty, besoManager.VoidDomain.OrderBy(e => e));

        RunToEnd();
        foreach (Solution solution in new[] { besoManager.SolutionA, besoManager.SolutionB, besoManager.SolutionC, besoManager.SolutionD })
        {
            BESO beso = solution._BESO;
            // Each solution is expected to hold the solid square at density 1 and the void square
            // at Xmin.
            Assert.All(solid, e => Assert.Equal(1.0, beso.Xe[e]));
            Assert.All(empty, e => Assert.Equal(beso.Xmin, beso.Xe[e]));
        }
    }

    [Fact]
    public void SolutionBsFieldIsShownAndErasingAndClearingWhitenIt()
    {
        Open("MultiSolution");
        RunToEnd();
        BrushSystem brushSystem = Get<BrushSystem>("BrushSystem");
        Type("BrushSystem.OpenDrawingPanel", "BrushSystem.ChangeSolutionB");

        Texture2D texture = brushSystem.drawMesh.texture;
        NativeArray<Color32> pixels = texture.GetRawTextureData<Color32>();
        double[] dc = besoManager.SolutionB._BESO.dc_nd;
        double min = dc.Min();
        double max = dc.Max();
        int nely = besoManager.nely;
        int dark = 0;
        // Node (i, j) is drawn at pixel (4 i, 4 j); columns 31 and 32 carry the load's solid overlay.
        for (int i = 0; i < 31; i++)
        {
            for (int j = 0; j < nely; j++)
            {
                // dc maps linearly to a shade of 1 at its minimum and 0 at its maximum, so a value
                // halfway between gives 0.5, about red 128. The tolerance of 0.005 is about 1.3 of
                // the 255 steps.
                double shade = 1 - (dc[i * (nely + 1) + j] - min) / (max - min);
                Color32 pixel = pixels[4 * i + 4 * j * texture.width];
                Assert.Equal(shade, pixel.r / 255.0, 0.005);
                dark += pixel.r < 128 ? 1 : 0;
            }
        }
        // At least one dark pixel shows that the field is actually drawn and not left white.
        Assert.True(dark > 0);

        // This is a copy because the view follows the texture as the erasure changes it.
        Color32[] before = new Color32[pixels.Length];
        for (int k = 0; k < pixels.Length; k++)
        {
            before[k] = pixels[k];
        }
        Type("BrushSystem.ErasureMode");
        Stamp(40, 40);
        for (int k = 0; k < pixels.Length; k++)
        {
            int du = k % texture.width - 40;
            int dv = k / texture.width - 40;
            // The erasure stamp at (40, 40) whitens only pixels with squared distance below 64.
            // For example, (47, 40) turns white and (48, 40) is kept.
            Color32 expected = du * du + dv * dv < 64 ? new Color32(255, 255, 255, 255) : before[k];
            Assert.Equal(expected, pixels[k]);
        }

        Type("BrushSystem.ClearWeights");
        for (int k = 0; k < pixels.Length; k++)
        {
            // Only pixels left of x = 120, node column 30, are checked, because the columns to the
            // right hold the load overlay.
            if (k % texture.width < 120)
            {
                Assert.Equal(new Color32(255, 255, 255, 255), pixels[k]);
            }
        }
    }

    [Fact]
    public void OpeningAndCancellingKeepsTheAppliedWeights()
    {
        Open("MultiSolution");
        BrushSystem brushSystem = Get<BrushSystem>("BrushSystem");
        Type("BrushSystem.OpenDrawingPanel");
        Stamp(40, 40);
        Type("BrushSystem.CheckPanel");
        // This keeps a copy so the comparison is against the values as applied, not against the
        // same array.
        double[] applied = (double[])brushSystem.elem_weights.Clone();
        Assert.Contains(applied, w => w > 0);

        Type("BrushSystem.OpenDrawingPanel", "BrushSystem.CancelPanel");
        Assert.Equal(applied, brushSystem.elem_weights);
    }

    [Fact]
    public void ANewPressOnTheLastStampStampsAgain()
    {
        Open("MultiSolution");
        Type("BrushSystem.OpenDrawingPanel", "BrushSystem.NonSolidDomainMode");
        Stamp(10, 70);
        Type("BrushSystem.ErasureMode");
        Stamp(10, 70);
        Type("BrushSystem.CheckPanel");

        // Erasing the void stamp before applying it leaves no void domain. The erasing press lands
        // on the spot of the last stamp and is still expected to act.
        Assert.Empty(besoManager.VoidDomain);

        // A domain erased after it was applied is dropped at the next apply.
        Type("BrushSystem.OpenDrawingPanel", "BrushSystem.NonSolidDomainMode");
        Stamp(10, 70);
        Type("BrushSystem.CheckPanel", "BrushSystem.OpenDrawingPanel", "BrushSystem.ErasureMode");
        Stamp(10, 70);
        Type("BrushSystem.CheckPanel");
        Assert.Empty(besoManager.VoidDomain);
    }

    [Fact]
    public void CancellingDropsThePaintingSinceTheLastApply()
    {
        Open("MultiSolution");
        Type("BrushSystem.OpenDrawingPanel");
        Stamp(40, 40);
        Type("BrushSystem.CheckPanel", "BrushSystem.OpenDrawingPanel");
        Stamp(80, 40);
        Type("BrushSystem.CancelPanel", "BrushSystem.OpenDrawingPanel");

        Texture2D texture = Get<DrawMesh>("DrawMesh").texture;
        // The stamp at (40, 40) was applied and stays painted (r below 1). The stamp at (80, 40)
        // came after the last apply and is white again.
        Assert.True(texture.GetPixel(40, 40).r < 1);
        Assert.Equal(1f, texture.GetPixel(80, 40).r);
    }

    [Fact]
    public void ANewGridStartsADrawingOfItsSize()
    {
        Open("MultiSolution");
        Type("BrushSystem.OpenDrawingPanel");
        Stamp(40, 40);
        Type("BrushSystem.CheckPanel", "ParametersManager.OpenPanel", "set ResX_Sld 40", "ParametersManager.CheckParas", "BrushSystem.OpenDrawingPanel");

        Texture2D texture = Get<DrawMesh>("DrawMesh").texture;
        // ResX 40 with 20 rows at 4 pixels per element gives a 160 x 80 texture.
        Assert.Equal((160, 80), (texture.width, texture.height));
    }
}

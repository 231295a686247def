/*
 * These tests drive the display window end to end. The fixed plan camera from PlanWindow sets the
 * model-to-pixel mapping, entities go into the scene's working, main or auxiliary models, and the
 * checks run through projection, picking, window selection, and the display XML export and import.
 * Each test builds and disposes its own window, and the file tests remove their temporary files in
 * finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Display;
using Display.AttributeSystem;
using Display.Entities;
using Display.Math;
using Display.UI;

namespace Display.Tests;

public class DisplayTests
{
    /// <summary>
    /// A shared red, solid, width 1.0 wire attribute for every line and arc the tests draw.
    /// </summary>
    private static readonly WireAt Wire = new WireAt(new ColorRGBA(255, 0, 0), LineStyle.SOLID, 1.0);

    /// <summary>An 800 x 600 window looking straight down at the XY plane, 100 units across.</summary>
    private static RenderWindow PlanWindow()
    {
        var window = new RenderWindow(IntPtr.Zero, Path.GetTempPath());
        window.Resize(800, 600);
        window.Scene.Scene_Add("Scene_Main");
        window.View.View_Add("View_Main", "Scene_Main");
        window.View.View_Set_Active("View_Main");
        window.View.Set_Camera_NoDraw(new Camera(new Vector3(0, 0, 50), new Vector3(0, 0, -1), new Vector3(0, 1, 0), 100, false, false));
        return window;
    }

    [Fact]
    public void ModelPointProjectsToWindowAndBack()
    {
        using RenderWindow window = PlanWindow();

        // Traced: x = 400 + 25 × 8 = 600, and y = 300 − 15 × 8 = 180, because pixel Y grows down
        // from the top.
        Vector2? pixel = window.ModelLocationTo2D(new Vector3(25, 15, 0));

        // 8 pixels per unit; the model origin sits at the window centre and model Y runs up.
        Assert.NotNull(pixel);
        Assert.Equal(600, pixel.Value.X, 6);
        Assert.Equal(180, pixel.Value.Y, 6);
        Assert.Equal(0.125, window.UnitsToPixelRatioX, 9);
        // The inverse mapping must return the same model X and Y from those pixels; Z is not
        // checked.
        Vector3 back = window.PixelLocationTo3D(600, 180);
        Assert.Equal(25, back.X, 6);
        Assert.Equal(15, back.Y, 6);
    }

    [Fact]
    public void PerspectiveViewCannotShowAPointBehindTheCamera()
    {
        using RenderWindow window = PlanWindow();
        // The camera sits at z 50 looking toward −Z, so z 0 lies in front of it and z 60 lies 10
        // units behind it. In perspective the point behind gets no pixel and the call returns
        // null.
        window.SetPerspective(true);

        Assert.NotNull(window.ModelLocationTo2D(new Vector3(1, 1, 0)));
        Assert.Null(window.ModelLocationTo2D(new Vector3(1, 1, 60)));
    }

    [Fact]
    public void AddedEntityIsPickedAtItsProjectedPlaceUntilRemoved()
    {
        using RenderWindow window = PlanWindow();
        window.Scene.Model_Working_Add(new PolyLine(7, new[] { new Vector3(-10, 0, 0), new Vector3(10, 0, 0) }, Wire));
        window.Scene.Model_Main_Add(new Point(8, new Vector3(20, 20, 0), new PointAt(new ColorRGBA(0, 0, 255), PointStyle.DOT)));
        // The model point (5, 0) projects to pixel (440, 300).
        Vector2 onLine = window.ModelLocationTo2D(new Vector3(5, 0, 0)).Value;

        // Two pixels below the line (a quarter unit) still picks it, while twenty pixels away (2.5
        // units) picks nothing.
        Assert.Equal(new List<uint> { 7 }, window.Picking.GetEntityIds((int)onLine.X, (int)onLine.Y + 2));
        Assert.Empty(window.Picking.GetEntityIds((int)onLine.X, (int)onLine.Y + 20));

        window.Scene.Model_Delete(new List<uint> { 7 });

        // After deletion even the exact on-line pixel returns nothing.
        Assert.Empty(window.Picking.GetEntityIds((int)onLine.X, (int)onLine.Y));
    }

    [Fact]
    public void WindowSelectionTakesInsideOnlyButCrossingAlsoTakesCrossed()
    {
        using RenderWindow window = PlanWindow();
        window.Scene.Model_Working_Add(new PolyLine(1, new[] { new Vector3(-2, -2, 0), new Vector3(2, 2, 0) }, Wire));
        window.Scene.Model_Working_Add(new PolyLine(2, new[] { new Vector3(-2, 0, 0), new Vector3(40, 0, 0) }, Wire));
        // The corners project to a = (360, 340) and b = (440, 260).
        Vector2 a = window.ModelLocationTo2D(new Vector3(-5, -5, 0)).Value;
        Vector2 b = window.ModelLocationTo2D(new Vector3(5, 5, 0)).Value;

        Assert.Equal(new List<uint> { 1 }, window.Picking.GetEntityIds_Window_2(a, b, WindowMode.Left));
        Assert.Equal(new List<uint> { 1, 2 }, window.Picking.GetEntityIds_Window_2(b, a, WindowMode.Right));
    }

    [Fact]
    public void ExportedDisplayXmlIsReadBackByTheImporter()
    {
        string file = Path.Combine(Path.GetTempPath(), "display-" + Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            using (RenderWindow source = PlanWindow())
            {
                // This camera differs from PlanWindow's (z 40, 80 across), so the extents checked
                // after import show that the camera came from the file.
                source.View.Set_Camera_NoDraw(new Camera(new Vector3(0, 0, 40), new Vector3(0, 0, -1), new Vector3(0, 1, 0), 80, false, false));
                var block = new Block(30, new List<Entity> { new PolyLine(31, new[] { new Vector3(0, 0, 0), new Vector3(4, 0, 0) }, Wire) });
                source.Scene.Model_Main_Add(new AssemblyInstance(3, new Plane(new Vector3(-30, 10, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0)), block));
                source.Scene.Model_Working_Add(new Arc(4, new Plane(new Vector3(20, -20, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0)), 5, 0, 90, Wire));
                var fillData = new VertexData(new[] { new Vector3(0, 0, 0), new Vector3(10, 0, 0), new Vector3(0, 10, 0) });
                fillData.Add_Indices(new[] { 0, 1, 2 });
                source.Scene.Model_Aux_Add(new Fill(5, fillData, new FillAt(new ColorRGBA(0, 255, 0), false, false, false, 2)));
                source.Debug_Tools.DisplayXML_Export(file);
            }

            using RenderWindow target = PlanWindow();
            target.Debug_Tools.DisplayXML_Import(file);

            // Expected box, traced: the instance at (−30, 10) holds a 4-long line, giving x
            // −30..−26 at y 10. The arc centred on (20, −20) with radius 5, running 0 to 90
            // degrees, spans x 20..25 and y −20..−15. The fill spans 0..10. So the minimum is
            // (−30, −20) and the maximum is (25, 10).
            var box = target.Scene.Get_BoundingBox();
            Assert.Equal(-30, box.Min.X, 6);
            Assert.Equal(-20, box.Min.Y, 6);
            Assert.Equal(25, box.Max.X, 6);
            Assert.Equal(10, box.Max.Y, 6);
            Assert.Equal(80, target.View.Camera.Extents_X, 6);
            // Each pick lands on one imported entity: the instance's line at x −28, the arc's
            // point at angle 0, and a point inside the fill triangle. PickAt projects through the
            // target window, so the imported camera is used.
            Assert.Equal(new List<uint> { 3 }, PickAt(target, new Vector3(-28, 10, 0)));
            Assert.Equal(new List<uint> { 4 }, PickAt(target, new Vector3(25, -20, 0)));
            Assert.Equal(new List<uint> { 5 }, PickAt(target, new Vector3(2, 2, 0)));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void ImageOfADrawingSavedUnderADottedNameLiesWhereTheImporterLooks()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string image = Path.Combine(dir, "logo.png");
            File.WriteAllBytes(image, new byte[] { 1, 2, 3 });
            using (RenderWindow source = PlanWindow())
            {
                source.Scene.Model_Main_Add(new ImageSymbol(6, new PixelData(image), new Vector3(1, 2, 0), 1));
                // The drawing name carries a dot before .xml, so only the final extension may be
                // dropped when the image copy is named.
                source.Debug_Tools.DisplayXML_Export(Path.Combine(dir, "plan.v2.xml"));
            }

            // The importer takes the drawing's path without its extension, an underscore, then the stored name.
            Assert.True(File.Exists(Path.Combine(dir, "plan.v2_logo.png")));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Rounds the projected pixel to the nearest whole pixel rather than truncating like the casts
    /// above, so a point projecting just under a whole pixel still lands on it.
    /// </summary>
    private static List<uint> PickAt(RenderWindow window, Vector3 point)
    {
        Vector2 pixel = window.ModelLocationTo2D(point).Value;
        return window.Picking.GetEntityIds((int)System.Math.Round(pixel.X), (int)System.Math.Round(pixel.Y));
    }
}

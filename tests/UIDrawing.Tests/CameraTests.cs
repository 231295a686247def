using Display.Math;
using DomainData.DrawingEntity;
using UIDrawing.Controllers;

namespace UIDrawing.Tests;

/// <summary>
/// DynamicCamera driven against a headless render window (MockRenderWindow projects through the
/// display library's camera matrix).
/// </summary>
public class CameraTests
{
    private static (DynamicCamera camera, MockRenderWindow window) NewCamera(BoundingBox bounds)
    {
        var window = new MockRenderWindow(new Vector2(800, 600));
        var camera = new DynamicCamera(window) { ScreenSize = new Vector2(800, 600), DrawingBounds = bounds };
        return (camera, window);
    }

    private static BoundingBox Box(XYZ min, XYZ max)
    {
        var box = new BoundingBox();
        box.Add(min);
        box.Add(max);
        return box;
    }

    [Fact]
    public void Zoom_all_fits_every_corner_of_the_drawing_on_screen()
    {
        var bounds = Box(new XYZ(0, 0, 0), new XYZ(40, 20, 10));
        var (camera, window) = NewCamera(bounds);

        camera.ViewByAngle(30, 60, animate: false);
        camera.ZoomAllAnimate();

        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
        foreach (XYZ corner in bounds.GetBoxCorners())
        {
            Vector2 p = window.ModelLocationTo2D(Converters.XYZToDisplay(corner)).Value;
            minX = System.Math.Min(minX, p.X); maxX = System.Math.Max(maxX, p.X);
            minY = System.Math.Min(minY, p.Y); maxY = System.Math.Max(maxY, p.Y);
        }
        Assert.InRange(minX, 0, 800);
        Assert.InRange(maxX, 0, 800);
        Assert.InRange(minY, 0, 600);
        Assert.InRange(maxY, 0, 600);
        // Fitted with a 10% margin: the drawing spans most of one screen side.
        Assert.True(maxX - minX > 0.8 * 800 || maxY - minY > 0.8 * 600);
    }

    [Fact]
    public void Orbit_swings_the_view_around_the_picked_point()
    {
        var bounds = Box(new XYZ(0, 0, 0), new XYZ(40, 20, 10));
        var (camera, _) = NewCamera(bounds);
        camera.SetPerspective(true);
        camera.ViewByAngle(30, 60, animate: false);

        // A point on the line of sight, half way to the orbit centre.
        Vector3 origin = camera.Camera.Origin;
        Vector3 picked = origin + 0.5 * (camera._orbitViewCenter - origin);
        double distance = (picked - origin).Length;
        Assert.True(distance > 0.1);
        camera.OrbitPoint = picked;

        camera.Orbit(40, 15);

        Display.Camera after = camera.Camera;
        Vector3 toPicked = picked - after.Origin;
        // The picked point stays on the new line of sight, at the same distance.
        Assert.True(Vector3.Cross(toPicked, after.ViewDirection.Normalized).Length < 1e-6 * distance);
        Assert.True(Vector3.Dot(toPicked, after.ViewDirection) > 0);
        Assert.Equal(distance, toPicked.Length, 6);
        Assert.Equal(70.0, camera._angles.X, 6);
    }
}

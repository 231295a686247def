/*
 * Holds mutable rendering preferences such as display mode, colors, face alpha, gamma and label
 * height. Setting BackgroundColor also picks a contrasting EdgeColor from two shared static
 * arrays.
 */
using DomainData.Display;
namespace UIDrawing.Controllers;
internal class DisplaySettings
{
    private static byte[] EdgeDarkColor = [230, 230, 230];
    private static byte[] EdgeLightColor = [20, 20, 20];
    private byte[] backgroundColor = [40, 40, 40];

    internal DisplayMode Mode { get; set; } = DisplayMode.Shaded;

    internal double LuminaireLabelHeight { get; set; } = 1;
    internal byte[] EdgeColor { get; set; } = EdgeDarkColor;
    internal byte[] RegionColor { get; set; } = [253, 126, 20];
    internal byte FaceAlpha { get; set; } = 125;
    internal float RenderGamma { get; set; } = 1.2f;
    internal RenderStyle RenderStyle { get; set; }
    internal bool BoundingBoxes { get; set; }
    internal byte[] BackgroundColor
    {
        get => backgroundColor;
        set
        {
            backgroundColor = value;
            AdjustToBackColorChange(value);
        }
    }
    private void AdjustToBackColorChange(byte[] rgb)
    {
        if (rgb.Length != 3) return;
        // Only the red channel decides. [40, 40, 40] has red below 100, so it gets EdgeDarkColor
        // (230 values); red of 100 or more gets EdgeLightColor (20 values). An array whose length
        // is not 3 leaves EdgeColor as it was.
        if (rgb[0] < 100)
        {
            EdgeColor = EdgeDarkColor;
        }
        else
        {
            EdgeColor = EdgeLightColor;
        }
    }
}

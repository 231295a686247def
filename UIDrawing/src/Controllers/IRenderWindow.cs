using Display;
using Display.Math;

namespace UIDrawing.Controllers;
/// <summary>
///     This interface is for communcation with an outside rendering window
/// </summary>
public interface IRenderWindow
{
    /// <summary>
    /// Returns null when the model point cannot be projected onto the screen.
    /// </summary>
    Vector2? ModelLocationTo2D(Vector3 coordinate);

    #region Camera
    Camera Camera { get; set; }

    /// <summary>
    /// Animates from the start camera to the end camera.
    /// </summary>
    void AnimateViewChange(Camera start, Camera end);
    #endregion
    #region dpi Properties
    /// <summary>
    /// Model units per screen pixel, kept separately for each axis.
    /// </summary>
    double UnitsToPixelRatioX { get; }

    double UnitsToPixelRatioY { get; }
    #endregion
}

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// One material of the active view as read on the Revit thread: what a <see cref="MaterialDisplayItem"/> row shows,
/// in plain values (no WPF brush), so the read can run off the UI thread.
/// </summary>
/// <param name="MaterialId">The host material's element id.</param>
/// <param name="Name">The material's name.</param>
/// <param name="Red">Colour, red part (0-255).</param>
/// <param name="Green">Colour, green part (0-255).</param>
/// <param name="Blue">Colour, blue part (0-255).</param>
/// <param name="Reflectance">0-1: the value Visual stored on the material, else the one its calculation gave, else the colour's luminance.</param>
/// <param name="Transmittance">0-1: the value Visual stored on the material, else the host transparency (percent) as a fraction.</param>
/// <param name="HasWarpMaterial">True when Visual® Lighting stored its own values on the material.</param>
/// <param name="ElementCount">How many visible elements of the view use the material.</param>
internal sealed record MaterialSnapshot(
    long MaterialId,
    string Name,
    byte Red,
    byte Green,
    byte Blue,
    double Reflectance,
    double Transmittance,
    bool HasWarpMaterial,
    int ElementCount);

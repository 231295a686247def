namespace WarpEngineUtilities
{
  /// <summary>
  /// The engine's helper library as the managed code calls it. Calls return 0 on success and a
  /// non-zero error code otherwise, as the native library does.
  /// </summary>
  public static partial class WarpEngineUtilities
  {
    private const int ERROR_SUCCESS = 0;
    private const int ERROR_INVALID_PARAMETER = 87;

    /// <summary>
    /// Reflectance (brightness) of a colour given as red, green and blue in 0..1: the sRGB channels
    /// are linearized and weighted as luminance (0.2126, 0.7152, 0.0722), the result kept in 0..1.
    /// </summary>
    public static int ConvertRGBToReflectance(float[] rgb, out float reflectance)
    {
      reflectance = 0f;
      if (rgb == null || rgb.Length < 3)
        return ERROR_INVALID_PARAMETER;

      double luminance = 0.2126 * Linearize(rgb[0]) + 0.7152 * Linearize(rgb[1]) + 0.0722 * Linearize(rgb[2]);
      reflectance = (float)Math.Max(0.0, Math.Min(1.0, luminance));
      return ERROR_SUCCESS;
    }

    private static double Linearize(float channel)
    {
      return channel <= 0.04045
          ? channel / 12.92
          : Math.Pow((channel + 0.055) / 1.055, 2.4);
    }
  }
}

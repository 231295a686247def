// Stand-in for the native calculation engine's helper routine ActiveLuminaireFaces
// (WarpEngineUtilities native library), which decides from a luminaire's photometric data which of
// its faces emit light. The engine is not rebuilt here: this stand-in counts every face as
// emitting, so the managed code around it can run.
namespace WarpEngineUtilities
{
  public static partial class WarpEngineUtilities
  {
    /// <summary>
    /// Fills isActive with one flag per face (non-zero = active) from the photometric data written
    /// by WarpUtilities into payloadBuffer.
    /// </summary>
    public static int ActiveLuminaireFaces(int faceCount, byte[] payloadBuffer, int[] isActive)
    {
      if (payloadBuffer == null || isActive == null || faceCount < 0 || isActive.Length < faceCount)
        return ERROR_INVALID_PARAMETER;

      for (int faceIndex = 0; faceIndex < faceCount; ++faceIndex)
        isActive[faceIndex] = 1;
      return ERROR_SUCCESS;
    }
  }
}

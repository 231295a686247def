/*
 * Declares two ways to get an ImageSource: from a window handle or an executable path.
 */
using System.Windows.Media;

namespace UI.VisualLighting.Services.Interfaces;

public interface IWin32IconExtractor
{
    ImageSource GetWindowIcon(nint windowHandle);

    ImageSource GetJumboExeIcon(string exePath);
}

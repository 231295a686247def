using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Turbolift;

public static class Utilities
{
    internal static string DataManagerRegKeyDebug = @"Software\Contoso\Visual Lighting\3.0";
    internal static string DataManagerRegKey = @"Software\Contoso\Visual Lighting\3.0";
    internal static string defaultVersion = "0.0.0.0";

    public static readonly Version SupportedFileVersion = new("3.1.0.0");

    public static bool IsFileVersionSupported(string? fileVersion)
    {
        return Version.TryParse(fileVersion, out var parsed)
            && parsed <= SupportedFileVersion;
    }

    public static Version InstallerVersion()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            using var key = Registry.LocalMachine.OpenSubKey(DataManagerRegKey);
            if (key != null)
            {
                var installerVersion = key.GetValue("InstallerVersion") as string;

                if (installerVersion != null)
                {
                    // A present but malformed value throws here.
                    return Version.Parse(installerVersion);
                }
            }
        }

        return new Version(defaultVersion);
    }
}

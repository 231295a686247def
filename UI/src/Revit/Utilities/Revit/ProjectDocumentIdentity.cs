using Autodesk.Revit.DB;

namespace Revit.Utilities.Revit;

/// <summary>
/// One identity for a document however it is reached: its file path when it has been saved, else
/// its title. Keys compare ignoring case, as file paths do on the host's platform.
/// </summary>
public static class ProjectDocumentIdentity
{
    public static string GetKey(Document? document)
    {
        if (document is null) return string.Empty;
        return string.IsNullOrWhiteSpace(document.PathName) ? document.Title ?? string.Empty : document.PathName;
    }

    public static bool KeysEqual(string? a, string? b) =>
        !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public static bool AreSame(Document? a, Document? b) =>
        a is not null && b is not null && (ReferenceEquals(a, b) || KeysEqual(GetKey(a), GetKey(b)));
}

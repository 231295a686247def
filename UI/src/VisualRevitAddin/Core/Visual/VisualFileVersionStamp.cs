using System;

namespace VisualRevitAddin.Core.Visual
{
    /// <summary>
    /// Owns the textual format of the add-in's native Visual file version ("3.1.0"), and its fallback.
    /// Pure (no Revit/file system).
    /// </summary>
    public static class VisualFileVersionStamp
    {
        /// <summary>
        /// This add-in's own native Visual file version, used as the fallback when nothing
        /// (or garbage) is stored.
        /// </summary>
        public static readonly Version Default = new Version(3, 1, 0);

        /// <summary>
        /// A null version gives null, not text; the null-forgiving operator does not change that. A
        /// version prints only its defined components, so new Version(3, 1, 0) gives "3.1.0".
        /// </summary>
        public static string Format(Version version) => version?.ToString()!;

        /// <summary>null when unreadable — never throws, mirrors <see cref="Version.TryParse(string, out Version)"/>.</summary>
        public static Version? Parse(string? stored) =>
            Version.TryParse(stored, out Version? version) ? version : null;

        /// <summary>An unparseable/missing stored value reads as <see cref="Default"/>.</summary>
        public static Version ParseOrDefault(string? stored) => Parse(stored) ?? Default;
    }
}

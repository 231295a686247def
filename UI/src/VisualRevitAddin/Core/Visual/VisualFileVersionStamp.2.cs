using System;

namespace VisualRevitAddin.Core.Visual
{
    /// <summary>
    /// Lesen und schreiben des Versionsstempels als Text.
    /// </summary>
    public static class VisualFileVersionStamp
    {
        /// <summary>
        /// Version, die gilt, wenn kein Versionsstempel vorhanden ist.
        /// </summary>
        public static readonly Version Default = new Version(3, 1, 0);


        /// <summary>
        /// Die Version als Text, so dass Parse sie wieder lesen kann.
        /// </summary>
        /// <returns>
        /// Die Versionsnummer als Text, oder null, wenn keine Version übergeben wurde.
        /// </returns>
        public static string Format(Version version) => version?.ToString();


        /// <summary>
        /// Liest die Version aus dem gespeicherten Text.
        /// </summary>
        /// <returns>
        /// Die Version, oder null, wenn der Text keine gültige Version ist.
        /// </returns>
        public static Version Parse(string stored)
            => Version.TryParse(stored, out Version version) ? version : null;


        /// <summary>Wie Parse, aber mit Default, wenn keine gültige Version gelesen werden kann.</summary>
        public static Version ParseOrDefault(string stored) => Parse(stored) ?? Default;
    }
}

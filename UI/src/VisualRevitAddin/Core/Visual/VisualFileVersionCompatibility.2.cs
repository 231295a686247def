using System;

namespace VisualRevitAddin.Core.Visual
{
    /// <summary>
    /// Prüft, ob eine gespeicherte Version unterstützt wird.
    /// </summary>
    public static class VisualFileVersionCompatibility
    {
        /// <returns>
        /// Das Urteil mit der geprüften Fassung.
        /// </returns>
        /// <param name="storedText">
        /// Der gespeicherte Versionstext; kann null oder ungültig sein, dann gilt die Default-Version.
        /// </param>
        /// <param name="isSupported">
        /// Prüft, ob eine Fassung in Textform unterstützt wird.
        /// </param>
        public static VisualFileVersionVerdict Evaluate(string storedText, Func<string, bool> isSupported)
        {
            if (isSupported == null)
            {
                // This check runs first, so a null delegate throws even when the text is null or
                // invalid.
                throw new ArgumentNullException(nameof(isSupported));
            }

            // Only text that parses counts as stamped. Null, empty or invalid text makes
            // isSupported check the default instead.
            bool stamped = VisualFileVersionStamp.Parse(storedText) != null;
            // Stamped text is passed on unchanged, not reformatted. Without a stamp, the default
            // is checked as "3.1.0".
            string supportedText = stamped ? storedText : VisualFileVersionStamp.Default.ToString();

            return new VisualFileVersionVerdict(
                isSupported(supportedText),
                supportedText,
                stamped);
        }
    }
}

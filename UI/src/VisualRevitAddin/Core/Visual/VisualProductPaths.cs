using System;
using System.IO;

namespace VisualRevitAddin.Core.Visual
{
    /// <summary>
    /// Pure (GetFolderPath only) path constants for Visual product data, so the add-in's
    /// data directory lives in exactly one place.
    /// </summary>
    public static class VisualProductPaths
    {
        /// <summary>
        /// The add-in's data directory:
        /// "&lt;CommonApplicationData&gt;/ZalviRen/Visual Lighting/3.0/Revit Addin".
        /// </summary>
        public static string RevitAddinDataDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "ZalviRen", "Visual Lighting", "3.0", "Revit Addin");
    }
}

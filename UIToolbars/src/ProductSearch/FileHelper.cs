using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace UIToolbars.ProductSearch;

/// <summary>
/// Helper class for managing IES data files
/// </summary>
public static class FileHelper
{
    /// <summary>
    /// Every downloaded file is written here, and CleanUpTempFiles deletes this whole folder
    /// recursively. Anything else stored in it is removed too.
    /// </summary>
    private static readonly string _tempDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
        "Northwind Fixtures", "Visual Lighting", "3.0", "Product Data"
    );

    /// <summary>
    /// Writes IES data to a catalog-specific file
    /// </summary>
    /// <param name="fileData">The binary data to write</param>
    /// <param name="catalog">The catalog name used as filename</param>
    /// <returns>Full path to the created file</returns>
    public static async Task<string> WriteIesDataToFile(byte[] fileData, string catalog)
    {
        // Ensure directory exists
        if (!Directory.Exists(_tempDir))
            Directory.CreateDirectory(_tempDir);

        // Remove invalid filename characters
        var invalidChars = Path.GetInvalidFileNameChars().ToList();
        // Both separators are excluded so a catalog name can never point into a subfolder.
        // Duplicates in the list do no harm.
        invalidChars.Add('\\');
        invalidChars.Add('/');
        // On Windows, "AB/12:X" becomes "AB12X.ies". Names that differ only in removed characters
        // share one file, and the later write replaces the earlier one. A catalog made only of
        // invalid characters gives ".ies".
        var fileName = new string(catalog.Where(c => !invalidChars.Contains(c)).ToArray());
        var filePath = Path.Combine(_tempDir, fileName + ".ies");
        // Write the file
        await File.WriteAllBytesAsync(filePath, fileData);
        return filePath;
    }

    /// <summary>
    /// Cleans up all temporary IES data files
    /// </summary>
    public static void CleanUpTempFiles()
    {
        if (Directory.Exists(_tempDir))
        {
            try
            {
                // A failure, such as a file in use, can leave the folder partly deleted. No error
                // is raised.
                Directory.Delete(_tempDir, true);
            }
            catch
            {
                // Ignore cleanup errors
            }
        }
    }
}

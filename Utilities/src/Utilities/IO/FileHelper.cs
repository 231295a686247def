using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Utilities.IO 
{
    public static class FileHelper
    {         
        public static void DeleteFile(string fileName)
        {
            if (File.Exists(fileName))
            {
                // Clearing attributes first lets read-only files be deleted too.
                File.SetAttributes(fileName, FileAttributes.Normal);
                File.Delete(fileName);
            }
        }

        public static void MoveDirectory(string source, string target)
        {
            var stack = new Stack<Folders>();
            // An explicit stack walks the tree without recursion; each entry pairs a source folder
            // with its target.
            stack.Push(new Folders(source, target));

            while (stack.Count > 0)
            {
                var folders = stack.Pop();
                Directory.CreateDirectory(folders.Target);
                foreach (var file in Directory.GetFiles(folders.Source, "*.*"))
                {
                    string targetFile = Path.Combine(folders.Target, Path.GetFileName(file));
                    // An existing file of the same name is replaced, because File.Move fails when
                    // the target exists.
                    if (File.Exists(targetFile)) File.Delete(targetFile);
                    File.Move(file, targetFile);
                }
                foreach (var folder in Directory.GetDirectories(folders.Source))
                {
                    stack.Push(new Folders(folder, Path.Combine(folders.Target, Path.GetFileName(folder))));
                }
            }
            // Only once every file has moved is the emptied source tree removed.
            Directory.Delete(source, true);
        }

        public static bool IsFileLocked(FileInfo file)
        {
            return IsFileLocked(file.FullName);
        }

        /// <returns>returns true if the file is locked by another process</returns>
        public static bool IsFileLocked(string filePath)
        {
            try
            {
                // Attempt to open the file with exclusive read access.
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                //  the file is unavailable because it is:
                //  still being written to - OR -
                //  being processed by another thread - OR -
                //  does not exist 
                return true;
            }
            //file is not locked
            return false;
        }
        

        internal class Folders
        {
            public string Source { get; private set; }
            public string Target { get; private set; }

            public Folders(string source, string target)
            {
                Source = source;
                Target = target;
            }
        }       

        /// <summary>
        /// Converts byte array to a ies file and saves it to the local file path
        /// </summary>
        /// <param name="fileData"></param>
        /// <param name="catalog">catalog is the file name the final file will be saved as</param>
        /// <returns>returns the complete file name of the ies file</returns>
        public static string WriteIesDataToFile(byte[] fileData, string catalog)
        {
            string appDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Files always go to the same folder under local application data, created on first
            // use.
            string dataFolderPath = Path.Combine(appDataFolderPath, "Jalrotra Brands", "Visual Lighting","3.0", "Product Data");
            if (!Directory.Exists(dataFolderPath))
            {
                Directory.CreateDirectory(dataFolderPath);
            }

            // Path separators are added so a catalog holding slashes still yields one file name
            // inside the data folder.
            var invalidChars = Path.GetInvalidPathChars().ToList();
            invalidChars.Add('\\');
            invalidChars.Add('/');
            string[] catalogParts = catalog.Split(invalidChars.ToArray());
            // Invalid characters are dropped, not replaced, so "A/B" is saved as "AB.ies".
            var fileName = string.Join("", catalogParts);

            var newFile = Path.Combine(dataFolderPath, fileName + ".ies");

            // A trailing byte of value 26 is removed before writing; an empty array skips the
            // check.
            if (fileData.Length != 0 && fileData[fileData.Length - 1] == 26)
            {
                fileData = fileData.Take(fileData.Count() - 1).ToArray();
            }

            // Any existing file with the same catalog name is overwritten.
            File.WriteAllBytes(newFile, fileData);
            return newFile;
        }
        
    }
     
}

/*
 * Joins an input file name to the working folder with Path.Combine. VerifyInputFile returns true
 * when that file exists and otherwise throws ArgumentException naming the file and folder; it
 * never returns false.
 */
using System;
using System.IO;

namespace LC.VL2X.EngineInputParser
{
    public static class EngineInputUtilities
    {
        public static bool VerifyInputFile(string workingFolderPath, string inputFileName)
        {
            if(File.Exists(GetInputFilePath(workingFolderPath, inputFileName)))
            {
                return true;
            }

            throw new ArgumentException($"{inputFileName} not found in {workingFolderPath}");
        }

        public static string GetInputFilePath(string workingFolderPath, string inputFileName)
        {
            return Path.Combine(workingFolderPath, inputFileName);
        }
    }
}

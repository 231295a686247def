using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Turbolift.WarpClasses;
using Serilog;

namespace Turbolift
{
    /// <summary>
    /// Turbolift Engine, from engine to VISUAL.
    /// reads output from the engine
    /// </summary>
    public static class FromEngineBinary
    {
        /// <summary>
        /// Fills each grid named in EngineOutput.bin with its point values. Throws if the file is
        /// missing, has more grids than the document, names an unknown grid or has a point count
        /// that differs. Grids not in the file are left unchanged.
        /// </summary>
        public static void ReadInEngineResults(WarpDesignerDocument warpDocument, string directory)
        {
            string filePath = Path.Combine(directory, "EngineOutput.bin");


            if (File.Exists(filePath))
            {

                FileInfo file = new FileInfo(filePath);
                while (IsFileLocked(file))
                {
                    //wait for engine to finish
                }

                using (BinaryReader reader = new BinaryReader(file.OpenRead()))
                {
                    //init an ID counter. add to it with each one.
                    int idChecksum = 0;

                    // The file holds int32 total points and int32 grid count. Each grid then has a
                    // 16-byte guid, a quoted name, three floats, an int32 point count, and float
                    // values stored point by point.
                    int totalPoints = reader.ReadInt32();
                    Log.Debug(string.Format("{0} Total Points", totalPoints));

                    int cg_count = reader.ReadInt32();
                    // Fewer grids in the file than in the document is allowed.
                    if (cg_count <= warpDocument.CalcGrids.Count)
                    {
                        Log.Debug(string.Format("{0} of {1} Grids", cg_count, warpDocument.CalcGrids.Count));
                    }
                    else
                    {
                        Log.Debug("Grid count fail");
                        throw new Exception("Too many grids in output file");
                    }


                    for (int i = 0; i < cg_count; i++)
                    {


                        byte[] guidBytes = reader.ReadBytes(16);
                        // Guid(byte[]) takes the first three fields in little-endian order.
                        Guid guid = new Guid(guidBytes);  //convert data to guids

                        WarpCalcGrid cg = GetCalcGridByGuid(warpDocument, guid);
                        if (cg == null)
                        {
                            throw new Exception($"Calc Grid {guid} not in Warp Document");
                        }

                        // The name and offsets must still be read in this order so the stream
                        // lands on the point count.
                        String name = ReadDoubleQuoteString(reader);
                        float xpos = reader.ReadSingle();  //revit locational offset (not yet used)
                        float ypos = reader.ReadSingle();
                        float zpos = reader.ReadSingle();


                        List<WarpGridPointValueDescription> ValDescripts = cg.CalcType.GetPointValueDescriptions();

                        int pointCount = reader.ReadInt32();
                        if (pointCount != cg.CalcPoints.Length)
                        {
                            throw new Exception("Point count mismatch");
                        }

                        // Values are stored point-major, one float per value description. Point
                        // ids keep counting across grids: after a 4-point grid, the next grid
                        // starts at 5.
                        for (int j = 0; j < cg.CalcPoints.Length; j++)
                        {
                            for (int k = 0; k < cg.ValueDescriptions.Count; k++)
                            {
                                //read in the data and assign to the correct place in the cg point
                                float val = reader.ReadSingle();
                                cg.CalcPoints[j].SetValue(ValDescripts[k].Name, val);
                            }
                            //assigning a point ID so that it can be identified on our side for debugging purposes.
                            cg.CalcPoints[j].Id = ++idChecksum;
                        }
                        // Set only after every point is filled. A throw partway through leaves the
                        // status as it was.
                        cg.CalcStatus = CalcStatus.CALCULATED;
                        System.Console.Write(".");
                    }

                    System.Console.Write("\n");
                }
            }
            else
            {
                throw new Exception($"{filePath} does not exist");
            }
        }

        /// <summary>
        /// Skips raw bytes up to the first double quote, then returns the characters up to the next
        /// one. "" gives an empty string.
        /// </summary>
        static string ReadDoubleQuoteString(BinaryReader reader)
        {
            int ch;
            try
            {
                // Skip everything up to and including the opening double quote
                do
                {
                    ch = reader.ReadByte();
                }
                while (ch != '"');
            }
            catch (EndOfStreamException)
            {
                throw new InvalidDataException("Opening quote for string not found before end of stream.");
            }

            StringBuilder builder = new StringBuilder();
            while (true)
            {
                // Peek instead of read, so we don't eat the terminal double quote
                int next;
                try
                {
                    next = reader.PeekChar();
                }
                catch (EndOfStreamException)
                {
                    throw new InvalidDataException("Closing quote for string not found before end of stream.");
                }
                if (next == '"')
                {
                    // Discard double quote: no point peeking at it again
                    reader.ReadByte();
                    return builder.ToString();
                }
                builder.Append(reader.ReadChar());
            }
        }

        /// <summary>
        /// Returns true whenever opening for exclusive read-write throws IOException, which
        /// includes the file having been removed.
        /// </summary>
        static bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }

        private static WarpCalcGrid GetCalcGridByGuid(WarpDesignerDocument warpDocument, Guid guid)
        {
            foreach (WarpCalcGrid cg in warpDocument.CalcGrids)
            {
                if (cg.Guid == guid)
                {
                    return cg;
                }
            }
            return null; // not found
        }


    }
}

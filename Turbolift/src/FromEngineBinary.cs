/*
 * Loads engine calculation results from EngineOutput.bin in the given directory into the calc
 * grids of a WarpDesignerDocument. ReadInEngineResults waits until the file can be opened
 * exclusively and reads a total-point count and a grid count. For each grid it matches the grid's
 * GUID to a document grid, checks the point count and copies per-point floats into that grid's
 * points.
 */
using System.Text;
using Turbolift.WarpClasses;

namespace Turbolift;

public static class FromEngineBinary
{
	public static void ReadInEngineResults(WarpDesignerDocument warpDocument, string directory)
	{
		var outputFile = Path.Combine(directory, "EngineOutput.bin");
        if (File.Exists(outputFile))
        {
            var fileInfo = new FileInfo(outputFile);
			// Spins with no delay until the file can be opened with FileShare.None; if the file
			// stays unavailable, this never returns.
			while (IsFileLocked(fileInfo)) { }
			using var fs = fileInfo.OpenRead();
            using var binaryReader = new BinaryReader(fs);
            // Point counter shared across all grids: a first grid of 3 points gets Ids 1 to 3, and
            // the next grid's first point gets 4.
            var index = 0;
            var numPoints = binaryReader.ReadInt32();
            Serilog.Log.Debug($"{numPoints} Total Points");

            var numGrids = binaryReader.ReadInt32();
            // A file may hold fewer grids than the document; grids it leaves out keep their
            // previous status.
            if (numGrids <= warpDocument.CalcGrids.Count)
            {
                Serilog.Log.Debug($"{numGrids} of {warpDocument.CalcGrids.Count} Grids");
            }
            else
            {
	            Serilog.Log.Debug($"Grid count fail");
                throw new Exception("Too many grids in output file");
            }
			
            for (var gridIndex = 0; gridIndex < numGrids; ++gridIndex)
            {
                // Each grid record is a 16-byte GUID, a quoted name, three floats, a point count,
                // then the point values.
                var guidBytes = binaryReader.ReadBytes(16);
                var guid = new Guid(guidBytes);
                var calcGrid = GetCalcGridByGuid(warpDocument, guid);
                if (calcGrid == null)
                {
                    throw new Exception($"Calc Grid {guid} not in Warp Document");
                }

                var name = ReadDoubleQuoteString(binaryReader);
                var min = binaryReader.ReadSingle();
                var max = binaryReader.ReadSingle();
                var avg = binaryReader.ReadSingle();

                var pointValueDescriptions = calcGrid.CalcType.GetPointValueDescriptions();

				var numGridPoints = binaryReader.ReadInt32();
				if (numGridPoints != calcGrid.CalcPoints.Length)
				{
					throw new Exception("Point count mismatch");
				}

				for (var i = 0; i < calcGrid.CalcPoints.Length; i++)
                {
	                // Floats are stored point by point, and each is set under the name of the
	                // matching entry in the calc type's point value descriptions.
	                for (var j = 0; j < calcGrid.ValueDescriptions.Count; j++)
	                {
		                var result = binaryReader.ReadSingle();
		                calcGrid.CalcPoints[i].SetValue(pointValueDescriptions[j].Name, result);
	                }
                    
                    

                    calcGrid.CalcPoints[i].Id = ++index;
                }

                calcGrid.CalcStatus = CalcStatus.CALCULATED;

				Console.Write(".");
            }
            Console.Write("\n");
        }
        else
        {
            throw new Exception($"{outputFile} does not exist");
        }
	}
	
	
	/// <summary>
	/// Skips bytes up to the first double quote, then collects characters until the next quote and
	/// consumes it, leaving the reader just past the string.
	/// </summary>
	static string ReadDoubleQuoteString(BinaryReader reader)
	{
		int value;

		try
		{
			// Read until a double quote is encountered.
			do
			{
				value = reader.ReadByte();
			} while (value != (int)'"');
		}
		catch (EndOfStreamException)
		{
			throw new InvalidDataException("Opening quote for string not found before end of stream.");
		}

		var builder = new System.Text.StringBuilder();

		// Read characters until the next double quote is encountered.
		while (true)
		{
			
			try
			{
				// peek at the next value
				value = reader.PeekChar();
			}
			catch (EndOfStreamException)
			{
				throw new InvalidDataException("Closing quote for string not found before end of stream.");
			}

			// if this is the closing quote, stop without asvancing the cursor
			if (value == (int)'"')
			{
				reader.ReadByte(); // ...and advance the cursor past the double quote.
				break;
			}

			builder.Append(reader.ReadChar()); // Now consume the non-terminating character.
		}

		return builder.ToString();
	}
	/// <summary>
	/// The file counts as locked when an exclusive read-write open throws IOException; a successful
	/// probe stream is closed before returning false.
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


	/// <summary>
	/// Linear search that returns the first grid with this GUID, or null, which the caller turns
	/// into an exception.
	/// </summary>
	static WarpCalcGrid GetCalcGridByGuid(WarpDesignerDocument warpDocument, Guid guid)
	{
		foreach (var warpCalcGrid in warpDocument.CalcGrids)
		{
			if (warpCalcGrid.Guid == guid)
			{
				return warpCalcGrid;
			}
		}

		return null;
	}
	
}

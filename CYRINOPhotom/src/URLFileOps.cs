using System.IO;

namespace CYRINO.Photom
{
  internal static class URLFileOps
  {
    /// <summary>
    /// Opens an existing text file for reading.
    /// </summary>
    /// <param name="path">Path to the Photometric file used to open the stream.</param>
    /// <returns>A stream reader on the file</returns>
    internal static StreamReader FileOpen(string path)
    {
      // The caller owns the reader and must dispose it.
      return File.OpenText(path);
    }
  }
}

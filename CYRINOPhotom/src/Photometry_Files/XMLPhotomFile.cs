/*
 * Reader for this format whose FileRead returns false for every path, reading nothing.
 */
namespace CYRINO.Photom.Photometry_Files
{
    class XMLPhotomFile : PhotometryFile
    {
        public XMLPhotomFile() { }

        public override bool FileRead(string path)
        {
            return false;
        }
    }
}

/*
 * Reader for this format whose FileRead returns false for every path, reading nothing.
 */
namespace CYRINO.Photom.Photometry_Files
{
    class TM14File : PhotometryFile
    {
        public TM14File() { }

        public override bool FileRead(string path)
        {
            return false;
        }
    }
}

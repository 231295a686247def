/*
 * Base for photometry readers: holds the shared data object and filename, and requires each
 * subclass to implement FileRead.
 */
namespace CYRINO.Photom.Photometry_Files;

public abstract class PhotometryFile
{
    internal GenericPhotoData photoData = new();
    internal string? filename = "";
    public GenericPhotoData PhotoData { set { photoData = value; } }
    public string? Filename { get { return filename; } set { filename = value; } }
    public abstract bool FileRead(string path);
}

namespace Display.Font
{
    /// <summary>The glyph atlas the renderer builds for text; the stand-in renderer builds none.</summary>
    public class FontMap
    {
        internal FontMap()
        {
        }
    }
}

namespace Display
{
    /// <summary>The face materials of the render window; the stand-in renderer keeps none.</summary>
    public class Material
    {
        internal Material()
        {
        }
    }
}

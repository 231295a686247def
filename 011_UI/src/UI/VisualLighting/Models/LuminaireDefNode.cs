namespace UI.VisualLighting.Models
{
    /// <summary>
    /// A luminaire definition listed under a scene in the scene tree (<c>SceneNode.Luminaires</c>).
    /// No caller reads a member of it yet.
    /// </summary>
    public sealed class LuminaireDefNode
    {
    }
}

using System;
using Turbolift.WarpClasses;

namespace UI.VisualLighting.Models
{
    /// <summary>
    /// A luminaire definition listed under a scene in the scene tree (<c>SceneNode.Luminaires</c>): the import
    /// preview's row for one definition the scene includes.
    /// </summary>
    public sealed class LuminaireDefNode
    {
        public LuminaireDefNode(WarpLuminaireDefinition definition)
        {
            Guid = definition.Guid;
            Label = definition.Label ?? string.Empty;
            Manufacturer = definition.Manufacturer ?? string.Empty;
            Catalog = definition.Catalog ?? string.Empty;
        }

        public Guid Guid { get; }

        public string Label { get; }

        public string Manufacturer { get; }

        public string Catalog { get; }
    }
}

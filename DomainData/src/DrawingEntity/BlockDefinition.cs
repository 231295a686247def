/*
 * Groups child entities into a reusable symbol whose combined extent is cached, and makes
 * transformed or recolored copies of it. Adding children stamps them with this definition's Id and
 * drops the cached box. BoundingBox then unions the children's boxes once and reuses the result.
 * TransformCopy and ColorCopy duplicate the definition first, then change the copy through
 * ApplyTransform or ApplyColor.
 */
using DomainData.Entity;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;

namespace DomainData.DrawingEntity
{
    public class BlockDefinition : BaseDrawingEntity, IRevitCategory, IBuildingDrawingEntity
    {
        readonly List<BaseDrawingEntity> _symbol = new List<BaseDrawingEntity>();

        public string Name { get; set; } = "Not Set";

        /// <summary>
        /// Returns the live list. Items added through it directly skip the ParentBlockDefId stamp
        /// and leave the cached bounds as they were.
        /// </summary>
        public List<BaseDrawingEntity> Symbol => _symbol;

        [DisplayName("Category")]
        public Guid RevitCategoryId { get; set; }

        [Category("DEBUG")]
        public bool IsBuildingDrawingEntity { get; set; }

        public BlockDefinition(Guid drawingId) : base(drawingId)
        {
        }

        public BlockDefinition(Guid drawingId, BaseDrawingEntity[] ents) : base(drawingId)
        {
            AddToSymbol(ents);
        }

        public BlockDefinition(Guid drawingId, BaseDrawingEntity ent) : base(drawingId)
        {
            AddToSymbol(ent);
        }

        internal BlockDefinition() : base(Guid.Empty)
        {

        }

        public void AddToSymbol(BaseDrawingEntity drawingEntity)
        {
            _bounds = null;
            drawingEntity.ParentBlockDefId = Id;
            _symbol.Add(drawingEntity);
        }

        public void AddToSymbol(BaseDrawingEntity[] drawingEntity, bool replace = false)
        {
            if (replace)
            {
                // With replace set, the list is emptied first, so it ends up holding only the new
                // items; otherwise they are appended after the existing ones.
                _symbol.Clear();
            }
            foreach (var item in drawingEntity)
            {
                AddToSymbol(item);
            }
        }

        public void ClearSymbol()
        {
            _bounds = null;
            _symbol.Clear();
        }

        public override BoundingBox BoundingBox()
        {
            // Changing a child directly does not reset this cache; AddToSymbol, ClearSymbol and
            // ApplyTransform do.
            if (_bounds != null)
                return _bounds;

            _bounds = new BoundingBox();

            foreach (var item in Symbol)
            {
                _bounds.Add(item.BoundingBox());
            }

            return _bounds;
        }

        public override void ApplyTransform(Transform transform)
        {
            _bounds = null;
            foreach (var item in Symbol)
            {
                // Each child applies the transform itself. A child type without an override throws
                // NotSupportedException from the base class, and children already handled stay
                // transformed.
                item.ApplyTransform(transform);
            }
        }

        public BlockDefinition TransformCopy(Transform transform)
        {
            BlockDefinition coloredBlock = Duplicate() as BlockDefinition;
            coloredBlock.ApplyTransform(transform);
            return coloredBlock;
        }

        public void ApplyColor(Color? color)
        {
            // A null color leaves every child unchanged. Otherwise only Mesh and Polygon children
            // are recolored, and other kinds are skipped.
            if (color == null)
                return;
            foreach (var item in Symbol)
            {
                if (item is Mesh mesh)
                {
                    mesh.Color = color.Value;
                }
                else if (item is Polygon polygon)
                {
                    polygon.Color = color.Value;
                }
            }
        }

        public BlockDefinition ColorCopy(Color? color)
        {
            BlockDefinition coloredBlock = Duplicate() as BlockDefinition;
            coloredBlock.ApplyColor(color);
            return coloredBlock;
        }
    }
}

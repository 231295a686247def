/*
 * Places a block definition in a drawing. A Transform supplies the basepoint, rotation and
 * per-axis scale applied to the definition's symbol. The BlockDefinition setter keeps the
 * definition reference and its id in step, and the name and category are read through it.
 * Orientation, tilt and roll are exposed in degrees and rebuilt into a new rotation matrix on each
 * set. Move and Rotate change only the Transform, and the definition's geometry is read only when
 * computing bounds.
 */
using DomainData.GeometryMath;
using System.ComponentModel;
using System.Linq;

namespace DomainData.DrawingEntity
{
    public class BlockInsert : BaseDrawingEntity, IRevitCategory, ITransformable, IBuildingDrawingEntity
    {
        private Guid? _blockDefinitionId;
        private BlockDefinition? _blockDefinition;
        [Browsable(false)]
        public Transform Transform { get; set; } = new Transform();

        public BlockInsert(Guid drawingId)
            : base(drawingId)
        {
            // Both public constructors start with an empty definition in the same drawing.
            // BlockName and RevitCategoryId therefore come from it, rather than from the fallbacks
            // used when the private constructor leaves it null.
            BlockDefinition = new BlockDefinition(drawingId);
        }

        public BlockInsert(Guid id, Guid drawingId) : base(id, drawingId)
        {
            BlockDefinition = new BlockDefinition(drawingId);
        }

        private BlockInsert() : base(Guid.Empty)
        {
        }

        [Category("DEBUG")]
        public virtual XYZ Basepoint { get => this.Transform.Basepoint; set => this.Transform.Basepoint = value; }
        public OrientationMatrix OrientationMatrix { get => this.Transform.Rotation; set => this.Transform.Rotation = value; }
        [DisplayName("Block Id")]
        [Category("DEBUG")]
        public Guid? BlockDefinitionId
        {
            // Setting only the id drops the held definition, so BlockName falls back to "unknown"
            // until a definition is assigned again.
            get => _blockDefinitionId; private set
            {
                _blockDefinitionId = value;
                _blockDefinition = null;
            }
        }

        [DisplayName("Block")]
        public string BlockName => _blockDefinition?.Name ?? "unknown";
        [DisplayName("Category")]
        public virtual Guid RevitCategoryId => _blockDefinition?.RevitCategoryId ?? Guid.Empty;

        [Category("DEBUG")]
        public bool IsBuildingDrawingEntity { get; set; }

        public BlockDefinition BlockDefinition
        {
            get => _blockDefinition;
            set
            {
                _blockDefinition = value;
                // Assigning null stores Guid.Empty as the id, not null.
                _blockDefinitionId = _blockDefinition?.Id ?? Guid.Empty;
            }
        }

        [Category("DEBUG")]
        [Description("Degree")]
        public virtual double Orientation
        {
            get => OrientationMatrix.OrientationDegrees;
            // Only the heading changes: Tilt and Roll are read back from the current matrix in
            // radians and passed through unchanged. Example: setting 90 stores 90.ToRadians() as
            // the new heading.
            set => OrientationMatrix = new OrientationMatrix(value.ToRadians(), OrientationMatrix.Tilt, OrientationMatrix.Roll);
        }
        [Category("DEBUG")]
        [Description("Degree")]
        public double Tilt
        {
            get => OrientationMatrix.TiltDegrees;
            set => OrientationMatrix = new OrientationMatrix(OrientationMatrix.Orientation, value.ToRadians(), OrientationMatrix.Roll);
        }
        [Category("DEBUG")]
        [Description("Degree")]
        public double Roll
        {
            get => OrientationMatrix.RollDegrees;
            set => OrientationMatrix = new OrientationMatrix(OrientationMatrix.Orientation, OrientationMatrix.Tilt, value.ToRadians());
        }

        /// <summary>
        /// Not cached between calls; it is always recomputed. The symbol's local box corners are
        /// scaled and then rotated to world space around Basepoint. For a
        /// symbol of 0..2 on X with scale 2 and no rotation, the result spans 0..4 from Basepoint.
        /// </summary>
        public override BoundingBox BoundingBox()
        {

            if (_blockDefinition != null && _blockDefinition.Symbol.Any())
            {
                _bounds = new BoundingBox();
                var unRotatedCorners = _blockDefinition.BoundingBox().GetBoxCorners();
                foreach (var item in unRotatedCorners)
                {
                    // Each corner is scaled per axis about the symbol's local origin before it is
                    // rotated about Basepoint. A symbol not centred on its origin therefore also
                    // shifts when scaled.
                    _bounds.Add(OrientationMatrix.TransformLocalLocationToWorld(new XYZ(item.X * Transform.Scale.X, item.Y * Transform.Scale.Y, item.Z * Transform.Scale.Z), Basepoint));
                }

                return _bounds;
            }

            // With no definition or an empty symbol, the box holds only Basepoint: it is valid but
            // has zero width, length and height.
            _bounds = new BoundingBox();
            _bounds.Add(Basepoint);
            return _bounds;
        }

        public override void Move(XYZ displacement)
        {
            // BoundingBox rebuilds _bounds on every call, so no cache reset is needed here.
            Basepoint = Basepoint + displacement;
        }

        public override void Rotate(XYZ pivot, OrientationMatrix deltaRotation)
        {
            // The basepoint is rotated about the pivot as an offset. The insert's own orientation
            // is then composed with the same delta, so the insert swings around the pivot and
            // turns by the same amount.
            var relativeBasePoint = Basepoint - pivot;
            var rotatedRelativeBasePoint = OrientationMatrix.TransformLocalToWorld(relativeBasePoint, deltaRotation);
            this.Basepoint = pivot + rotatedRelativeBasePoint;

            this.OrientationMatrix = OrientationMatrix.Multiply(this.OrientationMatrix, deltaRotation);
        }

        public override IDrawingEntity Mirror(MirrorPlane mirrorPlane)
        {
            // The copy is moved by the gap between the mirrored and current basepoints, so its
            // basepoint lands on the mirror image. Its orientation is then replaced by the plane's
            // mirrored orientation, and scale is left as it was.
            BlockInsert mirrored = (BlockInsert)this.Duplicate();
            var basePoint = mirrorPlane.MirrorPoint(this.Basepoint);
            mirrored.Move(basePoint - this.Basepoint);

            mirrored.OrientationMatrix = mirrorPlane.MirrorLuminaireOrientation(this.OrientationMatrix);
            
            return mirrored;
        }
    }
}

/*
 * Edits the shape, size and placement of one luminaire or photometry item identified by an Id. It
 * listens for LuminaireInputEvent and PhotometryInputEvent, ignores payloads whose Id differs, and
 * loads the matching one into its properties with _publishChange off so that loading publishes
 * nothing. After a load, each setter for shape, dimensions, base point or rotation publishes
 * ShapeTransformUpdateEvent carrying this view model. Mode decides which inputs the view shows and
 * allows editing, and ShapeTypes limits the shape choices to Cylinder and Pole for a visual
 * luminaire named Pole.
 */
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Entity.Products.Luminaire;
using DomainData.Entity.Products.PhotometricData;
using Microsoft.Extensions.Logging;
using Prism.Events;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UICore.Events;

namespace UIToolbars.ShapeTransformInput
{
    public class ShapeTransformInputViewModel : BindableBase
    {
        #region fields
        private readonly IEventAggregator _eventAggregator;
        private readonly ILogger _logger;
        private readonly Guid _id;
        /// <summary>
        /// False until the first matching input finishes loading, so edits before any load are not
        /// published.
        /// </summary>
        private bool _publishChange;
        private bool _usePoleShapeDisplayNames;

        private ShapeTransformMode _mode;

        private ProductShape _selectedShape;
        private double _width;
        private double _length;
        private double _height;
        private double _basepointX;
        private double _basepointY;
        private double _basepointZ;
        private double _tilt;
        private double _orientation;
        private double _roll;

        /// <summary>
        /// Starts as the full selectable list; replaced per luminaire in OnLuminaireInput.
        /// </summary>
        private IReadOnlyList<ProductShape> _shapeTypes = DefaultShapeTypes;
        private string _name = string.Empty;
        private string _shapeString = string.Empty;
        #endregion

        public Guid Id { get { return _id; } }

        /// <summary>
        /// Every ProductShape member except those whose IsSelectableAttribute says false; members
        /// without the attribute are included. Built once, when the type is first used.
        /// </summary>
        private static readonly IReadOnlyList<ProductShape> DefaultShapeTypes =
            Enum.GetValues(typeof(ProductShape))
                .Cast<ProductShape>()
                .Where(shape =>
                {
                    var field = typeof(ProductShape).GetField(shape.ToString());
                    var attr = field?
                        .GetCustomAttribute<IsSelectableAttribute>();
                    return attr?.IsSelectable ?? true;
                })
                .ToArray();

        /// <summary>
        /// Offered for pole luminaires, taken as is without the IsSelectable filter.
        /// </summary>
        private static readonly IReadOnlyList<ProductShape> PoleShapeTypes =
            [ProductShape.Cylinder, ProductShape.Pole];


        public ShapeTransformInputViewModel(Guid id, IEventAggregator eventAggregator, ILogger logger)
        {
            _id = id;
            _logger = logger;
            _eventAggregator = eventAggregator;
            _publishChange = false;

            _eventAggregator.GetEvent<LuminaireInputEvent>().Subscribe(OnLuminaireInput);
            _eventAggregator.GetEvent<PhotometryInputEvent>().Subscribe(OnPhotometryInput);
        }

        /// <summary>
        /// IES data shows its photometric shape and Revit data its shape-plus-distribution text;
        /// other subtypes keep the earlier Mode and ShapeString. Width is not set here and keeps
        /// its last value.
        /// </summary>
        private void OnPhotometryInput(BasePhotometricData photoData)
        {
            if (_id != photoData.Id) return;

            _publishChange = false;

            if (photoData is IesPhotometricData iesData)
            {
                Mode = ShapeTransformMode.Photometry;
                ShapeString = iesData.PhotometricShape.ToString();
            }
            else if (photoData is RevitPhotometricData revitData)
            {
                Mode = ShapeTransformMode.RevitPhotometry;
                ShapeString = revitData.RevitShapePlusDistribution;
            }

            Name = photoData.Name;
            Length = photoData.PhotometricLength;
            Height = photoData.PhotometricHeight;
            BasepointX = photoData.Transform.Basepoint.X;
            BasepointY = photoData.Transform.Basepoint.Y;
            BasepointZ = photoData.Transform.Basepoint.Z;
            Orientation = photoData.Transform.Rotation.OrientationDegrees;
            Tilt = photoData.Transform.Rotation.TiltDegrees;
            Roll = photoData.Transform.Rotation.RollDegrees;
            // Turned back on only after every property is loaded; turning it on publishes nothing
            // by itself.
            _publishChange = true;
        }

        private void OnLuminaireInput(BaseLuminaire luminaire)
        {
            if (_id != luminaire.Id) return;

            _publishChange = false;

            // Revit geometry only gets a fixed label; shape list, selected shape and dimensions
            // keep what the previous load left.
            if (luminaire is RevitLuminaire)
            {
                Mode = ShapeTransformMode.RevitLuminaire;
                ShapeString = "Revit Geometry";
            }
            else if (luminaire is PlaceholderLuminaire placeholderLuminaire)
            {
                Mode = ShapeTransformMode.Luminaire;
                UsePoleShapeDisplayNames = false;
                // Placeholders always get the full list and no pole names, and their stored shape
                // is used without checking it against the list.
                ShapeTypes = DefaultShapeTypes;
                SelectedShape = placeholderLuminaire.Shape;
                Width = placeholderLuminaire.LuminaireWidth;
                Length = placeholderLuminaire.LuminaireLength;
                Height = placeholderLuminaire.LuminaireHeight;
            }
            else if (luminaire is VisualLuminaire visualLuminaire)
            {
                Mode = ShapeTransformMode.Luminaire;
                UsePoleShapeDisplayNames = IsPoleVisualLuminaire(visualLuminaire);
                ShapeTypes = UsePoleShapeDisplayNames
                    ? PoleShapeTypes
                    : DefaultShapeTypes;
                SelectedShape = visualLuminaire.Shape;

                // If the current shape is not in the list, default to cube, or to the first listed shape when cube is not offered
                if (!ShapeTypes.Contains(SelectedShape))
                {
                    // A pole luminaire stored as Cube gets Cylinder, since Cube is not in
                    // [Cylinder, Pole] and Cylinder comes first.
                    SelectedShape = ShapeTypes.Contains(ProductShape.Cube) ? ProductShape.Cube : ShapeTypes.First();
                }

                Width = visualLuminaire.LuminaireWidth;
                Length = visualLuminaire.LuminaireLength;
                Height = visualLuminaire.LuminaireHeight;

            }
            // Name, base point and rotation angles in degrees are loaded for every luminaire type.
            Name = luminaire.Name;
            BasepointX = luminaire.Transform.Basepoint.X;
            BasepointY = luminaire.Transform.Basepoint.Y;
            BasepointZ = luminaire.Transform.Basepoint.Z;
            Orientation = luminaire.Transform.Rotation.OrientationDegrees;
            Tilt = luminaire.Transform.Rotation.TiltDegrees;
            Roll = luminaire.Transform.Rotation.RollDegrees;
            _publishChange = true;
        }
        /// <summary>
        /// Every visibility and editability flag below is computed from Mode, so all six are raised
        /// whenever it is set.
        /// </summary>
        public ShapeTransformMode Mode
        {
            get => _mode;
            set
            {
                SetProperty(ref _mode, value);
                // Recompute the combo-visibility:
                RaisePropertyChanged(nameof(PhotometryShapeStringVisible));
                RaisePropertyChanged(nameof(LuminaireShapeComboVisible));
                RaisePropertyChanged(nameof(DimensionEditable));
                RaisePropertyChanged(nameof(OffsetEditable));
                RaisePropertyChanged(nameof(OrientationEditable));
                RaisePropertyChanged(nameof(LuminaireShapeComboEditable));
            }
        }

        public IEnumerable<ProductShape> ShapeTypes
        {
            get => _shapeTypes;
            private set
            {
                // Copied to an array so a later change to the passed sequence cannot alter the
                // list; the change is raised even when the same list is set again.
                _shapeTypes = value.ToArray();
                RaisePropertyChanged(nameof(ShapeTypes));
            }
        }

        public bool UsePoleShapeDisplayNames
        {
            get => _usePoleShapeDisplayNames;
            private set => SetProperty(ref _usePoleShapeDisplayNames, value);
        }

        /// <summary>
        /// Luminaire mode shows the shape combo and allows editing dimensions, offset and
        /// orientation; Photometry shows the shape text and allows offset and orientation;
        /// RevitPhotometry and RevitLuminaire only show the shape text and allow no edits.
        /// </summary>
        public bool PhotometryShapeStringVisible =>
            Mode == ShapeTransformMode.Photometry
            || Mode == ShapeTransformMode.RevitPhotometry
            || Mode == ShapeTransformMode.RevitLuminaire;
        public bool LuminaireShapeComboVisible => Mode == ShapeTransformMode.Luminaire;
        public bool LuminaireShapeComboEditable => Mode == ShapeTransformMode.Luminaire;
        public bool DimensionEditable => Mode == ShapeTransformMode.Luminaire;
        public bool OffsetEditable => Mode == ShapeTransformMode.Luminaire || Mode == ShapeTransformMode.Photometry;
        public bool OrientationEditable => Mode == ShapeTransformMode.Luminaire || Mode == ShapeTransformMode.Photometry;

        public ProductShape SelectedShape
        {
            get => _selectedShape;
            set
            {
                // PublishChange runs whether or not SetProperty saw a new value, so setting the
                // same shape still publishes once publishing is on.
                SetProperty(ref _selectedShape, value);
                PublishChange();
            }
        }
        /// <summary>
        /// Display only: a name change publishes nothing.
        /// </summary>
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public string ShapeString
        {
            get => _shapeString;
            set
            {
                SetProperty(ref _shapeString, value);
                PublishChange();
            }
        }

        /// <summary>
        /// Width, Length and Height follow the same pattern: store, then publish one update per
        /// assignment.
        /// </summary>
        public double Width
        {
            get => _width;
            set
            {
                SetProperty(ref _width, value);
                PublishChange();
            }
        }

        public double Length
        {
            get => _length;
            set
            {
                SetProperty(ref _length, value);
                PublishChange();
            }
        }

        public double Height
        {
            get => _height;
            set
            {
                SetProperty(ref _height, value);
                PublishChange();
            }
        }

        /// <summary>
        /// Base point coordinates are copied from the item's Transform and publish like the
        /// dimensions.
        /// </summary>
        public double BasepointX
        {
            get => _basepointX;
            set
            {
                SetProperty(ref _basepointX, value);
                PublishChange();
            }
        }

        public double BasepointY
        {
            get => _basepointY;
            set
            {
                SetProperty(ref _basepointY, value);
                PublishChange();
            }
        }

        public double BasepointZ
        {
            get => _basepointZ;
            set
            {
                SetProperty(ref _basepointZ, value);
                PublishChange();
            }
        }

        /// <summary>
        /// Tilt, Orientation and Roll hold degrees, as read from the Rotation's Degrees values.
        /// </summary>
        public double Tilt
        {
            get => _tilt;
            set
            {
                SetProperty(ref _tilt, value);
                PublishChange();
            }
        }

        public double Orientation
        {
            get => _orientation;
            set
            {
                SetProperty(ref _orientation, value);
                PublishChange();
            }
        }

        public double Roll
        {
            get => _roll;
            set
            {
                SetProperty(ref _roll, value);
                PublishChange();
            }
        }

        /// <summary>
        /// Sends the whole view model, so subscribers can read Id and every current value from one
        /// payload; while a load is running _publishChange is false and nothing is sent.
        /// </summary>
        private void PublishChange()
        {
            if (_publishChange) _eventAggregator.GetEvent<ShapeTransformUpdateEvent>().Publish(this);
        }

        /// <summary>
        /// Exact name match ignoring case: "pole" or "POLE" qualifies, "Pole 2" does not.
        /// </summary>
        private static bool IsPoleVisualLuminaire(VisualLuminaire luminaire) =>
            string.Equals(luminaire.Name, "Pole", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prism event whose payload is the view model that changed.
    /// </summary>
    public class ShapeTransformUpdateEvent : PubSubEvent<ShapeTransformInputViewModel>
    {
    }
}

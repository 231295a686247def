/*
 * Drives the symbol properties panel of the symbol designer. It tracks which product is being
 * edited, exposes that product's luminaire color, and builds one ComponentGroupViewModel per
 * component found in the tree selection. It reads and writes the scratch project data handed over
 * when a designer session starts, so product lookups return nothing outside a session. Tree
 * selections reach OnSelectionChanged, which limits the product's properties to the selected
 * subtree and groups each one under a root from ResolveGroupRoot. It then orders the groups by the
 * product's own property order and creates input view models for each luminaire and photometry
 * document, announcing them through further events.
 */
using System.Collections.ObjectModel;
using System.Drawing;
using Microsoft.Extensions.Logging;
using DomainData.Entity.Products;
using DomainData.Entity.Products.Luminaire;
using DomainData.Entity.Products.PhotometricData;
using DomainData.Project;
using DomainLogic.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using UICore.Events;
using UIToolbars.ShapeTransformInput;

namespace UIToolbars.SymbolProperties
{
    public class SymbolPropertiesViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly ILogger _logger;
        /// <summary>
        /// Set by an edit request or a tree selection; HasProduct and LuminaireColor depend on it.
        /// </summary>
        private Guid? _currentProductId;
        /// <summary>
        /// Scratch data of the open designer session, or null when none is open.
        /// </summary>
        private IProjectData _activeData;

        public ObservableCollection<ComponentGroupViewModel> Groups { get; } = new ObservableCollection<ComponentGroupViewModel>();
        /// <summary>
        /// These are computed properties, so every change to Groups or the product id is followed
        /// by a manual RaisePropertyChanged.
        /// </summary>
        public bool HasGroups => Groups.Count > 0;
        public bool HasProduct => _currentProductId.HasValue;

        public Color LuminaireColor
        {
            get
            {
                // Without a product or session data the default factory color is returned. The
                // same default is used when the product is not found or has no color of its own.
                if (!_currentProductId.HasValue || _activeData == null)
                {
                    return SymbolFactory.LuminaireColor;
                }

                var product = _activeData.GetEntity<BaseProductDefinition>(_currentProductId.Value);
                return product?.LuminaireColor ?? SymbolFactory.LuminaireColor;
            }
            set
            {
                // Without a product or session data the setter does nothing.
                if (!_currentProductId.HasValue || _activeData == null)
                {
                    return;
                }

                var product = _activeData.GetEntity<BaseProductDefinition>(_currentProductId.Value);
                if (product == null)
                {
                    return;
                }

                product.LuminaireColor = value;

                // The change is committed as not undoable and without change watchers. Listeners
                // then receive the product id through SymbolColorChangedEvent.
                var change = new EntityChange
                {
                    IsUndoable = false,
                    ApplyChangeWatchers = false
                };
                change.TrackChanged(product);
                _activeData.CommitChange(change);

                RaisePropertyChanged(nameof(LuminaireColor));
                _eventAggregator.GetEvent<SymbolColorChangedEvent>().Publish(_currentProductId.Value);
            }
        }

        public SymbolPropertiesViewModel(IEventAggregator eventAggregator, ILogger logger)
        {
            _eventAggregator = eventAggregator;
            _logger = logger;

            // The third argument keeps a strong reference to this view model, so the subscriptions
            // stay active for as long as the event aggregator holds them.
            _eventAggregator.GetEvent<ProductSymbolEditEvent>().Subscribe(OnProductSymbolEdit, ThreadOption.PublisherThread, true);
            _eventAggregator.GetEvent<SymbolTreeSelectionChangedEvent>().Subscribe(OnSelectionChanged, ThreadOption.PublisherThread, true);
            _eventAggregator.GetEvent<SymbolDesignerSessionEvent>().Subscribe(OnSessionStarted, ThreadOption.PublisherThread, true);
            _eventAggregator.GetEvent<SymbolDesignerSessionClosedEvent>().Subscribe(OnSessionClosed, ThreadOption.PublisherThread, true);
        }

        private void OnSessionStarted(SymbolDesignerSessionPayload payload)
        {
            // A new session replaces the data source and empties the groups built from the
            // previous data.
            _activeData = payload.ScratchData;
            Groups.Clear();
            RaisePropertyChanged(nameof(HasGroups));
            RaisePropertyChanged(nameof(LuminaireColor));
        }

        private void OnSessionClosed()
        {
            // Only the data source is dropped. Groups and the product id remain, and lookups
            // return nothing until the next session.
            _activeData = null;
        }

        private void OnProductSymbolEdit(Guid productId)
        {
            _currentProductId = productId;
            Groups.Clear();
            RaisePropertyChanged(nameof(HasGroups));
            RaisePropertyChanged(nameof(HasProduct));
            RaisePropertyChanged(nameof(LuminaireColor));
        }

        private void OnSelectionChanged(SymbolTreeSelection selection)
        {
            // The product id is taken even when the product cannot be found, so HasProduct follows
            // the selection.
            _currentProductId = selection.ProductId;
            RaisePropertyChanged(nameof(HasProduct));

            var product = _activeData?.GetEntity<BaseProductDefinition>(selection.ProductId);
            // Without session data or a matching product, the panel shows no groups and the
            // default color.
            if (product == null)
            {
                Groups.Clear();
                RaisePropertyChanged(nameof(HasGroups));
                RaisePropertyChanged(nameof(LuminaireColor));
                return;
            }

            RaisePropertyChanged(nameof(LuminaireColor));

            // Maps every SubProduct id to its name, so groups can later be named after the
            // SubProduct a document sits under.
            var subProductNameById = product.Properties.OfType<SubProduct>()
                .ToDictionary(subprod => subprod.Id, subprod => subprod.Name);

            // The tree marked the clicked node's subtree (or the product subtree).
            // Restrict candidates to that subtree before grouping.
            var scopeIds = selection.SelectedPropertyId.HasValue
                ? selection.DescendantIds.Prepend(selection.SelectedPropertyId.Value)
                : selection.DescendantIds;
            var scopeSet = scopeIds.ToHashSet();
            // An empty scope means nothing is selected beneath the product, so the panel is
            // emptied.
            if (scopeSet.Count == 0)
            {
                Groups.Clear();
                RaisePropertyChanged(nameof(HasGroups));
                return;
            }

            // Candidates keep the product's property order. Their ids must be unique, since
            // ToDictionary throws on a duplicate key.
            var candidates = product.Properties.Where(p => scopeSet.Contains(p.Id)).ToList();
            var byId = candidates.ToDictionary(p => p.Id);

            // Records the position of each property in the product for sorting group roots; a
            // repeated id keeps its last position.
            var orderIndex = new Dictionary<Guid, int>();
            for (int i = 0; i < product.Properties.Count; i++)
            {
                orderIndex[product.Properties[i].Id] = i;
            }

            Groups.Clear();

            // Each bucket is a value tuple, so the copy read by TryGetValue must be written back
            // once it is filled. A new root starts as a tuple of nulls.
            var rootBucket = new Dictionary<Guid, (SubProduct sub, BaseLuminaire shadingSystem, IesPhotometricData photometry)>();
            var rootOrder = new List<Guid>();

            foreach (var prop in candidates)
            {
                var root = ResolveGroupRoot(prop, byId);
                if (!rootBucket.TryGetValue(root, out var entry))
                {
                    rootOrder.Add(root);
                }

                // A SubProduct always replaces the stored one, while only the first luminaire and
                // the first photometry reaching a root are kept. Any other property type leaves
                // the bucket unchanged.
                switch (prop)
                {
                    case SubProduct sub:
                        entry.sub = sub;
                        break;
                    case BaseLuminaire ss when entry.shadingSystem == null:
                        entry.shadingSystem = ss;
                        break;
                    case IesPhotometricData phot when entry.photometry == null:
                        entry.photometry = phot;
                        break;
                }

                rootBucket[root] = entry;
            }

            // Groups appear in the order of their root within the product; roots missing from the
            // index sort last.
            rootOrder.Sort((a, b) => orderIndex.GetValueOrDefault(a, int.MaxValue).CompareTo(orderIndex.GetValueOrDefault(b, int.MaxValue)));

            foreach (var root in rootOrder)
            {
                var bucket = rootBucket[root];
                // A root reached only by properties of other types gets no group.
                if (bucket.sub == null && bucket.shadingSystem == null && bucket.photometry == null)
                {
                    continue;
                }

                ShapeTransformInputViewModel shadingSystemDocViewModel = null;
                if (bucket.shadingSystem != null)
                {
                    shadingSystemDocViewModel = new ShapeTransformInputViewModel(bucket.shadingSystem.Id, _eventAggregator, _logger);
                    // Each created document view model is announced with its entity, one event per
                    // luminaire and one per photometry.
                    _eventAggregator.GetEvent<LuminaireInputEvent>().Publish(bucket.shadingSystem);
                }

                ShapeTransformInputViewModel photometryDocViewModel = null;
                if (bucket.photometry != null)
                {
                    photometryDocViewModel = new ShapeTransformInputViewModel(bucket.photometry.Id, _eventAggregator, _logger);
                    _eventAggregator.GetEvent<PhotometryInputEvent>().Publish(bucket.photometry);
                }

                // Group display name: the SubProduct's name, else the name of the
                // SubProduct a document sits under, else the first non-empty
                // document name, else "Component".
                string groupName;
                // For example, if the selection covers only a luminaire named Lens whose parent is
                // the SubProduct Arm, bucket.sub is null and the name map yields Arm. If Arm's
                // name were blank, Lens would be used instead.
                if (!string.IsNullOrWhiteSpace(bucket.sub?.Name))
                {
                    groupName = bucket.sub.Name;
                }
                else if (bucket.shadingSystem?.ParentPropertyId is Guid ssParentId &&
                         subProductNameById.TryGetValue(ssParentId, out var ssName) &&
                         !string.IsNullOrWhiteSpace(ssName))
                {
                    groupName = ssName;
                }
                else if (bucket.photometry?.ParentPropertyId is Guid photParentId &&
                         subProductNameById.TryGetValue(photParentId, out var photName) &&
                         !string.IsNullOrWhiteSpace(photName))
                {
                    groupName = photName;
                }
                else if (!string.IsNullOrWhiteSpace(bucket.shadingSystem?.Name))
                {
                    groupName = bucket.shadingSystem.Name;
                }
                else if (!string.IsNullOrWhiteSpace(bucket.photometry?.Name))
                {
                    groupName = bucket.photometry.Name;
                }
                else
                {
                    groupName = "Component";
                }

                var groupVm = new ComponentGroupViewModel(groupName, shadingSystemDocViewModel, photometryDocViewModel, bucket.sub);

                if (photometryDocViewModel != null && _currentProductId.HasValue)
                {
                    // The ids are copied into locals so the command targets this group's product
                    // and photometry even if the selection changes later.
                    var capturedProductId = _currentProductId.Value;
                    var capturedPhotometryId = photometryDocViewModel.Id;
                    // Only flag when the photometry's parent is a SubProduct
                    // on the product.
                    var targetIsSubProduct = bucket.photometry.ParentPropertyId.HasValue &&
                        product.Properties.OfType<SubProduct>().Any(s => s.Id == bucket.photometry.ParentPropertyId.Value);
                    groupVm.ChangeIesCommand = new DelegateCommand(() =>
                    {
                        _eventAggregator.GetEvent<OpenProductSearchEvent>().Publish(new ProductSearchAction
                        {
                            Action = ProductSearchAction.ProductAction.Replace,
                            TargetProduct = capturedProductId,
                            TargetPhotometryId = capturedPhotometryId,
                            TargetIsSubProduct = targetIsSubProduct
                        });
                    });
                }

                Groups.Add(groupVm);
            }

            // Raised once after the whole rebuild rather than for each added group.
            RaisePropertyChanged(nameof(HasGroups));
        }

        /// <summary>
        /// Walks up to the nearest SubProduct in scope, falling back to the
        /// topmost luminaire in the ancestry, else the property itself.
        /// </summary>
        private static Guid ResolveGroupRoot(BaseProductProperties prop, IReadOnlyDictionary<Guid, BaseProductProperties> scopeById)
        {
            // Take a photometry P under luminaire L under SubProduct S. With all three in scope
            // the walk returns S; if S is outside the scope it returns L; a lone P returns P
            // itself.
            BaseProductProperties current = prop;
            Guid? lastShadingSystem = null;
            while (true)
            {
                if (current is SubProduct)
                {
                    return current.Id;
                }

                if (current is BaseLuminaire)
                {
                    // Overwritten at each luminaire passed, so the one highest in the in-scope
                    // chain wins.
                    lastShadingSystem = current.Id;
                }

                // The walk stops at the first parent that is missing or outside the scope, so the
                // result is always an in-scope property or the starting property.
                if (!current.ParentPropertyId.HasValue ||
                    !scopeById.TryGetValue(current.ParentPropertyId.Value, out var parent))
                {
                    return lastShadingSystem ?? prop.Id;
                }

                current = parent;
            }
        }
    }
}

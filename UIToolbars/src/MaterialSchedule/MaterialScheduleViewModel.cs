/*
 * Keeps an editable grid of materials in step with the project's entity store. It builds one row
 * per Material and OverrideMaterial, writes user edits back as tracked changes, and reacts to the
 * store's change events to add, remove or refresh rows. Edits go from a row's PropertyChanged
 * through ApplyEdit to CommitChange, and changes carrying the edit label are not fed into
 * UpdateInPlace. Every rebuild or edit reruns the "Materials" audit, which moves flagged rows to
 * the front and is published only when it differs from the last result. Surface counts and areas
 * come from a background load calculation cached in materialLoad.
 */
#nullable enable
using DomainData.DrawingEntity;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using UICore.Events;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using UICore;
using DomainData.Project;
using DomainData.Entity;
using DomainData.Entity.Audit;
using DomainData.Entity.RevitProperties;
using DomainData.GeometryMath;
using DomainLogic.Audits;
using DomainLogic.Services;



namespace UIToolbars.MaterialSchedule
{
    class MaterialScheduleViewModel : BindableNaviableBase
    {
        /// <summary>
        /// Project entity store: read to build rows and written to through CommitChange; its
        /// OnEntityChange event drives most table updates.
        /// </summary>
        private readonly IProjectData data;
        /// <summary>
        /// Label put on changes committed by ApplyEdit; Data_OnEntityChange compares against it so
        /// these committed override edits don't reach UpdateInPlace.
        /// </summary>
        private readonly string EditLabel = "Edit Materials";
        /// <summary>
        /// Hot key bindings from user settings, scanned in order by GetCommandIdForHotKey.
        /// </summary>
        private readonly List<HotKey> hotKeys;
        bool canDelete = false;
        /// <summary>
        /// Raised with the last row added by an override-add change so the view can bring it into
        /// view; nothing happens when no handler is attached.
        /// </summary>
        public event Action<MaterialData>? ScrollIntoViewRequested;
        public bool EditMaterials { get; set; }
        private MaterialData? lastSelected;
        Visibility showWarnings = Visibility.Collapsed;
        string? warningText;
        private readonly IDialogService dialogService;
        private readonly IEventAggregator eventAggregator;
        /// <summary>
        /// Runs the "Materials" audit and supplies per-row error warnings, built over the same
        /// project data.
        /// </summary>
        private readonly AuditManager auditMgr;
        /// <summary>
        /// Per-material surface counts and areas keyed by material Id. An empty dictionary means
        /// "not computed", which GetMaterialLoad treats as the cue to compute. After a failed load
        /// it holds a single Guid.Empty entry, so it stays non-empty and no retry happens until an
        /// added Material or a changed Mesh clears it.
        /// </summary>
        private Dictionary<Guid, DomainLogic.Services.RelativeCalculationLoad.CategoryLoad> materialLoad;
        private Visibility showTable;
        private Visibility showError;
        /// <summary>
        /// Last audit result published; PublishAuditChanges compares new results against it to
        /// suppress repeated events.
        /// </summary>
        List<IAuditResult> lastAudit = new List<IAuditResult>();

        /// <summary>
        /// Sets up commands, subscribes to entity changes and then builds the table, so rows are
        /// filled from the store as soon as the view model exists.
        /// </summary>
        public MaterialScheduleViewModel(IRegionManager regionManager, IProjectData data, IDialogService dialogService, IEventAggregator eventAggregator, UserAppSettings settings)
            : base(regionManager)
        {
            this.data = data;
            this.dialogService = dialogService;
            this.eventAggregator = eventAggregator;
            hotKeys = settings.HotKeys;
            auditMgr = new AuditManager(data);
            materialLoad = new Dictionary<Guid, DomainLogic.Services.RelativeCalculationLoad.CategoryLoad>();
            TableData = new ObservableCollection<MaterialData>();
            // Read once here, so the flag is not re-evaluated later.
            ShowDebugButtons = FeatureFlags.Debug ? Visibility.Visible : Visibility.Collapsed;
            AddCommand = new DelegateCommand(AddMaterial);
            OpenPopupCommand = new DelegateCommand(OpenPopup);
            ApplyOverridesCommand = new DelegateCommand(ApplyOverrides);
            ResetReflectancesCommand = new DelegateCommand(ResetReflectances);
            // The remove command's enabled state follows CanDelete, which LastSelected turns on
            // only for user-defined rows.
            RemoveCommand = new DelegateCommand(ConfirmRemove).ObservesCanExecute(() => CanDelete);
            CloseCommand = new DelegateCommand(CloseSchedule);
            data.OnEntityChange += Data_OnEntityChange;
            SetupTable();
        }

        /// <summary>
        /// Navigation does nothing here; the table is built in the constructor and kept current by
        /// change events.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {

        }

        /// <summary>
        /// Handles a change set with the first matching branch only, in this order: added Material,
        /// changed OverrideMaterial not labeled as an edit, changed Mesh, removed OverrideMaterial,
        /// added OverrideMaterial. A change set that both removes and adds overrides is therefore
        /// handled only as a removal. Updates to TableData are passed through
        /// ThreadHelper.InvokeIfNecessary.
        /// </summary>
        private void Data_OnEntityChange(object? sender, IEntityChange e)
        {
            if (e.GetAdded().OfType<Material>().Any())
            {
                // New materials have no load entry yet, so clearing the cache makes the next
                // GetMaterialLoad recompute.
                materialLoad.Clear();
                // Warnings are always refreshed, but the full rebuild runs only when the table is
                // empty, so an added Material on a filled table only updates warnings.
                ThreadHelper.InvokeIfNecessary(() =>
                {
                    UpdateWarnings();
                    /// Update is going to come back added only because it is being reset. The SetupTable will add the changed value. 
                    if (TableData.Count == 0)
                    {
                        SetupTable(); ///Only process first call
                    }
                });
            }
            else if (e.GetChanged().OfType<OverrideMaterial>().Any() && e.Label != EditLabel)
            {
                // Refreshes the affected rows in place instead of rebuilding, which keeps the
                // current selection.
                UpdateInPlace(e.GetChanged().OfType<OverrideMaterial>().ToList());
            }
            else if (e.GetChanged().OfType<Mesh>().Any())
            {
                // Geometry changed, so per-material counts and areas are stale; the recompute
                // below is started without awaiting it.
                materialLoad.Clear();
                GetMaterialLoad();
            }
            else if (e.GetRemoved().OfType<OverrideMaterial>().Any())
            {
                ThreadHelper.InvokeIfNecessary(() =>
                {
                    var removedMaterials = e.GetRemoved().OfType<OverrideMaterial>();
                    foreach (var mat in removedMaterials)
                    {
                        MaterialData? currentRow = TableData.FirstOrDefault(x => x.Id == mat.Id);
                        if (currentRow != null)
                        {
                            // Detaching first stops later property changes on the dropped row from
                            // reaching ApplyEdit.
                            currentRow.PropertyChanged -= Material_PropertyChanged;
                            this.TableData.Remove(currentRow);
                        }
                    }
                    UpdateWarnings();
                });
                return;
            }
            else if (e.GetAdded().OfType<OverrideMaterial>().Any())
            {
                ThreadHelper.InvokeIfNecessary(() =>
                {
                    var materialsToAdd = e.GetAdded().OfType<OverrideMaterial>();
                    var addedRows = new List<MaterialData>();

                    foreach (var mat in materialsToAdd)
                    {
                        var newRow = CreateRow(mat);
                        TableData.Add(newRow);
                        addedRows.Add(newRow);
                    }
                    // Sorting happens first and UpdateWarnings may then move flagged rows to the
                    // top, so the final order is label order except for warned rows.
                    SortTableDataByLabel();
                    UpdateWarnings();

                    // scroll to the last added row
                    var last = addedRows.LastOrDefault();
                    if (last != null)
                    {
                        // Selecting the new row also enables removal, because override rows are
                        // created with UserDefined set.
                        LastSelected = last;
                        ScrollIntoViewRequested?.Invoke(last);
                    }
                });
            }

        }

        /// <summary>
        /// Rebuilds every row from the store: detaches old rows, lists Materials and then
        /// OverrideMaterials, sorts by label, applies audit ordering and starts the load
        /// calculation. Any exception empties the table, publishes a HandledExceptionEvent and
        /// swaps the table for the error view.
        /// </summary>
        internal void SetupTable()
        {
            try
            {
                ShowTable = Visibility.Visible;
                ShowError = Visibility.Collapsed;
                foreach (MaterialData row in TableData)
                {
                    // Old rows are detached so they no longer reach ApplyEdit once they are
                    // dropped.
                    row.PropertyChanged -= Material_PropertyChanged;
                }
                TableData.Clear();
                // Clearing the selection also disables removal through CanDelete.
                LastSelected = null;
                // Counts and areas come from whatever materialLoad holds now, possibly nothing;
                // GetMaterialLoad fills them in afterwards.
                var colorMaterials = data.GetEntityType<Material>().Select(x => CreateRow(x)).ToList();

                var overrides = data.GetEntityType<OverrideMaterial>().Select(x => CreateRow(x)).ToList();

                colorMaterials.AddRange(overrides);

                TableData.AddRange(colorMaterials);
                SortTableDataByLabel();
                UpdateWarnings();
                // Not awaited: the load fills Surfaces and Area on these rows later, and any
                // failure inside the async method ends up in its returned task rather than in this
                // catch.
                GetMaterialLoad();
            }
            catch (Exception e)
            {
                this.TableData.Clear();
                eventAggregator.GetEvent<HandledExceptionEvent>().Publish(new HandledExceptionData { Exception = e, Source = "MaterialScheduleViewModel.SetupTable" });
                ShowTable = Visibility.Collapsed;
                ShowError = Visibility.Visible;
            }
        }
        /// <summary>
        /// SetupTable keeps ShowTable and ShowError opposite: the table is shown with the error
        /// hidden, or the reverse after a failure.
        /// </summary>
        public Visibility ShowTable
        {
            get { return showTable; }
            set { SetProperty(ref showTable, value); }
        }
        public Visibility ShowError
        {
            get { return showError; }
            set { SetProperty(ref showError, value); }
        }
        public Visibility ShowEdits { get; set; }
        public Visibility ShowWarnings
        {
            get { return showWarnings; }
            set { SetProperty(ref showWarnings, value); }
        }

        /// <summary>
        /// Reruns the audit, shows the warning banner when there are results, publishes the result
        /// when it changed, joins the messages into WarningText and moves each warned row to the
        /// top with fresh error warnings. Returns true only when the audit found something. For
        /// example, messages "A" and "B" give "A", a new line, then "B".
        /// </summary>
        private bool UpdateWarnings()
        {
            var audRslt = this.auditMgr.ExecuteAudit("Materials");
            ShowWarnings = audRslt.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Reset to null first, so an audit with no results clears old banner text.
            WarningText = null;
            PublishAuditChanges(audRslt);
            if (audRslt.Count > 0)
            {
                WarningText = "";
                foreach (var item in audRslt)
                {
                    // A separator goes only between messages, never before the first one.
                    if (WarningText.Length > 0)
                    {
                        WarningText += Environment.NewLine;
                    }
                    WarningText += item.Message;
                }
                WarningText?.Trim();
                /// find row with a material warning and move it to front
                foreach (var warning in audRslt)
                {
                    // Only the first entity of each result is matched to a row; a result with no
                    // entities compares against null and matches no row.
                    var row = this.TableData.FirstOrDefault(x => x.Id == warning.Entities?.FirstOrDefault());
                    if (row != null)
                    {
                        row.Warnings = this.auditMgr.GetWarnings(AuditSeverity.Error, row.Id);
                        // Each match is inserted at index 0, so later warnings end up above
                        // earlier ones: results on rows X and then Y leave the table starting Y,
                        // X.
                        TableData.Remove(row);
                        TableData.Insert(0, row);
                    }
                }

                return true;
            }
            return false;
        }
        public ObservableCollection<MaterialData> TableData { get; set; }

        public DelegateCommand AddCommand { get; private set; }
        public DelegateCommand OpenPopupCommand { get; private set; }
        public DelegateCommand ApplyOverridesCommand { get; private set; }
        public DelegateCommand ResetReflectancesCommand { get; private set; }
        public DelegateCommand RemoveCommand { get; private set; }
        public DelegateCommand CloseCommand { get; private set; }

        /// <summary>
        /// Raises a change notification, which ObservesCanExecute uses to refresh RemoveCommand.
        /// </summary>
        public bool CanDelete { get => canDelete; set => SetProperty(ref canDelete, value); }

        public Visibility ShowDebugButtons { get; set; }

        /// <summary>
        /// Raises no notification itself; it derives CanDelete, which is true only for a non-null
        /// user-defined row, so built-in Material rows can't be removed.
        /// </summary>
        public MaterialData? LastSelected { get => lastSelected; set { lastSelected = value; CanDelete = value != null && value.UserDefined; } }
        public string? WarningText { get => warningText; set => SetProperty(ref warningText, value); }

        private bool isPopupOpen;
        public bool IsPopupOpen { get => isPopupOpen; set => SetProperty(ref isPopupOpen, value); }

        /// <summary>
        /// Default popup targets in whole percent: ceiling 80, wall 50, floor 20, other 0.
        /// ApplyOverrides divides each by 100.
        /// </summary>
        private int ceilingPct = 80;
        public int CeilingPct { get => ceilingPct; set => SetProperty(ref ceilingPct, value); }

        private int wallPct = 50;
        public int WallPct { get => wallPct; set => SetProperty(ref wallPct, value); }

        private int floorPct = 20;
        public int FloorPct { get => floorPct; set => SetProperty(ref floorPct, value); }

        private int otherPct;
        public int OtherPct { get => otherPct; set => SetProperty(ref otherPct, value); }

        private bool includeOther;
        public bool IncludeOther { get => includeOther; set => SetProperty(ref includeOther, value); }

        /// <summary>
        /// Reorders by taking a sorted snapshot and refilling the collection. Labels are compared
        /// case-insensitively by current culture, null labels sort first, and OrderBy is stable, so
        /// rows with equal labels keep their previous order.
        /// </summary>
        private void SortTableDataByLabel()
        {
            // Materialize sorted snapshot
            var sortedRows = TableData
                .OrderBy(x => x.Label, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            TableData.Clear();
            TableData.AddRange(sortedRows);
        }

        /// <summary>
        /// Publishes an AuditChangedEvent for the Materials source only when the new result differs
        /// element by element from the last one. It stores a copy of the list so that later changes
        /// to the caller's list don't affect the next comparison.
        /// </summary>
        private void PublishAuditChanges(List<IAuditResult> auditResult)
        {
            if (lastAudit.SequenceEqual(auditResult)) { return; }
            var changedData = new AuditChangedData()
            {
                SourceName = "Materials",
                AuditResult = auditResult.ToArray()
            };

            this.eventAggregator.GetEvent<AuditChangedEvent>().Publish(changedData);
            lastAudit = auditResult.ToList();
        }

        /// <summary>
        /// Area and Surfaces are written by the load calculation and Brush is excluded as well;
        /// every other property change on a row is treated as a user edit and committed through
        /// ApplyEdit.
        /// </summary>
        private void Material_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MaterialData.Area) || e.PropertyName == nameof(MaterialData.Surfaces) || e.PropertyName == nameof(MaterialData.Brush))
                return;

            if (sender is MaterialData mat)
            {
                ApplyEdit(mat);
            }
        }

        /// <summary>
        /// Stored fractions become whole percentages through Convert.ToInt32, which rounds to
        /// nearest with ties to even: a reflectance of 0.5 becomes 50. Rows for Material are not
        /// user defined, so they can't be removed. Each row is subscribed to
        /// Material_PropertyChanged before it is returned, and callers must detach it when they
        /// drop it.
        /// </summary>
        private MaterialData CreateRow(Material mat)
        {
            MaterialData materialRow = new MaterialData() { Label = mat.Name, Id = mat.Id, Category = mat.MaterialClass, Color = mat.Color, Reflectance = Convert.ToInt32(mat.VisualReflectance.Reflectance * 100), Transmittance = Convert.ToInt32(mat.VisualReflectance.Transmittance * 100), Diffuse = mat.VisualReflectance.IsDiffuseTransmittance, Warnings = auditMgr.GetWarnings(AuditSeverity.Error, mat.Id) };
            // Materials without a load entry show 0 until GetMaterialLoad fills them in.
            materialRow.Surfaces = materialLoad.ContainsKey(mat.Id) ? materialLoad[mat.Id].RelativePolygonCount : 0;
            materialRow.Area = materialLoad.ContainsKey(mat.Id) ? materialLoad[mat.Id].RelativePolygonArea : 0;
            materialRow.PropertyChanged += Material_PropertyChanged;
            return materialRow;
        }

        /// <summary>
        /// Same mapping as the Material row, but with a fixed category and UserDefined set, which
        /// is what lets LastSelected enable removal.
        /// </summary>
        private MaterialData CreateRow(OverrideMaterial mat)
        {
            var materialRow = new MaterialData() { Label = mat.Name, Id = mat.Id, Category = "Visual Lighting", Color = mat.Color, Reflectance = Convert.ToInt32(mat.VisualReflectance.Reflectance * 100), Transmittance = Convert.ToInt32(mat.VisualReflectance.Transmittance * 100), Diffuse = mat.VisualReflectance.IsDiffuseTransmittance, UserDefined = true, Warnings = auditMgr.GetWarnings(AuditSeverity.Error, mat.Id) };
            materialRow.Surfaces = materialLoad.ContainsKey(mat.Id) ? materialLoad[mat.Id].RelativePolygonCount : 0;
            materialRow.Area = materialLoad.ContainsKey(mat.Id) ? materialLoad[mat.Id].RelativePolygonArea : 0;

            materialRow.PropertyChanged += Material_PropertyChanged;
            return materialRow;
        }

        /// <summary>
        /// Converts the popup percentages to fractions (WallPct 50 gives 0.5) and lets
        /// AutoReflectanceService apply them to the project. It then closes the popup and rebuilds
        /// the whole table instead of relying on change events.
        /// </summary>
        private void ApplyOverrides()
        {
            var thresholds = new ReflectanceThresholds
            {
                CeilingReflectance = CeilingPct / 100f,
                WallReflectance = WallPct / 100f,
                FloorReflectance = FloorPct / 100f,
                OtherReflectance = OtherPct / 100f,
                IncludeOther = IncludeOther
            };

            var reflectance = new AutoReflectanceService(data);
            reflectance.ApplyOverrides(thresholds);
            IsPopupOpen = false;
            this.SetupTable();
        }

        /// <summary>
        /// The table is rebuilt only when the service reports that it reset something.
        /// </summary>
        private void ResetReflectances()
        {
            var reflectance = new AutoReflectanceService(data);
            var result = reflectance.ResetOverrides();
            if (result)
            {
                this.SetupTable();
            }
        }

        private void CloseSchedule()
        {
            this.regionManager.RequestNavigate("Main", "DesignerView");
        }

        /// <summary>
        /// Only commits the add; TableData itself changes only through Data_OnEntityChange or
        /// SetupTable.
        /// </summary>
        private void AddMaterial()
        {
            var change = new EntityChange() { Label = "Add Material" };
            var newMat = new OverrideMaterial("New Material", 50);
            change.TrackAdded([newMat]);
            data.CommitChange(change);
        }

        /// <summary>
        /// When no OverrideMaterial is found for the Id, nothing is committed.
        /// </summary>
        internal void RemoveMaterial(Guid id)
        {
            var newMat = data.GetEntity<OverrideMaterial>(id);
            if (newMat != null)
            {
                var change = new EntityChange() { Label = "Remove Material" };
                change.TrackRemoved([newMat]);
                data.CommitChange(change);
            }

        }

        /// <summary>
        /// Opens the Confirmation dialog and removes the selected row only on OK. The callback
        /// reads LastSelected when it runs, not when the dialog opened.
        /// </summary>
        private void ConfirmRemove()
        {
            if (LastSelected == null) return;
            string message = "Are you sure you want to remove type " + LastSelected.Label + " from project? \r\nAny where it is used will revert to original material";
            string title = "Remove Product?";
            dialogService.ShowDialog("Confirmation", new DialogParameters($"message={message}&title={title}"), r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    this.RemoveMaterial(LastSelected.Id);
                }
            });
        }

        /// <summary>
        /// Writes one edited row back to its entity and commits a single change labeled EditLabel
        /// only when changesMade is set, then reruns the audit. Entity fields are assigned even
        /// when nothing differs; only the commit depends on changesMade. The row's handler stays
        /// detached while corrections are written back into it, so they don't re-enter ApplyEdit,
        /// and finally reattaches it even if an exception occurs. Unknown Ids return early with the
        /// handler left attached.
        /// </summary>
        public void ApplyEdit(MaterialData edited)
        {
            var dataRow = this.data.GetEntity(edited.Id);
            if (dataRow == null)
            {
                return;
            }
            edited.PropertyChanged -= Material_PropertyChanged;

            try
            {
                bool changesMade = false;
                var change = new EntityChange();
                // For built-in materials only reflectance and existing transmittance are editable;
                // name and diffuse flag are copied back into the row, which undoes any edit to
                // them.
                if (dataRow is Material dataMat)
                {
                    // The comparison is in whole percent: a stored 0.5 becomes 50, so a row value
                    // of 50 counts as unchanged.
                    if (Convert.ToInt16(dataMat.VisualReflectance.Reflectance * 100) != edited.Reflectance || Convert.ToInt16(dataMat.VisualReflectance.Transmittance * 100) != edited.Transmittance || dataMat.VisualReflectance.IsDiffuseTransmittance != edited.Diffuse)
                    {
                        changesMade = true;
                    }

                    // The row percentage is stored as a fraction, so 46 becomes 0.46.
                    dataMat.VisualReflectance.UserReflectance = edited.Reflectance / 100f;
                    if (dataMat.VisualReflectance.Transmittance > 0) //Don't let users add transmittance
                        dataMat.VisualReflectance.Transmittance = edited.Transmittance / 100F;

                    edited.Diffuse = dataMat.VisualReflectance.IsDiffuseTransmittance;
                    edited.Label = dataMat.Name;
                    change.TrackChanged([dataMat]);
                }
                else if (dataRow is OverrideMaterial dataOver)
                {
                    if (Convert.ToInt16(dataOver.VisualReflectance.Reflectance) != edited.Reflectance || Convert.ToInt16(dataOver.VisualReflectance.Transmittance) != edited.Transmittance || dataOver.VisualReflectance.IsDiffuseTransmittance != edited.Diffuse || dataOver.Name != edited.Label)
                    {
                        changesMade = true;
                    }

                    dataOver.Name = edited.Label;
                    // When the percentage changes and the color is a pure grey (R, G and B equal),
                    // the color is regenerated from the new percentages; colored overrides keep
                    // their color.
                    if (Convert.ToInt16(dataOver.VisualReflectance.Reflectance * 100) != edited.Reflectance && dataOver.Color.R == dataOver.Color.G && dataOver.Color.G == dataOver.Color.B)
                    {
                        dataOver.Color = OverrideMaterial.GetColorFromPercent(edited.Reflectance, edited.Transmittance);
                    }
                    dataOver.VisualReflectance.UserReflectance = edited.Reflectance / 100f;

                    // A color edit always counts as a change. If the user reflectance is unset, or
                    // nearly equal to the calculated value within 0.1, reflectance is recalculated
                    // from the new color and written back to the row. A reflectance set apart from
                    // the color therefore survives a color change.
                    if (dataOver.Color != edited.Color)
                    {
                        changesMade = true;
                        dataOver.Color = edited.Color;

                        if (dataOver.VisualReflectance.UserReflectance == null || FloatMath.NearlyEqual(dataOver.VisualReflectance.UserReflectance.Value, dataOver.VisualReflectance.CalculatedReflectance, 0.1f))
                        {
                            dataOver.VisualReflectance.UpdateCalculatedReflectance(WarpUtils.CalculateReflectanceFromColor(edited.Color));
                            edited.Reflectance = Convert.ToInt32(100 * dataOver.VisualReflectance.CalculatedReflectance);
                        }
                    }
                    // A reflectance of 0 is never kept: it is replaced by the value calculated
                    // from the row's color and always counts as a change.
                    if (edited.Reflectance == 0)
                    {
                        changesMade = true;
                        dataOver.VisualReflectance.UpdateCalculatedReflectance(WarpUtils.CalculateReflectanceFromColor(edited.Color));
                        edited.Reflectance = Convert.ToInt32(100 * dataOver.VisualReflectance.CalculatedReflectance);
                    }

                    // Transmittance can change freely while the material already transmits,
                    // including a change back to 0. Going from opaque to transmitting needs
                    // CanAddTransmittance. Otherwise the row is reset to the stored value and a
                    // warning is shown: stored 0, row set to 30 and not allowed puts the row back
                    // to 0.
                    if (!FloatMath.NearlyEqual(dataOver.VisualReflectance.Transmittance, (edited.Transmittance / 100F)))
                    {
                        if (((dataOver.VisualReflectance.Transmittance <= 0 && edited.Transmittance > 0) && MaterialsSwapLogic.CanAddTransmittance(edited.Id, data)) || dataOver.VisualReflectance.Transmittance > 0)
                        {
                            dataOver.VisualReflectance.Transmittance = edited.Transmittance / 100F;
                        }
                        else
                        {
                            edited.Transmittance = Convert.ToInt16(dataOver.VisualReflectance.Transmittance * 100);
                            WarningMsgBox("Material Edit", "Changing material opaqueness not allowed \r\nwhen material is used in project");
                        }
                    }

                    if (dataOver.VisualReflectance.IsDiffuseTransmittance != edited.Diffuse)
                    {
                        // When CanEditDiffuse refuses, the row's flag is restored from the entity
                        // and a warning is shown.
                        if (MaterialsSwapLogic.CanEditDiffuse(edited.Id, data))
                        {
                            dataOver.VisualReflectance.IsDiffuseTransmittance = edited.Diffuse;
                        }
                        else
                        {
                            edited.Diffuse = dataOver.VisualReflectance.IsDiffuseTransmittance;
                            WarningMsgBox("Material Edit", "Changing material transmittance kind not allowed \r\nwhen material is used in project");
                        }
                    }

                    change.TrackChanged([dataOver]);
                }
                if (changesMade)
                {
                    change.Label = EditLabel;
                    data.CommitChange(change);
                    UpdateWarnings();
                }
            }
            finally
            {
                edited.PropertyChanged += Material_PropertyChanged;
            }

        }

        /// <summary>
        /// Shows the WarningView dialog with the given title and message; the callback ignores the
        /// result.
        /// </summary>
        private void WarningMsgBox(string title, string message)
        {
            var dialogParams = new DialogParameters
            {
                { "title", title },
                { "message", message }
            };

            dialogService.ShowDialog("WarningView", dialogParams, r => { return; });
        }

        /// <summary>
        /// Refreshes existing rows on the UI thread. Color and name come from the objects in the
        /// change set, while reflectance, transmittance and diffuse come from the store's current
        /// entity. Overrides missing from the store or without a row are skipped, and no new rows
        /// are created. Handlers are detached during the writes so the updates are not treated as
        /// edits.
        /// </summary>
        private void UpdateInPlace(List<OverrideMaterial> calculated)
        {
            ThreadHelper.InvokeIfNecessary(() =>
            {
                foreach (var dataMat in calculated)
                {
                    var matchingMaterial = this.data.GetEntity<OverrideMaterial>(dataMat.Id);
                    if (matchingMaterial != null)
                    {
                        MaterialData? currentRow = TableData.FirstOrDefault(x => x.Id == dataMat.Id);
                        if (currentRow != null)
                        {
                            currentRow.PropertyChanged -= Material_PropertyChanged;
                            currentRow.Color = dataMat.Color;

                            currentRow.Label = dataMat.Name;
                            currentRow.Reflectance = Convert.ToInt32(matchingMaterial.VisualReflectance.Reflectance * 100);
                            currentRow.Transmittance = Convert.ToInt32(matchingMaterial.VisualReflectance.Transmittance * 100);
                            currentRow.Diffuse = matchingMaterial.VisualReflectance.IsDiffuseTransmittance;
                            currentRow.PropertyChanged += Material_PropertyChanged;
                        }
                    }
                }
                SortTableDataByLabel();
                UpdateWarnings();

            });
        }

        /// <summary>
        /// Computes the load at most once per cache fill: it is skipped while the cache holds
        /// entries or while the table is empty. The calculation runs on a worker thread. On failure
        /// the cache gets a single Guid.Empty entry, which matches no row and stops retries until
        /// something clears the cache. After the await, each row with an entry gets its Surfaces
        /// and Area.
        /// </summary>
        private async Task GetMaterialLoad()
        {
            if (materialLoad.Any() || this.TableData.Count == 0) return;
            var materialLoader = new DomainLogic.Services.RelativeCalculationLoad(this.data);

            await Task.Run(() =>
            {
                try
                {
                    materialLoad = materialLoader.ByMaterial();
                }
                catch
                {
                    //Can fail if other calcs running at same time.
                    materialLoad = new Dictionary<Guid, DomainLogic.Services.RelativeCalculationLoad.CategoryLoad>();
                    materialLoad[Guid.Empty] = new DomainLogic.Services.RelativeCalculationLoad.CategoryLoad(Guid.Empty);
                    return;
                }
            });

            if (this.TableData != null && materialLoad.Any())
            {
                foreach (var item in TableData)
                {
                    if (materialLoad.ContainsKey(item.Id))
                    {
                        item.Surfaces = materialLoad[item.Id].RelativePolygonCount;
                        item.Area = materialLoad[item.Id].RelativePolygonArea;
                    }
                }
            }

        }

        /// <summary>
        /// Returns true only when the key combination maps to EscapeCommand; the key then counts as
        /// handled even if the close command can't run. Any other key is left for the caller.
        /// </summary>
        internal bool PreviewKeyDown(string keyValue, bool shiftPressed, bool ctrlPressed, bool altPressed)
        {
            var commandId = GetCommandIdForHotKey(keyValue, shiftPressed, ctrlPressed, altPressed);

            if (commandId == "EscapeCommand")
            {
                if (CloseCommand.CanExecute())
                {
                    CloseCommand.Execute();
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// The first hot key whose key and all three modifier flags match exactly wins, so
        /// Shift+Escape doesn't match a plain Escape binding. Returns null when nothing matches.
        /// </summary>
        private string? GetCommandIdForHotKey(string keyValue, bool shiftPressed, bool ctrlPressed, bool altPressed)
        {
            foreach (var hotKey in hotKeys)
            {
                if (hotKey.Key == keyValue &&
                    hotKey.ShiftPressed == shiftPressed &&
                    hotKey.CtrlPressed == ctrlPressed &&
                    hotKey.AltPressed == altPressed)
                {
                    return hotKey.CommandName;
                }
            }

            return null;
        }

        /// <summary>
        /// Only opens the popup; ApplyOverrides is what closes it.
        /// </summary>
        private void OpenPopup()
        {
            IsPopupOpen = true;
        }

    }
}

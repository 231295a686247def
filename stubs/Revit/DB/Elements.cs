// Stand-in for the CAD host's API (Autodesk.Revit.DB): views, filters, families, levels, phases, materials,
// storage and binding elements. Each holds its state in plain fields; views keep their hidden elements and
// categories, their filters with overrides, and their section box.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5, DrawingSheet = 6,
        ProjectBrowser = 7, Report = 8, DraftingView = 10, Legend = 11, SystemBrowser = 12, EngineeringPlan = 115,
        AreaPlan = 116, Section = 117, Detail = 118, CostReport = 119, LoadsReport = 120, PresureLossReport = 121,
        ColumnSchedule = 122, PanelSchedule = 123, Walkthrough = 124, Rendering = 125, SystemsAnalysisReport = 126, Internal = 214,
    }

    public enum ViewFamily
    {
        Invalid, Schedule, StructuralPlan, ThreeDimensional, Walkthrough, Elevation, Section, Legend, Drafting,
        FloorPlan, AreaPlan, CeilingPlan, Detail, ImageView, Sheet, CostReport, LoadsReport, PressureLossReport, PanelSchedule, GraphicalColumnSchedule, StructuralFramingElevation, SystemsAnalysisReport,
    }

    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Rendering, Realistic, FlatColors, RealisticWithEdges }
    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }
    public enum TemporaryViewMode { RevealHiddenElements, TemporaryHideIsolate, WorksharingDisplay, TemporaryViewProperties, RevealConstraints }

    public class View : Element
    {
        private HashSet<ElementId> hiddenElements = new();
        private HashSet<ElementId> temporaryHidden = new();
        private HashSet<ElementId> hiddenCategories = new();
        private List<ElementId> filters = new();
        private Dictionary<ElementId, bool> filterVisibility = new();
        private Dictionary<ElementId, bool> filterEnabled = new();
        private Dictionary<ElementId, OverrideGraphicSettings> filterOverrides = new();
        private Dictionary<ElementId, OverrideGraphicSettings> elementOverrides = new();
        private Dictionary<ElementId, OverrideGraphicSettings> categoryOverrides = new();

        public View() { Category = null; }
        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public bool IsTemplate { get; set; }
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.HLR;
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public ViewDiscipline Discipline { get; set; } = ViewDiscipline.Coordination;
        public int Scale { get; set; } = 100;
        public string Title => Name;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ ViewDirection { get; set; } = new(0, 0, 1);
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; }
        public BoundingBoxXYZ CropBox { get; set; } = new();
        public Level GenLevel => Document?.GetElement(LevelId) as Level;
        public bool CanBePrinted => !IsTemplate;
        public bool IsAssemblyView => false;
        public bool AreGraphicsOverridesAllowed() => true;
        public bool CanUseTemporaryVisibilityModes() => true;
        public bool IsCategoryOverridable(ElementId categoryId) => true;

        /// <summary>
        /// Hidden by hand, temporarily, by its category, or by an applied and enabled filter set
        /// invisible that the element passes.
        /// </summary>
        public bool IsElementHidden(Element e) =>
            hiddenElements.Contains(e.Id) || temporaryHidden.Contains(e.Id) || (e.Category is not null && hiddenCategories.Contains(e.Category.Id))
            || filters.Any(id => !GetFilterVisibility(id) && GetIsFilterEnabled(id) && Document?.GetElement(id) is ParameterFilterElement f && f.ElementPasses(e));

        public void HideElements(ICollection<ElementId> ids) { Document?.CheckModifiable(); foreach (var id in ids) hiddenElements.Add(id); }
        public void UnhideElements(ICollection<ElementId> ids) { Document?.CheckModifiable(); foreach (var id in ids) hiddenElements.Remove(id); }
        public void HideElementsTemporary(ICollection<ElementId> ids) { foreach (var id in ids) temporaryHidden.Add(id); }
        public void IsolateElementsTemporary(ICollection<ElementId> ids)
        {
            foreach (var e in Document.Elements) if (!ids.Contains(e.Id)) temporaryHidden.Add(e.Id);
        }
        /// <summary>
        /// The mode argument is ignored: any mode clears the temporary hide/isolate set, whereas
        /// the host turns off only the mode it is given.
        /// </summary>
        public void DisableTemporaryViewMode(TemporaryViewMode mode) => temporaryHidden.Clear();
        public bool IsTemporaryHideIsolateActive() => temporaryHidden.Count > 0;
        public bool IsInTemporaryViewMode(TemporaryViewMode mode) => mode == TemporaryViewMode.TemporaryHideIsolate && temporaryHidden.Count > 0;
        public bool IsHidden(Element e) => IsElementHidden(e);

        public bool GetCategoryHidden(ElementId categoryId) => hiddenCategories.Contains(categoryId);
        public void SetCategoryHidden(ElementId categoryId, bool hide) { Document?.CheckModifiable(); if (hide) hiddenCategories.Add(categoryId); else hiddenCategories.Remove(categoryId); }
        public bool CanCategoryBeHidden(ElementId categoryId) => true;

        public ICollection<ElementId> GetFilters() => filters.ToList();
        public void AddFilter(ElementId filterId)
        {
            Document?.CheckModifiable();
            if (filters.Contains(filterId)) throw new Exceptions.ArgumentException("The filter is already applied to the view.");
            filters.Add(filterId); filterVisibility[filterId] = true; filterEnabled[filterId] = true;
        }
        public void RemoveFilter(ElementId filterId) { Document?.CheckModifiable(); filters.Remove(filterId); filterVisibility.Remove(filterId); filterOverrides.Remove(filterId); filterEnabled.Remove(filterId); }
        public bool IsFilterApplied(ElementId filterId) => filters.Contains(filterId);
        public bool GetFilterVisibility(ElementId filterId) => filterVisibility.TryGetValue(filterId, out var v) ? v : true;
        public void SetFilterVisibility(ElementId filterId, bool visible) { Document?.CheckModifiable(); RequireFilter(filterId); filterVisibility[filterId] = visible; }
        public bool GetIsFilterEnabled(ElementId filterId) => filterEnabled.TryGetValue(filterId, out var v) ? v : true;
        /// <summary>
        /// There is no modifiable-document check here, unlike SetFilterVisibility; in the host,
        /// changing a view's filter state needs an open transaction.
        /// </summary>
        public void SetIsFilterEnabled(ElementId filterId, bool enabled) { RequireFilter(filterId); filterEnabled[filterId] = enabled; }
        public OverrideGraphicSettings GetFilterOverrides(ElementId filterId) => filterOverrides.TryGetValue(filterId, out var o) ? o : new OverrideGraphicSettings();
        public void SetFilterOverrides(ElementId filterId, OverrideGraphicSettings settings) { Document?.CheckModifiable(); RequireFilter(filterId); filterOverrides[filterId] = settings; }
        public IList<ElementId> GetOrderedFilters() => filters.ToList();
        private void RequireFilter(ElementId id) { if (!filters.Contains(id)) throw new Exceptions.ArgumentException("The filter is not applied to the view."); }

        public OverrideGraphicSettings GetElementOverrides(ElementId id) => elementOverrides.TryGetValue(id, out var o) ? o : new OverrideGraphicSettings();
        public void SetElementOverrides(ElementId id, OverrideGraphicSettings settings) { Document?.CheckModifiable(); elementOverrides[id] = settings; }
        public OverrideGraphicSettings GetCategoryOverrides(ElementId id) => categoryOverrides.TryGetValue(id, out var o) ? o : new OverrideGraphicSettings();
        public void SetCategoryOverrides(ElementId id, OverrideGraphicSettings settings) { Document?.CheckModifiable(); categoryOverrides[id] = settings; }

        public ElementId GetColorFillSchemeId(ElementId categoryId) => ColorFillSchemeIds.TryGetValue(categoryId, out var id) ? id : ElementId.InvalidElementId;
        public void SetColorFillSchemeId(ElementId categoryId, ElementId schemeId) => ColorFillSchemeIds[categoryId] = schemeId;
        private Dictionary<ElementId, ElementId> ColorFillSchemeIds { get; } = new();

        /// <summary>
        /// The option is ignored. AsDependent makes no dependent view, since PrimaryViewId keeps
        /// the source's value, and WithDetailing copies no view-specific elements. The name always
        /// gets " Copy 1", where the host picks a free name.
        /// </summary>
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            Document.CheckModifiable();
            var copy = (View)MemberwiseClone();
            copy.DetachCopiedState();
            copy.hiddenElements = new(hiddenElements);
            copy.temporaryHidden = new();
            copy.hiddenCategories = new(hiddenCategories);
            copy.filters = new(filters);
            copy.filterVisibility = new(filterVisibility);
            copy.filterEnabled = new(filterEnabled);
            copy.filterOverrides = new(filterOverrides);
            copy.elementOverrides = new(elementOverrides);
            copy.categoryOverrides = new(categoryOverrides);
            copy.Id = ElementId.InvalidElementId;
            copy.UniqueId = Guid.NewGuid().ToString();
            copy.Name = Name + " Copy 1";
            return Document.AddElement(copy).Id;
        }
        public bool CanViewBeDuplicated(ViewDuplicateOption option) => !IsTemplate;
        /// <summary>
        /// Always empty, even for a view that other views name in PrimaryViewId.
        /// </summary>
        public ICollection<ElementId> GetDependentViewIds() => new List<ElementId>();
        public bool IsValidViewTemplate(ElementId id) => Document?.GetElement(id) is View { IsTemplate: true };
        public ICollection<ElementId> GetTemplateParameterIds() => new List<ElementId>();
        public ICollection<ElementId> GetNonControlledTemplateParameterIds() => new List<ElementId>();
        public void SetNonControlledTemplateParameterIds(ICollection<ElementId> ids) { }
        /// <summary>
        /// The body is empty, so the template's settings never reach this view, while the host
        /// copies them over.
        /// </summary>
        public void ApplyViewTemplateParameters(View template) { }
        public Phase Phase => Document?.GetElement(get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId()) as Phase;
        public IList<ElementId> GetPlacementOnSheetStatus() => new List<ElementId>();
        /// <summary>The view a dependent view belongs to; invalid for a view that is not dependent.</summary>
        public ElementId GetPrimaryViewId() => PrimaryViewId;
        public ElementId PrimaryViewId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Returns fresh defaults on each call; the host reports the link's actual overrides in
        /// this view.
        /// </summary>
        public RevitLinkGraphicsSettings GetLinkOverrides(ElementId linkId) => new();
    }

    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }

    public class View3D : View
    {
        private BoundingBoxXYZ sectionBox = new() { Min = new XYZ(-100, -100, -100), Max = new XYZ(100, 100, 100) };
        public View3D() { ViewType = ViewType.ThreeD; }
        public bool IsPerspective { get; set; }
        public bool IsLocked { get; set; }
        public bool IsSectionBoxActive { get; set; }
        public BoundingBoxXYZ GetSectionBox() => new() { Min = sectionBox.Min, Max = sectionBox.Max, Transform = new Transform(sectionBox.Transform), Enabled = IsSectionBoxActive };
        public void SetSectionBox(BoundingBoxXYZ box) { Document?.CheckModifiable(); sectionBox = box; IsSectionBoxActive = true; }
        private ViewOrientation3D orientation = new(new XYZ(-1, -1, 1), new XYZ(1, 1, 2).Normalize(), new XYZ(1, 1, -1).Normalize());
        public ViewOrientation3D GetOrientation() => orientation;
        public void SetOrientation(ViewOrientation3D o) => orientation = o;
        public void ToggleToIsometric() => IsPerspective = false;
        public void ToggleToPerspective() => IsPerspective = true;
        public bool CanToggleBetweenPerspectiveAndIsometric() => true;
        public void SaveOrientation() { }
        public void SaveOrientationAndLock() => IsLocked = true;
        public void Unlock() => IsLocked = false;

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            document.CheckModifiable();
            return document.AddElement(new View3D { Name = "{3D}", TypeId = viewFamilyTypeId });
        }
        public static View3D CreatePerspective(Document document, ElementId viewFamilyTypeId)
        {
            document.CheckModifiable();
            return document.AddElement(new View3D { Name = "{3D}", TypeId = viewFamilyTypeId, IsPerspective = true });
        }
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eye, XYZ up, XYZ forward) { EyePosition = eye; UpDirection = up; ForwardDirection = forward; }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class ViewPlan : View
    {
        public ViewPlan() { ViewType = ViewType.FloorPlan; }
        public PlanViewRange GetViewRange() => viewRange.Copy();
        public void SetViewRange(PlanViewRange range) => viewRange = range.Copy();
        private PlanViewRange viewRange = new();
        /// <summary>
        /// Always invalid; the host returns the level set as the plan's underlay.
        /// </summary>
        public ElementId GetUnderlayBaseLevel() => ElementId.InvalidElementId;
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            document.CheckModifiable();
            var type = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            var level = document.GetElement(levelId) as Level;
            return document.AddElement(new ViewPlan
            {
                Name = level?.Name ?? "Plan",
                TypeId = viewFamilyTypeId,
                LevelId = levelId,
                ViewType = type?.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : ViewType.FloorPlan,
            });
        }
    }

    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, UnderlayBottom, ViewDepthPlane }

    public class PlanViewRange
    {
        /// <summary>
        /// UnderlayBottom has no entry, so GetOffset gives 0 for it.
        /// </summary>
        private readonly Dictionary<PlanViewPlane, double> offsets = new() { [PlanViewPlane.TopClipPlane] = 7.5, [PlanViewPlane.CutPlane] = 4, [PlanViewPlane.BottomClipPlane] = 0, [PlanViewPlane.ViewDepthPlane] = 0 };
        public double GetOffset(PlanViewPlane plane) => offsets.TryGetValue(plane, out var v) ? v : 0;
        public void SetOffset(PlanViewPlane plane, double offset) => offsets[plane] = offset;
        internal PlanViewRange Copy() { var copy = new PlanViewRange(); foreach (var (plane, offset) in offsets) copy.offsets[plane] = offset; return copy; }
        /// <summary>
        /// Levels are not kept here: GetLevelId is always invalid and SetLevelId ignores its input,
        /// while in the host each plane's offset is measured from a level.
        /// </summary>
        public ElementId GetLevelId(PlanViewPlane plane) => ElementId.InvalidElementId;
        public void SetLevelId(PlanViewPlane plane, ElementId id) { }
    }

    public class ViewSection : View
    {
        public ViewSection() { ViewType = ViewType.Section; }
    }

    public class ViewDrafting : View
    {
        public ViewDrafting() { ViewType = ViewType.DraftingView; }
    }

    public class ViewSheet : View
    {
        public ViewSheet() { ViewType = ViewType.DrawingSheet; }
        public string SheetNumber { get; set; } = "";
        public ISet<ElementId> GetAllPlacedViews() => Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId).ToHashSet();
        public ICollection<ElementId> GetAllViewports() => Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToList();
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            // titleBlockTypeId is ignored and no title block is placed, unlike the host. The sheet
            // number counts the existing sheets through the "A000" format, so two sheets give
            // "A003".
            document.CheckModifiable();
            return document.AddElement(new ViewSheet { Name = "Unnamed", SheetNumber = (document.Elements.OfType<ViewSheet>().Count() + 1).ToString("A000") });
        }
    }

    public class Viewport : Element
    {
        public ElementId ViewId { get; set; }
        public ElementId SheetId { get; set; }
        public XYZ GetBoxCenter() => center;
        public void SetBoxCenter(XYZ point) => center = point;
        private XYZ center = XYZ.Zero;
        /// <summary>
        /// A fixed 1-by-1 box around the center; the host sizes it from the view's extent and
        /// scale.
        /// </summary>
        public Outline GetBoxOutline() => new(center - new XYZ(0.5, 0.5, 0), center + new XYZ(0.5, 0.5, 0));
        /// <summary>
        /// Refuses any view already on a sheet; the host lets a legend view go on many sheets.
        /// </summary>
        public static bool CanAddViewToSheet(Document document, ElementId sheetId, ElementId viewId)
            => !document.Elements.OfType<Viewport>().Any(v => v.ViewId == viewId) && document.GetElement(sheetId) is ViewSheet;
        public static Viewport Create(Document document, ElementId sheetId, ElementId viewId, XYZ point)
        {
            document.CheckModifiable();
            if (!CanAddViewToSheet(document, sheetId, viewId)) throw new Exceptions.ArgumentException("The view cannot be added to the sheet.");
            return document.AddElement(new Viewport { SheetId = sheetId, ViewId = viewId, OwnerViewId = sheetId, center = point });
        }
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; set; }
        public ElementId DefaultTemplateId { get; set; } = ElementId.InvalidElementId;
    }

    public class ViewSchedule : View
    {
        public ViewSchedule() { ViewType = ViewType.Schedule; Definition = new ScheduleDefinition(this); }
        public ScheduleDefinition Definition { get; }
        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            document.CheckModifiable();
            var s = document.AddElement(new ViewSchedule { Name = "Schedule" });
            s.Definition.CategoryId = categoryId;
            return s;
        }
        /// <summary>
        /// Returns an empty table object with no rows, columns or formatting.
        /// </summary>
        public TableData GetTableData() => new();
    }

    public class TableData { }

    public enum ScheduleFieldType { Instance, ElementType, Count, ViewBased, Formula, Percentage, Room, FromRoom, ToRoom, ProjectInfo, Material, MaterialQuantity, RevitLinkInstance, RevitLinkType, StructuralMaterial, Space, Analytical }

    public class ScheduleDefinition
    {
        private readonly ViewSchedule schedule;
        private readonly List<ScheduleField> fields = new();
        private readonly List<ScheduleSortGroupField> sorts = new();
        private readonly List<ScheduleFilter> filters = new();
        internal ScheduleDefinition(ViewSchedule schedule) { this.schedule = schedule; }
        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
        public bool IsItemized { get; set; } = true;
        public bool ShowGrandTotal { get; set; }
        public bool ShowHeaders { get; set; } = true;
        public bool ShowTitle { get; set; } = true;
        public int GetFieldCount() => fields.Count;
        public ScheduleField GetField(int index) => fields[index];
        public IList<ScheduleFieldId> GetFieldOrder() => fields.Select(f => f.FieldId).ToList();
        public IList<SchedulableField> GetSchedulableFields()
        {
            var doc = schedule.Document;
            var names = doc.Elements.Where(e => e.Category?.Id == CategoryId).SelectMany(e => e.parameters).Select(p => p.Definition.Name)
                .Concat(doc.ParameterBindings.Definitions.Select(d => d.Name)).Distinct();
            // The ids come from the name's string hash, which .NET randomizes per process, so they
            // match no parameter element and can change between runs; every field is typed
            // Instance.
            return names.Select(n => new SchedulableField(ScheduleFieldType.Instance, new ElementId(Math.Abs((long)n.GetHashCode()) + 1), n)).ToList();
        }
        public ScheduleField AddField(SchedulableField field) { var f = new ScheduleField(new ScheduleFieldId(fields.Count), field); fields.Add(f); return f; }
        public ScheduleField AddField(ScheduleFieldType type, ElementId parameterId) => AddField(new SchedulableField(type, parameterId, parameterId.ToString()));
        public void AddSortGroupField(ScheduleSortGroupField field) => sorts.Add(field);
        public void AddFilter(ScheduleFilter filter) => filters.Add(filter);
        public int GetFilterCount() => filters.Count;
        public int GetSortGroupFieldCount() => sorts.Count;
        public void ClearFields() => fields.Clear();
    }

    public class SchedulableField
    {
        private readonly string name;
        public SchedulableField(ScheduleFieldType type, ElementId parameterId) : this(type, parameterId, parameterId.ToString()) { }
        internal SchedulableField(ScheduleFieldType type, ElementId parameterId, string name) { FieldType = type; ParameterId = parameterId; this.name = name; }
        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }
        public string GetName(Document document) => name;
    }

    public class ScheduleFieldId
    {
        public ScheduleFieldId(int value) { IntegerValue = value; }
        public int IntegerValue { get; }
    }

    public class ScheduleField
    {
        internal ScheduleField(ScheduleFieldId id, SchedulableField field) { FieldId = id; ColumnHeading = field.GetName(null); ParameterId = field.ParameterId; FieldType = field.FieldType; }
        public ScheduleFieldId FieldId { get; }
        public string ColumnHeading { get; set; }
        public ElementId ParameterId { get; }
        public ScheduleFieldType FieldType { get; }
        public bool IsHidden { get; set; }
        public string GetName() => ColumnHeading;
    }

    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId) : this(fieldId, ScheduleSortOrder.Ascending) { }
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder order) { FieldId = fieldId; SortOrder = order; }
        public ScheduleFieldId FieldId { get; }
        public ScheduleSortOrder SortOrder { get; }
        public bool ShowHeader { get; set; }
    }

    public enum ScheduleSortOrder { Ascending, Descending }
    public enum ScheduleFilterType { Equal, NotEqual, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual, Contains, NotContains, BeginsWith, NotBeginsWith, EndsWith, NotEndsWith, HasParameter, HasValue, HasNoValue }

    public class ScheduleFilter
    {
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType type, string value) { FieldId = fieldId; FilterType = type; Value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType type) : this(fieldId, type, null) { }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType type, int value) : this(fieldId, type, value.ToString()) { }
        public ScheduleFieldId FieldId { get; }
        public ScheduleFilterType FilterType { get; }
        public string Value { get; }
    }

    public class OverrideGraphicSettings
    {
        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public int Transparency { get; private set; }
        public bool Halftone { get; private set; }
        public ViewDetailLevel DetailLevel { get; private set; }
        public OverrideGraphicSettings SetProjectionLineColor(Color c) { ProjectionLineColor = c; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color c) { SurfaceForegroundPatternColor = c; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        /// <summary>
        /// There is no range check; the host accepts only 0 to 100.
        /// </summary>
        public OverrideGraphicSettings SetSurfaceTransparency(int t) { Transparency = t; return this; }
        public OverrideGraphicSettings SetHalftone(bool h) { Halftone = h; return this; }
        public OverrideGraphicSettings SetDetailLevel(ViewDetailLevel d) { DetailLevel = d; return this; }
    }

    public abstract class FilterElement : Element
    {
        public static bool IsNameUnique(Document document, string name) => !document.Elements.OfType<FilterElement>().Any(f => f.Name == name);
    }

    /// <summary>A rule-based view filter: its categories and the element filter its rules make.</summary>
    public class ParameterFilterElement : FilterElement
    {
        private List<ElementId> categories = new();
        private ElementFilter elementFilter;
        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories)
            => Create(document, name, categories, null);
        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter filter)
        {
            document.CheckModifiable();
            if (!IsNameUnique(document, name)) throw new Exceptions.ArgumentException("The name is already in use for a filter.");
            return document.AddElement(new ParameterFilterElement { Name = name, categories = categories.ToList(), elementFilter = filter });
        }
        public ICollection<ElementId> GetCategories() => categories.ToList();
        public void SetCategories(ICollection<ElementId> ids) => categories = ids.ToList();
        public ElementFilter GetElementFilter() => elementFilter;
        /// <summary>
        /// Always reports success, without checking the filter against the categories.
        /// </summary>
        public bool SetElementFilter(ElementFilter filter) { elementFilter = filter; return true; }
        public void ClearRules() => elementFilter = null;
        public bool ElementPasses(Element e) => e.Category is not null && categories.Contains(e.Category.Id) && (elementFilter is null || elementFilter.PassesFilter(e));
    }

    public class SelectionFilterElement : FilterElement
    {
        private readonly HashSet<ElementId> ids = new();
        public static SelectionFilterElement Create(Document document, string name) { document.CheckModifiable(); return document.AddElement(new SelectionFilterElement { Name = name }); }
        public void SetElementIds(ICollection<ElementId> elementIds) { ids.Clear(); ids.UnionWith(elementIds); }
        public void AddSet(ICollection<ElementId> elementIds) => ids.UnionWith(elementIds);
        public ICollection<ElementId> GetElementIds() => ids.ToList();
    }

    public abstract class FilterRule
    {
        public abstract bool Passes(Element element);
        internal ElementId ruleParameter = ElementId.InvalidElementId;
        /// <summary>The parameter the rule tests (invalid for rules on no single parameter).</summary>
        public ElementId GetRuleParameter() => ruleParameter;
    }

    internal class DelegateRule : FilterRule
    {
        private readonly Func<Element, bool> test;
        public DelegateRule(Func<Element, bool> test) { this.test = test; }
        public DelegateRule(ElementId parameterId, Func<Element, bool> test) { this.test = test; ruleParameter = parameterId; }
        public override bool Passes(Element element) => test(element);
    }

    public static class ParameterFilterRuleFactory
    {
        private static Parameter Find(Element e, ElementId parameterId)
        {
            var p = e.parameters.FirstOrDefault(x => x.Id == parameterId || (long)x.BuiltInParameter == parameterId.Value);
            if (p is null && e.Document?.GetElement(parameterId) is SharedParameterElement sp) p = e.get_Parameter(sp.GuidValue);
            if (p is null && e.Document?.GetElement(e.TypeId) is Element type && type != e) p = Find(type, parameterId);
            return p;
        }
        public static FilterRule CreateEqualsRule(ElementId parameterId, string value) => new DelegateRule(parameterId, e => Find(e, parameterId)?.AsString() == value);
        /// <summary>
        /// caseSensitive is ignored; string rules here always compare case-sensitively, while the
        /// host honors the flag.
        /// </summary>
        public static FilterRule CreateEqualsRule(ElementId parameterId, string value, bool caseSensitive) => CreateEqualsRule(parameterId, value);
        public static FilterRule CreateEqualsRule(ElementId parameterId, int value) => new DelegateRule(parameterId, e => Find(e, parameterId)?.AsInteger() == value);
        public static FilterRule CreateEqualsRule(ElementId parameterId, ElementId value) => new DelegateRule(parameterId, e => Find(e, parameterId)?.AsElementId() == value);
        public static FilterRule CreateEqualsRule(ElementId parameterId, double value, double epsilon) => new DelegateRule(parameterId, e => Find(e, parameterId) is { } p && Math.Abs(p.AsDouble() - value) <= epsilon);
        // As in the host, an element without the parameter passes no rule on it, not even a "not equals".
        public static FilterRule CreateNotEqualsRule(ElementId parameterId, string value) => new DelegateRule(parameterId, e => Find(e, parameterId) is { } p && p.AsString() != value);
        public static FilterRule CreateNotEqualsRule(ElementId parameterId, int value) => new DelegateRule(parameterId, e => Find(e, parameterId) is { } p && p.AsInteger() != value);
        public static FilterRule CreateContainsRule(ElementId parameterId, string value) => new DelegateRule(parameterId, e => Find(e, parameterId)?.AsString()?.Contains(value) == true);
        /// <summary>
        /// caseSensitive is ignored here too, so the match is always case-sensitive.
        /// </summary>
        public static FilterRule CreateContainsRule(ElementId parameterId, string value, bool caseSensitive) => CreateContainsRule(parameterId, value);
        public static FilterRule CreateBeginsWithRule(ElementId parameterId, string value) => new DelegateRule(parameterId, e => Find(e, parameterId)?.AsString()?.StartsWith(value) == true);
        public static FilterRule CreateHasValueParameterRule(ElementId parameterId) => new DelegateRule(e => Find(e, parameterId)?.HasValue == true);
        public static FilterRule CreateHasNoValueParameterRule(ElementId parameterId) => new DelegateRule(e => Find(e, parameterId)?.HasValue != true);
        public static FilterRule CreateSharedParameterApplicableRule(string parameterName) => new DelegateRule(e => e.LookupParameter(parameterName) is not null);
        public static FilterRule CreateGreaterRule(ElementId parameterId, int value) => new DelegateRule(parameterId, e => Find(e, parameterId)?.AsInteger() > value);
        public static FilterRule CreateLessRule(ElementId parameterId, int value) => new DelegateRule(parameterId, e => Find(e, parameterId)?.AsInteger() < value);
    }

    public class Level : Element
    {
        public double Elevation { get; set; }
        public double ProjectElevation => Elevation;
        public static Level Create(Document document, double elevation) { document.CheckModifiable(); return document.AddElement(new Level { Elevation = elevation, Name = "Level " + (document.Elements.OfType<Level>().Count() + 1) }); }
    }

    public class Grid : Element
    {
        public Curve Curve { get; set; }
    }

    public class Phase : Element { }

    public class PhaseArray : IEnumerable<Phase>
    {
        private readonly List<Phase> phases;
        public PhaseArray(IEnumerable<Phase> phases) { this.phases = phases.ToList(); }
        public int Size => phases.Count;
        public bool IsEmpty => phases.Count == 0;
        public Phase get_Item(int i) => phases[i];
        public IEnumerator<Phase> GetEnumerator() => phases.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PhaseFilter : Element { }

    public class Material : Element
    {
        public Color Color { get; set; } = new(128, 128, 128);
        public int Transparency { get; set; }
        public int Shininess { get; set; }
        public int Smoothness { get; set; }
        public string MaterialClass { get; set; } = "";
        public string MaterialCategory { get; set; } = "";
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
        public Color SurfaceForegroundPatternColor { get; set; } = new(0, 0, 0);
        public static ElementId Create(Document document, string name) { document.CheckModifiable(); return document.AddElement(new Material { Name = name }).Id; }
        public static bool IsNameUnique(Document document, string name) => !document.Elements.OfType<Material>().Any(m => m.Name == name);
        /// <summary>
        /// The name is not checked for uniqueness; the host rejects a name already used by a
        /// material.
        /// </summary>
        public Material Duplicate(string name) { Document.CheckModifiable(); var m = (Material)MemberwiseClone(); m.Id = ElementId.InvalidElementId; m.Name = name; return Document.AddElement(m); }
    }

    public class AppearanceAssetElement : Element
    {
        public Visual.Asset Asset { get; set; } = new();
        public Visual.Asset GetRenderingAsset() => Asset;
    }

    public class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory { get; set; }
        public GraphicsStyleType GraphicsStyleType { get; set; }
    }

    public enum GraphicsStyleType { Projection, Cut }

    public class FillPatternElement : Element
    {
        public static FillPatternElement GetFillPatternElementByName(Document document, FillPatternTarget target, string name)
            => document.Elements.OfType<FillPatternElement>().FirstOrDefault(f => f.Name == name);
        public bool IsSolidFill { get; set; }
    }

    public enum FillPatternTarget { Drafting, Model }

    public class DataStorage : Element
    {
        public static DataStorage Create(Document document) { document.CheckModifiable(); return document.AddElement(new DataStorage()); }
    }

    public class TextElement : Element
    {
        public string Text { get; set; } = "";
        public XYZ Coord { get; set; } = XYZ.Zero;
    }

    public class TextNote : TextElement
    {
        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
        {
            document.CheckModifiable();
            return document.AddElement(new TextNote { OwnerViewId = viewId, Coord = position, Text = text, TypeId = typeId });
        }
    }

    public class TextNoteType : ElementType { }

    public class CurveElement : Element
    {
        public Curve GeometryCurve { get; set; }
        public ElementId LineStyleId { get; set; } = ElementId.InvalidElementId;
    }

    public class DetailCurve : CurveElement { }
    public class ModelCurve : CurveElement { }

    public class ElevationMarker : Element
    {
        public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int scale)
        { document.CheckModifiable(); return document.AddElement(new ElevationMarker { Origin = origin }); }
        public XYZ Origin { get; set; }
        public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index)
        { document.CheckModifiable(); return document.AddElement(new ViewSection { ViewType = ViewType.Elevation, Name = "Elevation " + index }); }
        public int CurrentViewCount => 0;
        public int MaximumViewCount => 4;
    }

    public class BasePoint : Element
    {
        public bool IsShared { get; set; }
        public XYZ Position { get; set; } = XYZ.Zero;
        public XYZ SharedPosition { get; set; } = XYZ.Zero;
        /// <summary>The coordinate frame a list of views is resolved in (the project base point's).</summary>
        public sealed class BasePointCoordinateInfo
        {
        }

        public static BasePoint GetProjectBasePoint(Document document) => document.Elements.OfType<BasePoint>().FirstOrDefault(b => !b.IsShared);
        public static BasePoint GetSurveyPoint(Document document) => document.Elements.OfType<BasePoint>().FirstOrDefault(b => b.IsShared);
    }

    public class ColorFillScheme : Element
    {
        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
        public string Title { get; set; } = "";
        public IList<ColorFillSchemeEntry> GetEntries() => Entries.ToList();
        public List<ColorFillSchemeEntry> Entries { get; } = new();
    }

    public class ColorFillSchemeEntry
    {
        public Color Color { get; set; } = new(0, 0, 0);
        public string GetStringValue() => StringValue;
        public string StringValue { get; set; } = "";
        public double GetDoubleValue() => DoubleValue;
        public double DoubleValue { get; set; }
        public StorageType StorageType { get; set; } = StorageType.String;
        public bool IsVisible { get; set; } = true;
        public string Caption { get; set; } = "";
    }

    public class ColorFillLegend : Element
    {
        public ElementId ColorFillCategoryId { get; set; } = ElementId.InvalidElementId;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public static ColorFillLegend Create(Document document, ElementId viewId, ElementId categoryId, XYZ origin)
        { document.CheckModifiable(); return document.AddElement(new ColorFillLegend { OwnerViewId = viewId, ColorFillCategoryId = categoryId, Origin = origin }); }
    }

    public class RevitLinkInstance : Element
    {
        public Document GetLinkDocument() => LinkDocument;
        public Document LinkDocument { get; set; }
        public Transform GetTotalTransform() => Transform ?? Transform.Identity;
        public Transform GetTransform() => GetTotalTransform();
        public Transform Transform { get; set; }
    }

    public enum LinkedFileStatus { Invalid, NotFound, Unloaded, Loaded, LocallyUnloaded, InClosedWorkset, Imported }
    public enum AttachmentType { Attachment, Overlay }
    public enum LinkVisibility { HostView, LinkedView, Custom }
    public class RevitLinkGraphicsSettings { public LinkVisibility LinkVisibilityType { get; set; } = LinkVisibility.HostView; }

    public class RevitLinkType : ElementType
    {
        public LinkedFileStatus Status { get; set; } = LinkedFileStatus.Loaded;
        public LinkedFileStatus GetLinkedFileStatus() => Status;
        public AttachmentType AttachmentType { get; set; } = AttachmentType.Overlay;
        public bool IsHidden(View view) => view?.IsElementHidden(this) == true;
    }

    public class ReferencePlane : Element
    {
        public XYZ BubbleEnd { get; set; } = XYZ.Zero;
        public XYZ FreeEnd { get; set; } = XYZ.Zero;
        public XYZ Normal { get; set; } = XYZ.BasisZ;
        public XYZ Direction => (FreeEnd - BubbleEnd).Normalize();
        public Plane GetPlane() => Plane.CreateByNormalAndOrigin(Normal, BubbleEnd);
        public Reference GetReference() => new(this);
    }

    public class Dimension : Element { }
    public class IndependentTag : Element { }
    public class SpatialElementTag : Element { }
    public class PropertyLine : Element { }

    public class ElementIdSetFilter : ElementFilter
    {
        private readonly HashSet<ElementId> ids;
        public ElementIdSetFilter(ICollection<ElementId> ids) { this.ids = ids.ToHashSet(); }
        public override bool PassesFilter(Element element) => ids.Contains(element.Id);
    }

    public static class BuiltInFailures
    {
        public static class EditingFailures
        {
            public static FailureDefinitionId OwnedByOther { get; } = new(new Guid("1f1b6a36-0001-4e5c-9d3a-000000000001"));
            public static FailureDefinitionId HaveNoPermissionToEdit { get; } = new(new Guid("1f1b6a36-0001-4e5c-9d3a-000000000002"));
            public static FailureDefinitionId CannotCheckoutWorksets { get; } = new(new Guid("1f1b6a36-0001-4e5c-9d3a-000000000003"));
            public static FailureDefinitionId CannotBorrowBusyContention { get; } = new(new Guid("1f1b6a36-0001-4e5c-9d3a-000000000004"));
            public static FailureDefinitionId UnableToMakeSourceWorksetEditable { get; } = new(new Guid("1f1b6a36-0001-4e5c-9d3a-000000000005"));
            public static FailureDefinitionId ReloadBeforeMakeEditable { get; } = new(new Guid("1f1b6a36-0001-4e5c-9d3a-000000000006"));
        }
    }
    public class ImportInstance : Element { }
    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
        public bool StoreFreeBoundaryFaces { get; set; }
    }
    public enum SpatialElementBoundaryLocation { Finish, Center, CoreBoundary, CoreCenter }

    public class BoundarySegment
    {
        public BoundarySegment(Curve curve, ElementId elementId) { this.curve = curve; ElementId = elementId; }
        private readonly Curve curve;
        public Curve GetCurve() => curve;
        public ElementId ElementId { get; }
        /// <summary>
        /// Always invalid, so no segment is reported as bounded by a linked element.
        /// </summary>
        public ElementId LinkElementId => ElementId.InvalidElementId;
    }

    /// <summary>A room, space or area: its level, height and boundary loops.</summary>
    public class SpatialElement : Element
    {
        public string Number { get; set; } = "";
        public double Area { get; set; }
        public double Perimeter { get; set; }
        public Level Level => Document?.GetElement(LevelId) as Level;
        public List<IList<BoundarySegment>> Boundary { get; } = new();
        /// <summary>
        /// The options are ignored; the same stored loops come back for any boundary location.
        /// </summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) => Boundary.ToList();
    }

    public class Wall : Element { public double Width { get; set; } }
    public class Floor : Element { }
    public class Ceiling : Element { }
    public class RoofBase : Element { }
    /// <summary>
    /// Wall, Floor, Ceiling and RoofBase derive from Element directly here, so they fail "is
    /// HostObject" tests. In the host they are host objects, with Floor and Ceiling coming through
    /// CeilingAndFloor.
    /// </summary>
    public class HostObject : Element { }
    public class CeilingAndFloor : HostObject { }
    public class Group : Element { }
    public class AssemblyInstance : Element { }
}

namespace Autodesk.Revit.DB
{
    /// <summary>Stand-in for the host's ParameterFilterUtilities: which parameters view filters can test.</summary>
    public static class ParameterFilterUtilities
    {
        /// <summary>
        /// The parameters that elements (and their types) of every given category carry; the type
        /// parameter belongs to every model element.
        /// </summary>
        public static ICollection<ElementId> GetFilterableParametersInCommon(Document document, ICollection<ElementId> categories)
        {
            // Built from the elements present in the document, so a category with no elements
            // offers only the type parameter; the host knows a category's filterable parameters
            // without any elements.
            HashSet<ElementId> common = null;
            foreach (var category in categories)
            {
                var ids = new HashSet<ElementId> { new ElementId(BuiltInParameter.ELEM_TYPE_PARAM) };
                foreach (var element in document.Elements.Where(e => e.Category?.Id == category))
                {
                    var type = document.GetElement(element.TypeId);
                    foreach (var parameter in element.parameters.Concat(type is null || type == element ? Enumerable.Empty<Parameter>() : type.parameters))
                        ids.Add(parameter.Id);
                }
                if (common is null) common = ids; else common.IntersectWith(ids);
            }
            return (common ?? new HashSet<ElementId>()).ToList();
        }
    }
}

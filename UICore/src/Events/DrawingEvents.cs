using DomainData.Display;
using DomainData.Project;
using Prism.Events;

namespace UICore.Events
{
    public class DrawingCommandEvent : PubSubEvent<DrawingCommand> { }

    /// <summary>A drawing command to start, by id, with its parameters.</summary>
    public class DrawingCommand
    {
        public string Id { get; set; }
        public Dictionary<string, object> Parameters { get; set; } = new();
    }

    public enum StatusLevel
    {
        Information,
        Warning,
        Error
    }

    public class DrawingCommandStatusEvent : PubSubEvent<DrawingCommandStatus> { }

    /// <summary>Status of the running command; Complete is set when it has ended.</summary>
    public class DrawingCommandStatus
    {
        public string Message { get; set; }
        public StatusLevel Level { get; set; }
        public bool Complete { get; set; }
        public Exception Exception { get; set; }
    }

    public class DrawingCommandLineEvent : PubSubEvent<DrawingCommandLine> { }

    /// <summary>The prompt line of the running command.</summary>
    public class DrawingCommandLine
    {
        public string Line { get; set; }
    }

    public class DrawingMeasureResultEvent : PubSubEvent<DrawingMeasureResult> { }

    public class DrawingMeasureResult
    {
        public string Distance { get; set; }
    }

    public class UndoStateEvent : PubSubEvent<UndoState> { }

    /// <summary>What undo and redo can do, with the labels of their steps.</summary>
    public class UndoState
    {
        public bool CanUndo { get; set; }
        public bool CanRedo { get; set; }
        public List<string> UndoItems { get; set; } = new();
        public List<string> RedoItems { get; set; } = new();
    }

    public class ViewChangedEvent : PubSubEvent<DisplayState> { }

    public class EntityChangedEvent : PubSubEvent<IEntityChange> { }

    public class DisplayEntityChangedEvent : PubSubEvent<IEntityChange> { }

    public class SelectionEvent : PubSubEvent<Selection> { }

    /// <summary>The selected entity ids; ActivateProperties asks the property panels to come forward.</summary>
    public class Selection
    {
        public Selection(Guid[] ids, bool activateProperties)
        {
            Ids = ids;
            ActivateProperties = activateProperties;
        }

        public Guid[] Ids { get; }
        public bool ActivateProperties { get; }
        public DomainData.Entity.SubEntitySelection SubEntitySelection { get; set; }
    }

    /// <summary>Entity ids the toolbar asks the drawing to select.</summary>
    public class ToolbarSelectedEntsEvent : PubSubEvent<Guid[]> { }

    public class RoomSelectedEvent : PubSubEvent<Guid> { }

    public class ProjectExplorerClearSelectionEvent : PubSubEvent { }

    public class SelectionFilterEvent : PubSubEvent<FilterState> { }

    /// <summary>Which kinds of entity picking may select.</summary>
    public class FilterState
    {
        public bool Luminaires { get; set; } = true;
        public bool Grids { get; set; } = true;
        public bool Rooms { get; set; } = true;
    }

    public class SnapSettingsEvent : PubSubEvent<DomainLogic.ObjectSnap.SnapSettings> { }

    public class SnapSettingsChangedEvent : PubSubEvent<DomainLogic.ObjectSnap.SnapSettings> { }

    public class CategoryVisibilityEvent : PubSubEvent<CategoryVisiblityChanged[]> { }

    public class CategoryVisiblityChanged
    {
        public Guid CategoryId { get; set; }
        public string Name { get; set; }
        public bool IsVisible { get; set; }
        /// <summary>The category's new calculation setting; null leaves it as it is.</summary>
        public DomainData.Entity.RevitProperties.Category.CalculationSetting? CalcSetting { get; set; }
    }

    public class MiniMapSettingsEvent : PubSubEvent<MiniMapSettings> { }

    /// <summary>The overview map in a corner of the drawing, as a fraction of the view.</summary>
    public class MiniMapSettings
    {
        public enum MiniMapPosition
        {
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight
        }

        public bool ShowMiniMap { get; set; }
        public MiniMapPosition Position { get; set; } = MiniMapPosition.TopRight;
        public float MiniMapScale { get; set; } = 0.2f;
    }

    public class DisplayDebugEvent : PubSubEvent<DisplayDebugOp> { }

    /// <summary>Developer operations on the renderer.</summary>
    public enum DisplayDebugOp
    {
        ShowStatistics,
        Statistics,
        DumpVBO,
        VertexBuffers,
        DumpDepthBuffer,
        DepthBuffer,
        DumpFontMap,
        FontMap,
        DumpTexture,
        TextureAtlases,
        ExportTexture,
        ImportTexture,
        ExportXML,
        ImportXML,
        DrawingSpeed,
        FrameSpeed
    }

    public class SymbolColorChangedEvent : PubSubEvent<Guid> { }

    public class ProductSymbolEditEvent : PubSubEvent<Guid> { }

    public class ConfigureLuminaireEditEvent : PubSubEvent<SymbolDesignerOpenRequest> { }

    /// <summary>Opens the symbol designer on a product in configurator mode.</summary>
    public class SymbolDesignerOpenRequest
    {
        public Guid ProductId { get; set; }
    }

    public class SymbolDesignerSessionEvent : PubSubEvent<SymbolDesignerSessionPayload> { }

    /// <summary>The scratch project a symbol designer session edits.</summary>
    public class SymbolDesignerSessionPayload
    {
        public IProjectData ScratchData { get; set; }
    }

    public class SymbolDesignerSessionClosedEvent : PubSubEvent { }

    public class SymbolTreeSelectionChangedEvent : PubSubEvent<SymbolTreeSelection> { }

    /// <summary>The node picked in the symbol tree and the ids beneath it.</summary>
    public class SymbolTreeSelection
    {
        public SymbolTreeSelection(Guid productId, Guid? selectedPropertyId, IEnumerable<Guid> descendantIds)
        {
            ProductId = productId;
            SelectedPropertyId = selectedPropertyId;
            DescendantIds = descendantIds.ToArray();
        }

        public Guid ProductId { get; }
        public Guid? SelectedPropertyId { get; }
        public Guid[] DescendantIds { get; }
    }
}

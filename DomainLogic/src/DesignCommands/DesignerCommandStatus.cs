/*
 * Carries one status update from a design command to the designer: a message, a kind that says how
 * to show it, and, depending on the constructor, undo details or the entities a step changed. Each
 * constructor sets only its own subset, so fields it skips keep their defaults: Kind stays Normal,
 * UndoLabel stays empty and Entities stays null.
 */
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;

namespace DomainLogic.DesignCommands;

public class DesignerCommandStatus
{
    public string Status { get; private set; }
    public enum StatusType
    {
        Normal,
        ShowMsgInDialog,
        StartProgressDialog,
        UpdateCommandLine,
        MeasureResult,
        // Names the designer's view (010) reads the same kinds by.
        General = Normal,
        MessageBox = ShowMsgInDialog,
        ProgressContinue = StartProgressDialog,
        InCommand = UpdateCommandLine,
    }
    public StatusType Kind { get; init; }

    public string UndoLabel { get; private set; } = string.Empty;

    public bool HasInCommandUndo { get; private set; }
    public IEntityChange Entities { get; private set; }


    public DesignerCommandStatus(string status)
    {
        Status = status;
    }
    public DesignerCommandStatus(string status, bool hasUndo, string label)
    {
        Status = status;
        HasInCommandUndo = hasUndo;
        UndoLabel = label;
    }
    public DesignerCommandStatus(string status, IEntityChange entities)
    {
        Status = status;
        Entities = entities;
    }
    public DesignerCommandStatus(string status, StatusType kind)
    {
        this.Status = status;
        this.Kind = kind;
    }
    public DesignerCommandStatus(DesignerCommandPreview preview)
    {
        Status = preview.Status;
        Kind = StatusType.Normal;
    }

}

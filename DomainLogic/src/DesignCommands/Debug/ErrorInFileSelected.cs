using DomainLogic.Services;
using DomainData.Project;
using System;
using System.Threading.Tasks;

namespace DomainLogic.DesignCommands.Debug;

/// <summary>
/// Debug command that asks for a file and fails when it is given, to see how a command failing in
/// FileSelected is handled and reported.
/// </summary>
internal class ErrorInFileSelected : BaseDesignCmd
{
    public ErrorInFileSelected(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        Name = "debugerrorinfileselected";
        DisplayName = "Debug: Error In File Selected";
        Description = "Throws an exception when a file is selected";
        InputMode = InputMode.GenericFile;
    }

    public override void Start()
    {
        OnStatusChanged(new DesignerCommandStatus("Select any file"));
        OnRequestFileInput();
    }

    public override Task<bool> FileSelected(string filePath, ProductFiles productFiles = default)
    {
        throw new InvalidOperationException($"{Name}: test error in FileSelected ({filePath})");
    }
}

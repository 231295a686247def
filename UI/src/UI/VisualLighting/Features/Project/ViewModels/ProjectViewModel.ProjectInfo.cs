using System.IO;
using Autodesk.Revit.DB;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The open project's information as LoadAsync reads it from the document's Project Information
/// (parameters read by name, <see cref="UI.VisualLighting.Helpers.PropertyConstants.BuiltInParameters" />),
/// the project's file paths, and the labels the page shows for them ("Caption: value", the caption alone
/// while the project has no value).
/// </summary>
public sealed partial class ProjectViewModel
{
    private string _projectDirectory;
    private string _projectSettingsDirectory;
    private string _projectModelPath;

    public string ProjectName { get; private set; }
    public string ProjectAddress { get; private set; }
    public string ProjectClientName { get; private set; }
    public string ProjectSpecialNote { get; private set; }
    public string ProjectConsultantName { get; private set; }
    public string DailyTrackingTime { get; private set; }
    public string ProjectNumberText { get; private set; }
    public string ProjectIssueDateText { get; private set; }
    public string ProjectStatusText { get; private set; }
    public string ProjectOrganizationNameText { get; private set; }
    public string ProjectOrganizationDescriptionText { get; private set; }
    public string ProjectBuildingNameText { get; private set; }

    /// <summary>The folder of the project's model file, null while the model was never saved.</summary>
    public string ProjectModelPath => _projectDirectory;

    /// <summary>The project's model file, null while the model was never saved.</summary>
    public string ProjectFilePath => _projectModelPath;

    public string LabelProjectName => Label("Project Name", ProjectName);
    public string LabelProjectNumber => Label("Project Number", ProjectNumberText);
    public string LabelProjectIssueDate => Label("Issue Date", ProjectIssueDateText);
    public string LabelProjectStatus => Label("Status", ProjectStatusText);
    public string LabelLocationAddress => Label("Address", ProjectAddress);
    public string LabelProjectClientName => Label("Client", ProjectClientName);
    public string LabelProjectConsultantName => Label("Consultant", ProjectConsultantName);
    public string LabelProjectSpecialNote => Label("Note", ProjectSpecialNote);
    public string LabelDailyTrackingTime => Label("Daily Tracking Time", DailyTrackingTime);
    public string LabelOrganizationName => Label("Organization", ProjectOrganizationNameText);
    public string LabelOrganizationDescription => Label("Organization Description", ProjectOrganizationDescriptionText);
    public string LabelBuildingName => Label("Building", ProjectBuildingNameText);

    private static string Label(string caption, string value) =>
        string.IsNullOrWhiteSpace(value) ? caption : caption + ": " + value;

    /// <summary>Where the project's model file lives (stand-in document: its PathName).</summary>
    private static class ProjectPathHelper
    {
        /// <summary>The folder of the document's model file, null while it was never saved.</summary>
        public static string GetProjectDirectory(Document doc) =>
            string.IsNullOrEmpty(doc?.PathName) ? null : Path.GetDirectoryName(doc.PathName);

        /// <summary>
        /// The folder beside the model that holds the project's add-in settings ("&lt;model&gt;_VisualLighting"),
        /// null when the model was never saved or the folder does not exist.
        /// </summary>
        public static string GetProjectSettingsDirectory(Document doc)
        {
            if (string.IsNullOrEmpty(doc?.PathName)) return null;
            var folder = Path.Combine(Path.GetDirectoryName(doc.PathName) ?? string.Empty,
                Path.GetFileNameWithoutExtension(doc.PathName) + "_VisualLighting");
            return Directory.Exists(folder) ? folder : null;
        }

        /// <summary>The shared compute folder of a distribution install; the add-in sets up none (null).</summary>
        public static string GetSharedComputeFolder() => null;
    }
}

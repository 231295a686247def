namespace UI.VisualLighting.Helpers;

/// <summary>
/// Names of the project-information parameters the project page shows (read by name from the
/// document's Project Information element).
/// </summary>
public static class PropertyConstants
{
    public static class BuiltInParameters
    {
        // Built-in project-information parameters (their names as the host shows them).
        public const string ProjectName = "Project Name";
        public const string ProjectNumber = "Project Number";
        public const string ProjectAddress = "Project Address";
        public const string ProjectClientName = "Client Name";
        public const string ProjectIssueDate = "Project Issue Date";
        public const string ProjectStatus = "Project Status";
        public const string ProjectOrganizationName = "Organization Name";
        public const string ProjectOrganizationDescription = "Organization Description";
        public const string ProjectBuildingName = "Building Name";

        // Project parameters a project may add to its Project Information.
        public const string DailyTrackingTime = "Daily Tracking Time";
        public const string ProjectSpecialNote = "Special Note";
        public const string ProjectConsultantName = "Consultant Name";
    }
}

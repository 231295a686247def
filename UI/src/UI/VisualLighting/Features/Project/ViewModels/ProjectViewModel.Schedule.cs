/*
 * Creates a lighting-fixture schedule view under the trimmed name from NewScheduleName inside a
 * Revit transaction run on the host, then logs the name and clears the input.
 */
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel
{
    /// <summary>
    /// Creates a lighting fixture schedule view in the document under the name typed in
    /// <see cref="NewScheduleName" /> (enabled by <see cref="CanCreateSchedule" />).
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCreateSchedule))]
    private async Task CreateScheduleAsync()
    {
        var name = NewScheduleName?.Trim();
        // A null, empty or all-whitespace name returns here without touching the document or
        // clearing the typed text.
        if (string.IsNullOrEmpty(name))
            return;

        await _revit.RunAsync(app =>
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc == null)
                return;

            // Revit allows model changes only inside a started transaction; if an exception
            // escapes before Commit, disposing the started transaction rolls back the new
            // schedule.
            using var transaction = new Transaction(doc, "Create Lighting Fixture Schedule");
            transaction.Start();
            var schedule = ViewSchedule.CreateSchedule(doc, RevitIdHelper.FromBuiltInCategory(BuiltInCategory.OST_LightingFixtures));
            schedule.Name = name;
            transaction.Commit();
        });
        _logger?.LogInformation("[Fixtures] Lighting fixture schedule '{Name}' created", name);
        // Runs after the awaited host call, so the box is emptied once the schedule work has
        // finished.
        NewScheduleName = string.Empty;
    }
}

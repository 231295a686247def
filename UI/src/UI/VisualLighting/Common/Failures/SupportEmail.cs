/*
 * Builds a mailto link reporting a workflow failure and hands it to the system's mail handler.
 * Import failures get their own subject and opening line, and the body adds the tail of the logs
 * and any exception text.
 */
using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace UI.VisualLighting.Common.Failures;

internal static class SupportEmail
{
    internal const string Address = "support@lighting-vendor.example";
    private const int MaxLogCharacters = 1500;

    public static void Compose(WorkflowFailure failure, string logs, ILogger logger)
    {
        string subject = failure?.Operation == WorkflowOperation.Import
            ? "Visual(R) Lighting - Import Error Report"
            : "Visual(R) Lighting - Error Report";

        string body = failure?.Operation == WorkflowOperation.Import
            ? "An error occurred while applying Visual\u00ae Lighting changes to Revit."
            : "An error occurred in Visual(R) Lighting.";

        string truncated = logs ?? string.Empty;
        // Keeps the most recent 1500 characters, so a 4000-character log keeps characters 2500 to
        // 3999.
        if (truncated.Length > MaxLogCharacters)
            truncated = truncated[^MaxLogCharacters..];

        string exceptionSection = failure?.Exception != null
            ? $"\n\n--- Exception ---\n{failure.Exception}"
            : string.Empty;

        string encodedBody = Uri.EscapeDataString(
            body +
            "\n\nPlease describe what you were doing:\n\n\n\n" +
            "--- Logs ---\n" + truncated +
            exceptionSection);

        string mailto = $"mailto:{Address}?subject={Uri.EscapeDataString(subject)}&body={encodedBody}";

        try
        {
            // UseShellExecute lets the shell route the mailto URI to the registered mail client.
            Process.Start(new ProcessStartInfo(mailto) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Launch failures are only logged, so a missing mail client raises no second error.
            logger?.LogWarning(ex, "Failed to open email client for support");
        }
    }
}

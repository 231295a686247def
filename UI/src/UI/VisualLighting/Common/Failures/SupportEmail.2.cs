/*
 * Builds a prefilled support email from a workflow failure and collected log text, then asks the
 * shell to open it as a mailto link in the user's mail client. The subject and preamble depend on
 * whether the failure came from an import, the logs are cut to their tail, and any exception text
 * is appended. A failed launch is logged as a warning instead of thrown.
 */
using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace UI.VisualLighting.Common.Failures
{
    internal static class SupportEmail
    {
        private const string Address = "lightingsupport@support.example";
        private const int MaxLogCharacters = 1500;

        public static void Compose(WorkflowFailure failure, string logs, ILogger logger)
        {
            string subject;
            string preamble;

            // A null failure falls through to the generic wording.
            if (failure?.Operation == WorkflowOperation.Import)
            {
                subject  = "Visual(R) Lighting - Import Error Report";
                preamble = "An error occurred while applying Visual® Lighting changes to Revit.";
            }
            else
            {
                subject  = "Visual(R) Lighting - Error Report";
                preamble = "An error occurred in Visual(R) Lighting.";
            }

            string logBlock = logs ?? string.Empty;
            // Keeps only the newest characters; a 4000-character log keeps index 2500 onward, the
            // final 1500.
            if (logBlock.Length > MaxLogCharacters)
                logBlock = logBlock.Substring(logBlock.Length - MaxLogCharacters);

            string exceptionSection = failure?.Exception != null
                ? $"\n\n--- Exception ---\n{failure.Exception}"
                : string.Empty;

            // The body is escaped once so newlines become %0A and any '&' or '?' in logs cannot
            // split the query.
            string body = Uri.EscapeDataString(
                preamble +
                "\n\nPlease describe what you were doing:\n\n\n\n" +
                "--- Logs ---\n" + logBlock +
                exceptionSection);

            try
            {
                // UseShellExecute must be true so the mailto scheme goes to its registered
                // handler.
                Process.Start(new ProcessStartInfo(
                    $"mailto:{Address}?subject={Uri.EscapeDataString(subject)}&body={body}")
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Failed to open email client for support");
            }
        }
    }
}

using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>
/// Reports export failures to the add-in's log (the support e-mail sends the log); no diagnostics
/// service is reachable from this build.
/// </summary>
public sealed class ExportDiagnosticsLogReporter : IExportCloudDiagnosticsReporter
{
    private readonly ILogger _logger;

    public ExportDiagnosticsLogReporter(ILogger logger) => _logger = logger;

    public Task ReportExportExceptionAsync(Exception exception)
    {
        _logger.LogError(exception, "[DIAG] Export failure reported: {Type}: {Message}", exception.GetType().Name, exception.Message);
        return Task.CompletedTask;
    }
}

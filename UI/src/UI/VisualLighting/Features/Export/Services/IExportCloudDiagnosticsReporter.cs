using System;
using System.Threading.Tasks;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>Reports an export failure for support.</summary>
public interface IExportCloudDiagnosticsReporter
{
    Task ReportExportExceptionAsync(Exception exception);
}

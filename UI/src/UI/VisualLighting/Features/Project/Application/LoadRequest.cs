using System;
using System.Collections.Generic;
using System.Threading;
using UI.VisualLighting.Services.Analysis;
using VisualRevitAddin.Core.Visual;

namespace UI.VisualLighting.Features.Project.Application;

/// <summary>What a Project page load asks for: the analysis display it opens with and how it ends.</summary>
public sealed record LoadRequest(
    string? Mode,
    AnalysisDisplayMode? AnalysisDisplayMode,
    OverlayVisualTypeEnum? OverlayType,
    bool Validated,
    bool SaveState,
    bool RefreshScene,
    bool UiPrimed,
    CancellationTokenSource? DefaultFloorsCts,
    Action<IReadOnlyList<double>>? DefaultFloorsHandler,
    int CustomPointPreset,
    int CustomHeatmapPreset);

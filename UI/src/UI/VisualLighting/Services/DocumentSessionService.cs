using System;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>
/// The add-in's session on the active document. The phasing rule is the user's default unless
/// the document's Visual® Lighting design fixed one; the global calculation display mode is held
/// for the session.
/// </summary>
public sealed class DocumentSessionService : IDocumentSessionService
{
    private readonly IAppearanceService _appearanceService;
    private bool? _designUsePhasing;
    private string? _globalAnalysisDisplayMode;

    public DocumentSessionService(IAppearanceService appearanceService)
    {
        _appearanceService = appearanceService;
    }

    public event EventHandler? CurrentChanged;

    public bool EffectiveUsePhasing => _designUsePhasing ?? _appearanceService.Preferences.UsePhasing;

    public bool IsUsePhasingLocked => _designUsePhasing.HasValue;

    /// <summary>The default is the user's preference; a locked document keeps its design's rule.</summary>
    public void UpdateUsePhasingDefault(bool usePhasing)
    {
        if (_appearanceService.Preferences.UsePhasing != usePhasing)
            _appearanceService.ApplyUsePhasing(usePhasing);
    }

    public string GlobalAnalysisDisplayMode => _globalAnalysisDisplayMode ?? string.Empty;

    public void SetGlobalAnalysisDisplayMode(string? mode) => _globalAnalysisDisplayMode = mode;

    public void UnlockUsePhasing()
    {
        if (_designUsePhasing is null)
            return;
        _designUsePhasing = null;
        CurrentChanged?.Invoke(this, EventArgs.Empty);
    }

    public DocumentSession? Current { get; private set; }

    /// <summary>
    /// A new active document: its design's phasing rule (null when it has no design or the design
    /// fixes none). The display mode and the session (its workflow state) start over.
    /// </summary>
    public void BeginDocument(bool? designUsePhasing)
    {
        _designUsePhasing = designUsePhasing;
        _globalAnalysisDisplayMode = null;
        Current = new DocumentSession();
        CurrentChanged?.Invoke(this, EventArgs.Empty);
    }
}

using System;

namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// The add-in's session on the active Revit document: the phasing rule in force for it and
/// the change notice when the active document changes.
/// </summary>
public interface IDocumentSessionService
{
    /// <summary>Raised when the active document (and so the session) changes.</summary>
    event EventHandler? CurrentChanged;

    /// <summary>The phasing rule that applies to the active document.</summary>
    bool EffectiveUsePhasing { get; }

    /// <summary>True when the active document's Visual® Lighting design fixes the phasing rule.</summary>
    bool IsUsePhasingLocked { get; }

    /// <summary>Sets the phasing rule for documents whose design does not fix it.</summary>
    void UpdateUsePhasingDefault(bool usePhasing);

    /// <summary>The calculation display mode the session shows in every view ("Points", "Heat Map", "Hide Result").</summary>
    string GlobalAnalysisDisplayMode { get; }

    /// <summary>Sets the global display mode; null clears it.</summary>
    void SetGlobalAnalysisDisplayMode(string? mode);

    /// <summary>The design's phasing rule no longer applies (its design was removed): the user's default rules again.</summary>
    void UnlockUsePhasing();

    /// <summary>The active document's session, null before a document became active.</summary>
    DocumentSession? Current { get; }
}

namespace DomainLogic;

/// <summary>
/// Severity levels of the audits the engine reports, with the engine's own numbering, so an
/// engine severity can be cast to it. ENGINE marks a failure of the engine itself: it is shown
/// as an engine error instead of being listed with the audit findings.
/// </summary>
public enum AuditLevel
{
    UNSPECIFIED = 0,
    ENGINE = 1000,
    CRITICAL = 2000,
    WARNING = 3000,
    INFORMATION = 4000,
    DEBUG = 5000,
}

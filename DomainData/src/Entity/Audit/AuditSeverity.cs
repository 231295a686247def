namespace DomainData.Entity.Audit
{
	public enum AuditSeverity
	{
		Warning = 0,
		Error = 1,
		Information = 2,
		Debug = 3,
		// Names other parts use for the same severities.
		WARNING = Warning,
		ERROR = Error,
		SUGGESTION = Information,
		Advisory = Information,
		EXCEPTION = 4,
		// A check that ran and found nothing; shown with the debug results.
		Passed = 5
	}
}

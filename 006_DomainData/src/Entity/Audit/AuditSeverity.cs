namespace DomainData.Entity.Audit
{
	public enum AuditSeverity
	{
		Warning = 0,
		Error = 1,
		Information = 2,
		Debug = 3
	}
}

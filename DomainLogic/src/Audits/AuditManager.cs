using DomainData.Project;
using DomainData.Arrangement;
using DomainData.Entity.Audit;

namespace DomainLogic.Audits;

public class AuditManager
{
	private readonly IProjectData _projectData;
	private readonly List<IAuditLogic> audits;
	private readonly List<IAuditResult> lastAudits = [];

	public AuditManager(IProjectData projectData)
	{
		this._projectData = projectData;
		audits = BuildAudits();
	}

	private List<IAuditLogic> BuildAudits()
	{
		// Audits run in this order, and combined results keep that order.
		return
		[
			new LuminaireDefinitionAudits(_projectData),
			new MaterialDefinitionAudit(_projectData),
			new ArrangementWarningAudit(this._projectData),
			new OverlapAudit(_projectData),
		];
	}

	public List<IAuditResult> ExecuteAudits()
	{
		lastAudits.Clear();
		var list = new List<IAuditResult>();
		foreach (var audit in audits)
		{
			audit.ExecuteAudit();
			list.AddRange(audit.AuditResults);
		}
		lastAudits.AddRange(list);
		return list;
	}

	/// <summary>
	/// Run a single named audit (case-insensitive) and return its results. Like
	/// <see cref="ExecuteAudits"/>, the stored results of the last run are replaced, here by
	/// this audit's results only.
	/// </summary>
	public List<IAuditResult> ExecuteAudit(string auditName)
	{
		// When two audits share a name ignoring case, the first in the list wins; an unknown name
		// throws instead of returning empty.
		var audit = audits.FirstOrDefault(x => string.Equals(x.AuditName, auditName, StringComparison.InvariantCultureIgnoreCase));
		if (audit == null)
		{
			throw new ArgumentException($"No audit found with name {auditName}");
		}
		audit.ExecuteAudit();
		lastAudits.Clear();
		lastAudits.AddRange(audit.AuditResults);
		return audit.AuditResults.ToList();
	}

	/// <summary>
	/// Reflects only the last run, so after ExecuteAudit(name) it sees that single audit's errors
	/// alone.
	/// </summary>
	public bool HasErrors => lastAudits.Any(x => x.Severity == AuditSeverity.Error);

	/// <summary>
	/// Gets the warnings from the most recent round of audits by type, intended to fetch all warnings
	/// for a given iteration for a single element. Typical usage to populate a warning list...
	/// </summary>
	/// <param name="severity"></param>
	/// <param name="entityId"></param>
	/// <returns></returns>
	public List<IAuditResult>? GetWarnings(AuditSeverity severity, Guid entityId)
	{
		// Returns null, not an empty list, both before any audit has run and when nothing matches
		// the entity.
		if (lastAudits == null || lastAudits.Count == 0)
		{
			return null;
		}

		var ret = new List<IAuditResult>();
		foreach (var audit in lastAudits.Where(x => x.Severity == severity))
		{
			if (audit.Entities!.Contains(entityId))
			{
				ret.Add(audit);
			}
		}

		if (ret.Count == 0)
		{
			return null;
		}
		return ret;
	}
}

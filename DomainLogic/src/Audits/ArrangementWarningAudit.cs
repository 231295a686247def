using DomainData.Project;
using DomainData.Arrangement;
using DomainData.Entity.Audit;

namespace DomainLogic.Audits;

/// <summary>
/// Surfaces the per-arrangement <see cref="Arrangement.LayoutWarnings"/> string as one or more
/// warning messages.
/// </summary>
internal class ArrangementWarningAudit : BaseAuditLogic
{
	public override string AuditName => "Arrangement Warning";
	public override string AuditDescription => "Audits arrangements for active layout warnings.";

	public ArrangementWarningAudit(IProjectData data) : base(data) { }

	public override void ExecuteAudit()
	{
		// Results from a previous run are cleared, so every run reports only the current warnings.
		AuditResults.Clear();

		var arrangements = _projectData.GetEntityType<Arrangement>();

		foreach (var arrangement in arrangements)
		{
			if (string.IsNullOrWhiteSpace(arrangement.LayoutWarnings))
			{
				continue;
			}

			foreach (var message in SplitWarningMessages(arrangement.LayoutWarnings))
			{
				AuditResults.Add(new AuditResult(AuditName, message, AuditSeverity.Warning, arrangement.Id)
				{
					Boundary = arrangement.BoundingBox(),
				});
			}
		}
	}

	/// <summary>
	/// Splits the accumulated warnings string into non-blank lines so they read cleanly in the
	/// UI warning panel.
	/// </summary>
	private static IEnumerable<string> SplitWarningMessages(string warnings)
	{
		using var reader = new System.IO.StringReader(warnings);
		string? line;
		// ReadLine treats \n, \r and \r\n as line breaks, so warnings written with any line ending
		// split the same way.
		while ((line = reader.ReadLine()) != null)
		{
			if (string.IsNullOrWhiteSpace(line))
			{
				continue;
			}
			yield return line;
		}
	}
}

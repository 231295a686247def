/*
 * Shared base for audits: it keeps the project data passed to the constructor and a result list
 * that subclass overrides of ExecuteAudit fill, while the base ExecuteAudit does nothing.
 */
using System.Collections.Generic;

using DomainData.Entity.Audit;
using DomainData.Project;

namespace DomainLogic.Audits;

internal class BaseAuditLogic : IAuditLogic
{
    public List<IAuditResult> AuditResults { get; set; } = [];

    internal IProjectData _projectData;

    public BaseAuditLogic(IProjectData data)
    {
        _projectData = data;
    }

    public virtual string AuditName => "Name";
    public virtual string AuditDescription => "Description";

    public virtual void ExecuteAudit()
    {
    }
}

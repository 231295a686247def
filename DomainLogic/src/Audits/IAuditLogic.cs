/*
 * Contract for an audit: name, description, result list and a run method.
 */
using System.Collections.Generic;

using DomainData.Entity.Audit;

namespace DomainLogic.Audits;

internal interface IAuditLogic
{
    string AuditName { get; }
    string AuditDescription { get; }
    List<IAuditResult> AuditResults { get; }
    void ExecuteAudit();
}

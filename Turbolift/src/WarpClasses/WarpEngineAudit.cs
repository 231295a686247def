/*
 * Audit entry from the engine: a raw numeric code and severity, their typed severity and two phase
 * values, a message, and the ids of affected entities, which start as an empty list.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Turbolift.WarpClasses;

[ProtoContract]
public class WarpEngineAudit
{
    [ProtoMember(1)]
    public int EngineCode { get; set; }

    [ProtoMember(2)]
    public int EngineSeverity { get; set; }

    [ProtoMember(3)]
    public WarpEngineAuditSeverity Severity { get; set; }

    [ProtoMember(4)]
    public WarpEngineAuditPhase PhaseCode { get; set; }

    [ProtoMember(5)]
    public WarpEngineAuditPhase ResolutionPhaseCode { get; set; }

    [ProtoMember(6)]
    public string Message { get; set; }

    [ProtoMember(7)]
    public List<Guid> EntityIDs { get; set; } = [];
}

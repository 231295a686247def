/*
 * Records one audit finding: the producing check's name in Category, a message, a severity, the
 * affected entity ids, and optionally quick fixes and a box around the entities. Value equality
 * compares category, message, severity, boundary and entity ids; Id and Fixes take no part in it.
 */
using DomainData.DrawingEntity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DomainData.Entity.Audit
{
    public class AuditResult : BaseEntity, IAuditResult, IEquatable<AuditResult>
    {
        public string Category { get; set; }
        public string Message { get; set; }
        public List<Guid> Entities { get; set; }
        public BoundingBox Boundary { get; set; }
        public AuditSeverity Severity { get; set; }
        public List<QuickFix> Fixes { get; set; }

        public AuditResult(string creator, string message, AuditSeverity severity, Guid entityId)
        {
            Category = creator;
            Message = message;
            Severity = severity;
            // Fixes stays null in the two constructors without a fix, and only the constructor
            // taking entities sets Boundary.
            Entities = [entityId];
        }
        public AuditResult(string creator, string message, AuditSeverity severity, List<Guid> entityIds)
        {
            Category = creator;
            Message = message;
            Severity = severity;
            // The caller's list object itself is stored, not a copy, so later changes to it show
            // up here.
            Entities = entityIds;
        }

        public AuditResult(string creator, string message, AuditSeverity severity, Guid entityId, QuickFix fix)
        {
            Category = creator;
            Message = message;
            Severity = severity;
            Entities = [entityId];
            Fixes = [fix];
        }

        public AuditResult(string creator, string message, AuditSeverity severity, List<Guid> entityId, QuickFix fix)
        {
            Category = creator;
            Message = message;
            Severity = severity;
            Entities = entityId;
            Fixes = [fix];
        }

        public AuditResult(string creator, string message, AuditSeverity severity, List<IDrawingEntity> entities, QuickFix fix)
        {
            Category = creator;
            Message = message;
            Severity = severity;
            Entities = entities.Select(x => x.Id).ToList();
            // Boundary is the union of the entities' own boxes; entities with empty boxes add
            // nothing.
            Boundary = new BoundingBox(entities);
            Fixes = [fix];
        }

        public bool Equals(AuditResult? other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // Entity ids must match in the same order. Boundary goes through the static
            // object.Equals, so two null boundaries count as equal.
            return Category == other.Category && Message == other.Message && Severity == other.Severity && Equals(Boundary, other.Boundary) && EntitiesEqual(Entities, other.Entities);
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as AuditResult);
        }

        public override int GetHashCode()
        {
            // Entities is left out of the hash. This stays consistent because equal results
            // already agree on every hashed field.
            return HashCode.Combine(Category, Message, Severity, Boundary);
        }

        static bool EntitiesEqual(List<Guid>? list1, List<Guid>? list2)
        {
            // Two null lists count as equal; a null list and an empty list do not.
            if (list1 == null && list2 == null) return true;
            if (list1 == null || list2 == null) return false;
            return list1.SequenceEqual(list2);
        }
    }
}

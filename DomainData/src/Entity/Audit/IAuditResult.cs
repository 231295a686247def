/*
 * One audit finding: the boundary and entity ids involved, a category, severity and message, and
 * the QuickFix entries offered with it.
 */
using DomainData.DrawingEntity;
using System;
using System.Collections.Generic;

namespace DomainData.Entity.Audit
{
	public interface IAuditResult
	{
		public BoundingBox Boundary { get; set; }

		public string Category { get; set; }

		public List<Guid> Entities { get; set; }

		public AuditSeverity Severity { get; set; }

		public string Message { get; set; }

		public List<QuickFix> Fixes { get; set; }

	}
}

/*
 * Exposes a read-only Revit category id for an entity.
 */
using System;

namespace DomainData.DrawingEntity
{
	public interface IRevitCategory
	{
		public Guid RevitCategoryId { get;  }
	}
}

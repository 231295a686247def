/*
 * Base entity contract: a read-only id plus two Duplicate overloads, one taking the copy's id.
 */
using System;

namespace DomainData.Entity
{
	public interface IEntity
	{
		public Guid Id { get; }

		public IEntity Duplicate();

		public IEntity Duplicate(Guid newId);
	}
}

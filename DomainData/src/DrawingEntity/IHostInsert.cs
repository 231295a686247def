/*
 * Exposes the ids of the host and the level an insert is attached to.
 */
using System;


namespace DomainData.DrawingEntity
{
	public interface IHostInsert
	{
		public Guid HostGuid { get; }
		public Guid LevelGuid { get; }
	}
}

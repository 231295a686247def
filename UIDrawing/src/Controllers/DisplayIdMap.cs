/*
 * Two implementations of IDisplayIdMap that assign numeric display ids to object Guids and keep
 * lookups in both directions. DisplayIdMap stores the pairs in concurrent dictionaries and
 * DisplayIdMapDict in plain dictionaries; the logic is otherwise the same. Add returns the
 * existing id for a known Guid or takes the next value from a counter, and ResetSeed restarts the
 * counter and forgets every pairing.
 */
using System.Collections.Concurrent;

namespace UIDrawing.Controllers
{
    internal class DisplayIdMap : IDisplayIdMap
    {
        private readonly ConcurrentDictionary<uint, Guid> _byDisplayID = [];
        private readonly ConcurrentDictionary<Guid, uint> _byObjectID = [];
        /// <summary>
        /// Starts at 1 and is incremented before use, so the first id handed out is 2.
        /// </summary>
        private uint seedId = 1;

        private uint IncrementID()
        {
            var id = Interlocked.Increment(ref seedId);
            // For a uint this triggers only when the increment wraps from uint.MaxValue to 0.
            if (id <= 0) throw new Exception("Out of IDs, max positive integer value reached.");
            return id;
        }

        public uint Add(Guid objectGuid)
        {
            // Re-adding a known Guid returns its existing id without advancing the counter.
            if (_byObjectID.ContainsKey(objectGuid)) return _byObjectID[objectGuid];

            var id = IncrementID();
            // Returns 0 rather than overwriting an id that is already paired; IncrementID never
            // returns 0.
            if (_byDisplayID.ContainsKey(id)) return 0;

            _byDisplayID.TryAdd(id, objectGuid);
            _byObjectID.TryAdd(objectGuid, id);

            return id;
        }

        public uint? GetDisplayID(Guid? objectID)
        {
            // A null Guid, or one never added, gives null.
            if (objectID != null && _byObjectID.TryGetValue((Guid)objectID, out uint id))
            {
                return id;
            }
            return null;
        }

        public Guid? GetObjectID(uint? displayID)
        {
            if (displayID != null && _byDisplayID.TryGetValue((uint)displayID, out Guid guid))
            {
                return guid;
            }
            return null;
        }

        public Guid[] AllTrackedEntityIds()
        {
            return _byObjectID.Keys.ToArray();
        }

        public uint[] AllTrackedDisplayIds()
        {
            return _byDisplayID.Keys.ToArray();
        }

        public void ResetSeed()
        {
            // After a reset, ids are issued from 2 again, so earlier ids can be given to different
            // objects.
            seedId = 1;
            _byDisplayID.Clear();
            _byObjectID.Clear();
        }
    }

    /// <summary>
    /// Same contract as DisplayIdMap, backed by ordinary dictionaries.
    /// </summary>
    internal class DisplayIdMapDict : IDisplayIdMap
    {
        private readonly Dictionary<uint, Guid> _byDisplayID = [];
        private readonly Dictionary<Guid, uint> _byObjectID = [];
        private uint seedId = 1;

        private uint IncrementID()
        {
            var id = Interlocked.Increment(ref seedId);
            if (id <= 0) throw new Exception("Out of IDs, max positive integer value reached.");
            return id;
        }

        public uint Add(Guid objectGuid)
        {
            if (_byObjectID.ContainsKey(objectGuid)) return _byObjectID[objectGuid];

            var id = IncrementID();
            if (_byDisplayID.ContainsKey(id)) return 0;

            // Dictionary.Add throws on a duplicate key; the checks above return early for a known
            // Guid or an id already in use.
            _byDisplayID.Add(id, objectGuid);
            _byObjectID.Add(objectGuid, id);

            return id;
        }

        public uint? GetDisplayID(Guid? objectID)
        {
            if (objectID != null && _byObjectID.ContainsKey((Guid)objectID))
            {
                return _byObjectID[(Guid)objectID];
            }
            return null;
        }

        public Guid? GetObjectID(uint? displayID)
        {
            if (displayID != null && _byDisplayID.ContainsKey((uint)displayID))
            {
                return _byDisplayID[(uint)displayID];
            }
            return null;
        }

        public Guid[] AllTrackedEntityIds()
        {
            return [.. _byObjectID.Keys];
        }

        public uint[] AllTrackedDisplayIds()
        {
            return [.. _byDisplayID.Keys];
        }

        public void ResetSeed()
        {
            seedId = 1;
            _byDisplayID.Clear();
            _byObjectID.Clear();
        }
    }
}

/*
 * Contract for a two-way lookup between object Guids and uint display ids, with nullable lookups
 * in both directions.
 */
using System;

namespace UIDrawing.Controllers;
interface IDisplayIdMap
{
    uint Add(Guid objectGuid);
    uint[] AllTrackedDisplayIds();
    Guid[] AllTrackedEntityIds();
    uint? GetDisplayID(Guid? objectID);
    Guid? GetObjectID(uint? displayID);

    void ResetSeed();
}

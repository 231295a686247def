/*
 * Gathers regions of three entity kinds from the project into one array, with each id once.
 */
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;

namespace DomainLogic.Services;

public static class RoomSchedule
{
    public static Region[] GetAllRooms(IProjectData data)
    {
        var engineRoomList = data.GetEntityType<Region>().ToList();

        var userRoomList = data.GetEntityType<UserRegion>().ToList();
        var revitRoomList = data.GetEntityType<EngineRegion>().ToList();
        engineRoomList.AddRange(userRoomList);
        engineRoomList.AddRange(revitRoomList);

        // DistinctBy keeps the first entry for an id, so Region comes before UserRegion, then
        // EngineRegion.
        return engineRoomList.DistinctBy(x => x.Id).ToArray();
    }
}

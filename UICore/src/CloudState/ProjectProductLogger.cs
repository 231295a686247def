/*
 * Turns the current project into a schedule record and uploads it to the cloud service. CreateBody
 * reads the first Metadata and ProjectSettings entities and all Regions, fills the project fields,
 * and adds one luminaire item per product schedule entry. LogProjectSchedule sends an update when
 * a logging id is already stored, or creates a new project otherwise. It returns the id from the
 * service, or -1.
 */
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;
using System.Threading.Tasks;
using CloudStateService;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Entity.RevitProperties;
using DomainData.Project;
using DomainLogic.Services;

namespace UICore.CloudState
{
    internal class ProjectProductLogger(ICloudClient client, string appKey, IProjectData projectData)
    {
        /// <summary>
        /// Returns -1 when there is no metadata, the schedule has no luminaires, or the service
        /// call throws; the exception is swallowed.
        /// </summary>
        internal async Task<int> LogProjectSchedule(int sessionId)
        {
            var log = CreateBody(projectData, sessionId);
            if (log != null && log.Luminaires.Length > 0)
            {
                try
                {
                    if (log.AtomicID > 0)
                    {
                        return await client.UpdateProjectWithRevitInfoAsync(log, appKey);
                    }
                    else
                    {
                        return await client.NewProjectWithRevitInfoAsync(log, appKey);
                    }
                }
                catch
                {
                }
            }
            return -1;
        }

        internal static projectBodyWithRevitInfo CreateBody(IProjectData data, int sessionID)
        {
            var ret = new projectBodyWithRevitInfo();

            var md = data.GetEntityType<Metadata>().FirstOrDefault();
            var settings = data.GetEntityType<ProjectSettings>().FirstOrDefault();
            var regions = data.GetEntityType<Region>().ToArray();

            if (md == null)
            {
                return null;
            }

            ret.SessionID = sessionID;

            // Without settings a new random Guid is used, so the fallback project id then changes
            // on every call.
            var projectId = settings?.Id ?? Guid.NewGuid();
            // The document creation Guid is preferred, which keeps the id stable across sessions;
            // either Guid is reduced to an int with CRC-32.
            ret.AppProjectID = md.DocumentCreationGuid != Guid.Empty ? GuidToInt(md.DocumentCreationGuid) : GuidToInt(projectId);
            // A zero AtomicID makes LogProjectSchedule create a new record instead of updating
            // one.
            ret.AtomicID = settings?.Visual3dLoggingId ?? 0;

            ret.ProjectTitle = md.ProjectName;

            ret.ProjectFileName = md.DocumentPathName;

            ret.ProjectTimer = 0;

            ret.Controls = [];

            ret.Luminaires = [];

            ret.PreparedFor = md.ProjectClientName;
            ret.RevitId = md.DocumentCreationGuid.ToString();
            ret.RevitVersion = md.RevitVersion;
            ret.FileSize = md.FileSize;
            ret.RoomCount = regions.Length;
            ret.RoomArea = GetRoomArea(regions);

            ret.Location = md.ProjectAddress;
            // Coordinates are used only when the address is blank and latitude is non-zero, for
            // example "Lat: 51.5, Long -0.1".
            if (string.IsNullOrWhiteSpace(ret.Location) && md.SiteLatitude != 0)
            {
                ret.Location = $"Lat: {md.SiteLatitude}, Long {md.SiteLongitude}";
            }

            var ls = new List<luminaireItem>();

            // Each schedule entry maps a catalog and manufacturer key to a count, which becomes
            // the quantity.
            foreach (var p in new ProductSchedule(data).GetSchedule())
            {
                var li = new luminaireItem();
                li.Catalog = p.Key.Catalog;
                li.Manufac = p.Key.Manufacturer;
                li.Quantity = p.Value;
                li.QuantityPer = 0;
                li.HasPole = false;
                ls.Add(li);
            }

            ret.Controls = [];
            ret.Luminaires = ls.ToArray();
            return ret;
        }

        /// <summary>
        /// CRC-32 over the 16 Guid bytes, taken as an int; in the default unchecked context, hashes
        /// above int.MaxValue become negative, and different Guids can share a value.
        /// </summary>
        private static int GuidToInt(Guid guid)
        {
            uint hash = Crc32.HashToUInt32(guid.ToByteArray());
            return (int)hash;
        }

        /// <summary>
        /// Sums each region's Area() as a float; an empty list gives 0.
        /// </summary>
        private static float GetRoomArea(IList<Region> rooms)
        {
            var ret = 0.0f;
            foreach (var room in rooms)
            {
                ret += (float)room.Area();
            }
            return ret;
        }
    }
}

/*
 * Imports a legacy .VSL compound file and returns its contents as one EntityChange of metadata,
 * named room regions, materials, surfaces, calculation grids, photometric definitions and inserts.
 * ParseFile opens the container, reads the header and stops on unsupported versions, then decodes
 * each text section into lists, where a missing or undecodable section gives an empty list.
 * VslToEntityMapper turns the lists into entities. Between mapping steps the code cuts see-through
 * surfaces into the coplanar opaque surfaces that contain them, builds a lookup of embedded
 * photometry files, and infers rooms from named solids.
 */
using DomainData.Entity;
using DomainData.Entity.RevitProperties;
using DomainData.GeometryMath;
using DomainLogic.Services;
using DomainData.DrawingEntity;
using DomainData.Project;
using LibTessDotNet;
using DomainData.Entity.Products;
using DomainLogic.Parsers.Vsl;
using System;
using Utilities;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace DomainLogic.Parsers
{
    public class LegacyFileParser : IFileParser
    {
        private readonly IProgress<DomainData.Project.ProgressData> progress;
        private readonly IProjectData project;
        /// <summary>
        /// Built once from the project and handed to every VslToEntityMapper this parser creates.
        /// </summary>
        private readonly ProductDefinitionFactory productDefinitionFactory;

        public LegacyFileParser(IProgress<DomainData.Project.ProgressData> progress, IProjectData project)
        {
            this.progress = progress;
            this.project = project;
            productDefinitionFactory = new ProductDefinitionFactory(project);
        }

        /// <summary>
        /// Set as soon as the header is read, so a caller can still read the file version after
        /// ParseFile throws NotSupportedException.
        /// </summary>
        public VslFileMetadata? FileMetadata { get; private set; }

        public EntityChange ParseFile(string sourceIdentifier, string filename, Guid drawingId)
        {
            var change = new EntityChange("Legacy .VSL file import");

            // Cleared first so a failure while opening the container leaves no metadata from an
            // earlier call.
            FileMetadata = null;

            if (!File.Exists(filename)) throw new FileNotFoundException();

            progress.Report(new ProgressData("Reading legacy container...", 0.05f));

            using var container = VslCompoundFile.OpenRead(filename);
            var metadata = VslHeaderParser.Parse(container);
            FileMetadata = metadata;

            // The metadata entity is tracked before the version check, but a failed check throws
            // and the whole change is lost with it.
            change.TrackAdded(MapMetadata(metadata, filename));

            if (!metadata.IsSupported)
            {
                throw new NotSupportedException(
                    $"Legacy .VSL file version {metadata.FileVersion ?? "unknown"} is not supported " +
                    $"(maximum supported version is {VslFileMetadata.MaxSupportedFileVersion}). Import aborted.");
            }

            var solids = ParseSolids(container);
            progress.Report(new ProgressData("Parsing solids...", 0.25f));

            var calcZones = ParseCalcZones(container);
            progress.Report(new ProgressData("Parsing calculation zones...", 0.4f));

            var extendedCalcZones = ParseExtendedCalcZones(container);
            // Must run before MapCalcGrid so the extra mask loops reach the mapped grids.
            MergeMaskBoundaries(calcZones, extendedCalcZones);

            var sourceTypes = ParseSourceTypes(container);
            progress.Report(new ProgressData("Parsing source types...", 0.55f));

            var sources = ParseSources(container);
            progress.Report(new ProgressData("Parsing sources...", 0.7f));

            var mapper = new VslToEntityMapper(drawingId, project, productDefinitionFactory,
                message => progress.Report(new ProgressData(message, 0.75f)));

            // Surfaces of all solids are flattened in solid order; InferNamedRoomRegions depends
            // on that same order to slice the result back per solid.
            var surfaces = mapper.MapSurfaces(solids.SelectMany(s => s.Surfaces), out var surfaceMaterials);
            // Changes host meshes in place, so it must run after MapSurfaces and before the
            // surfaces are tracked.
            CutTransmissiveOpeningsIntoHosts(surfaces, surfaceMaterials);
            var mappedZones = mapper.MapCalcGrid(calcZones);
            var photometricData = ExtractPhotometryIndex(container);
            var definitions = mapper.MapDefinitions(sourceTypes, photometricData, out var ieSources);
            var inserts = mapper.MapInserts(sources, definitions);

            // Runs on the already-cut surfaces and needs the mapped inserts and grids, so it comes
            // after all mapping.
            var namedRooms = InferNamedRoomRegions(solids, surfaces, inserts, mappedZones, drawingId);
            foreach (var region in namedRooms)
            {
                change.TrackAdded(region);
            }

            foreach (var material in surfaceMaterials)
            {
                change.TrackAdded(material);
            }

            foreach (var surface in surfaces)
            {
                change.TrackAdded(surface);
            }

            foreach (var zone in mappedZones)
            {
                change.TrackAdded(zone);
            }

            foreach (var definition in ieSources)
            {
                change.TrackAdded(definition);
            }

            foreach (var insert in inserts)
            {
                change.TrackAdded(insert);
            }

            progress.Report(new ProgressData("Parsing Complete", 1f));
            return change;
        }

        /// <summary>
        /// Slices the flat mesh list back into per-solid groups with a running cursor. This lines
        /// up only if MapSurfaces yields one mesh per surface with at least three polygon points,
        /// in order. Example: a solid with four surfaces, one having two points, takes meshes 0 to
        /// 2 and the next solid starts at index 3.
        /// </summary>
        private static List<UserRegion> InferNamedRoomRegions(
            IReadOnlyList<VslSolid> solids,
            IReadOnlyList<Mesh> mappedSurfaces,
            IReadOnlyList<ProductInsert> inserts,
            IReadOnlyList<CalcGrid> grids,
            Guid drawingId)
        {
            var regions = new List<UserRegion>();
            // Every insert basepoint is offered to every solid as a possible light inside the
            // room.
            var lightPoints = inserts.Select(insert => insert.Basepoint).ToList();
            var surfaceCursor = 0;
            foreach (var solid in solids)
            {
                var validSurfaceCount = solid.Surfaces.Count(surface => surface.Polygon.Count >= 3);
                var solidSurfaces = mappedSurfaces.Skip(surfaceCursor).Take(validSurfaceCount).ToList();
                surfaceCursor += validSurfaceCount;

                // The cursor has already moved, so unnamed solids still use up their meshes and
                // later solids stay aligned.
                if (string.IsNullOrWhiteSpace(solid.Name)) continue;
                var trimmedName = solid.Name!.Trim();

                // Any exception drops just this solid's room; the loop moves on to the next solid.
                try
                {
                    var match = LegacyNamedRoomInferrer.TryInferRoom(solidSurfaces, lightPoints, grids);
                    if (!match.Success) continue;

                    regions.Add(UserRegion.CreateRegion(match.Perimeter, match.Height, drawingId, trimmedName));
                }
                catch
                {
                    // A failed room inference should not block importing the actual project geometry.
                }
            }

            return regions;
        }

        /// <summary>
        /// The title falls back to the file name without extension when the header title is blank.
        /// Null header fields become empty strings, and the program version is taken from
        /// ProgramVersion, else ExeVersion.
        /// </summary>
        private static Metadata MapMetadata(VslFileMetadata metadata, string filePath)
        {
            var title = string.IsNullOrWhiteSpace(metadata.ProjectTitle)
                ? Path.GetFileNameWithoutExtension(filePath)
                : metadata.ProjectTitle;

            return new Metadata
            {
                ProjectName = title ?? string.Empty,
                ProjectNumber = metadata.ProjectNumber ?? string.Empty,
                ProjectOrganizationName = metadata.ProjectCompany ?? string.Empty,
                ProjectAuthor = metadata.ProjectDesigner ?? string.Empty,
                ProjectOrganizationDescription = metadata.ProjectDescription ?? string.Empty,
                RevitVersion = metadata.ProgramVersion ?? metadata.ExeVersion ?? string.Empty,
            };
        }

        /// <summary>
        /// Same import with the fixed source identifier "Legacy".
        /// </summary>
        public DomainData.Project.EntityChange ParseFile(string filename, Guid drawingId)
        {
            return ParseFile("Legacy", filename, drawingId);
        }

        // ------------------------------------------------------------------
        // Geometry / zone / source parsing
        // ------------------------------------------------------------------

        private static List<VslSolid> ParseSolids(VslCompoundFile container)
        {
            // Section paths are backslash-separated stream paths inside the compound file.
            var text = TryDecodeSection(container, "Objects\\SOLIDS\\Data");
            return !string.IsNullOrWhiteSpace(text)
                ? new SolidsParser().Parse(text!)
                : new List<VslSolid>();
        }

        private static List<VslCalcZone> ParseCalcZones(VslCompoundFile container)
        {
            var text = TryDecodeSection(container, "Objects\\CALCULATION ZONES\\Data");
            return !string.IsNullOrWhiteSpace(text)
                ? new CalcZonesParser().Parse(text!)
                : new List<VslCalcZone>();
        }

        private static List<List<List<XYZ>>> ParseExtendedCalcZones(VslCompoundFile container)
        {
            var text = TryDecodeSection(container, "Objects\\EXTENDED CALCULATION ZONES\\Data");
            return !string.IsNullOrWhiteSpace(text)
                ? new ExtendedCalcZonesParser().Parse(text!)
                : new List<List<List<XYZ>>>();
        }

        /// <summary>
        /// Pairs zones with extended boundary sets by position only; surplus entries on either side
        /// are ignored. Example: three zones and two extended sets give masks to zones 0 and 1, and
        /// none to zone 2.
        /// </summary>
        private static void MergeMaskBoundaries(List<VslCalcZone> zones, List<List<List<XYZ>>> extendedZones)
        {
            for (var i = 0; i < zones.Count && i < extendedZones.Count; i++)
            {
                zones[i].MaskBoundaries.AddRange(extendedZones[i]);
            }
        }

        private static List<VslSourceType> ParseSourceTypes(VslCompoundFile container)
        {
            var text = TryDecodeSection(container, "Objects\\SOURCE TYPES\\Data");
            return !string.IsNullOrWhiteSpace(text)
                ? new SourceTypesParser().Parse(text!)
                : new List<VslSourceType>();
        }

        private static List<VslSource> ParseSources(VslCompoundFile container)
        {
            var text = TryDecodeSection(container, "Objects\\SOURCES\\Data");
            return !string.IsNullOrWhiteSpace(text)
                ? new SourcesParser().Parse(text!)
                : new List<VslSource>();
        }

        /// <summary>
        /// Null stands for both a missing stream and a decode that threw, and each caller treats
        /// null as an empty section.
        /// </summary>
        private static string? TryDecodeSection(VslCompoundFile container, string path)
        {
            var stream = container.TryOpenStream(path);
            if (stream is null) return null;

            try
            {
                return VslTextSectionDecoder.Decode(stream);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries the four candidate streams in order and returns the lookup from the first one that
        /// opens and extracts without throwing. An extraction failure moves on to the next
        /// candidate. Each attempt extracts into its own new folder under the system temp path.
        /// When none succeeds, the result is an empty case-insensitive lookup.
        /// </summary>
        private static Dictionary<string, string> ExtractPhotometryIndex(VslCompoundFile container)
        {
            foreach (var path in new[]
            {
                "TEMP IES\\Data",
                "PHOTO DATA\\Data",
                "Objects\\TEMP IES\\Data",
                "Objects\\PHOTO DATA\\Data",
            })
            {
                var blobStream = container.TryOpenStream(path);
                if (blobStream is null) continue;

                var workingDirectory = Path.Combine(Path.GetTempPath(), "WarpDesigner", "VslImport", Guid.NewGuid().ToString("N"));

                try
                {
                    var extracted = VslFileArchiveDecoder.ExtractTitlePathIndex(blobStream, workingDirectory);
                    return BuildPhotometryLookup(extracted);
                }
                catch
                {
                    continue;
                }
            }

            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The archive's embedded TitlePath for an IES file often names internal "duplicate" variants —
        /// e.g. "... Scene-1(1).IES" — while the component-level source name is sometimes the unadorned
        /// "... Scene-1.IES". To bridge the gap, also index the lookup by the bare filename and by the
        /// filename with its last parenthetical group before the extension removed — this collapses
        /// a "(1)" / "(2)"... duplicate variant down to the same lookup key.
        /// </summary>
        private static Dictionary<string, string> BuildPhotometryLookup(IReadOnlyDictionary<string, string> extracted)
        {
            // Keys compare without case. When several archive entries reduce to the same file name
            // or base name, the entry read last keeps that key.
            var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var kvp in extracted)
            {
                lookup[kvp.Key] = kvp.Value;

                var fileName = Path.GetFileName(kvp.Key);
                if (string.IsNullOrWhiteSpace(fileName)) continue;

                lookup[fileName] = kvp.Value;

                var baseName = RemoveParentheticalSuffix(fileName);
                if (!string.Equals(baseName, fileName, StringComparison.OrdinalIgnoreCase))
                {
                    lookup[baseName] = kvp.Value;
                }
            }

            return lookup;
        }

        /// <summary>
        /// Drops the last parenthesised group before the extension, plus any spaces before it.
        /// Example: "Scene-1(1).IES" has its dot at index 10, ')' at 9 and '(' at 7, giving
        /// "Scene-1" + ".IES". Text between ')' and the dot is dropped too, so "A(1)b.IES" becomes
        /// "A.IES". The name comes back unchanged when there is no dot, the dot is at index 0, no
        /// ')' comes before the dot, or the '(' is missing or at index 0.
        /// </summary>
        private static string RemoveParentheticalSuffix(string fileName)
        {
            var dotIndex = fileName.LastIndexOf('.');
            if (dotIndex <= 0) return fileName;

            // Searches backward from the character just before the dot, so a ')' inside the
            // extension is never used.
            var closeParen = fileName.LastIndexOf(')', dotIndex - 1);
            if (closeParen < 0) return fileName;

            var openParen = fileName.LastIndexOf('(', closeParen);
            if (openParen < 0 || openParen == 0) return fileName;

            return fileName[..openParen].TrimEnd() + fileName.AsSpan(dotIndex).ToString();
        }

        /// <summary>
        /// Splits meshes into see-through openings and opaque hosts by material transmittance. Each
        /// opening goes to the smallest-area host it fits inside. Each host is then tessellated
        /// again with its openings as holes, and its vertices, indices, normals and edges are
        /// replaced in place. Opening meshes are not changed and stay in the list.
        /// </summary>
        private static void CutTransmissiveOpeningsIntoHosts(
            IList<Mesh> meshes,
            IReadOnlyCollection<OverrideMaterial> materials)
        {
            // Cutting needs at least one opening and one host, and transmittance can only be known
            // from a material.
            if (meshes.Count < 2 || materials.Count == 0)
            {
                return;
            }

            var materialById = materials.ToDictionary(material => material.Id);
            var openingMeshes = meshes.Where(mesh => IsTransmissive(mesh, materialById)).ToList();
            var hostMeshes = meshes.Where(mesh => !IsTransmissive(mesh, materialById)).ToList();
            if (openingMeshes.Count == 0 || hostMeshes.Count == 0)
            {
                return;
            }

            var openingsByHost = new Dictionary<Mesh, List<XYZ[]>>();
            foreach (var openingMesh in openingMeshes)
            {
                var openingLoop = GetPrimaryLoop(openingMesh);
                if (openingLoop == null)
                {
                    continue;
                }

                Mesh? selectedHost = null;
                // Choosing the smallest qualifying host keeps a window on a small panel from
                // cutting a larger coplanar wall behind it. Example: hosts of area 20 and 6 both
                // contain the opening, so the host of area 6 is used.
                var selectedArea = double.MaxValue;
                foreach (var hostMesh in hostMeshes)
                {
                    if (!CanUseAsCutoutHost(hostMesh, openingLoop))
                    {
                        continue;
                    }

                    var hostLoop = GetPrimaryLoop(hostMesh);
                    if (hostLoop == null)
                    {
                        continue;
                    }

                    // Item2 of PolygonNormalArea is the loop's area, used here to rank hosts.
                    var normalArea = Polygon.PolygonNormalArea(hostLoop).Item2;
                    if (normalArea < selectedArea)
                    {
                        selectedHost = hostMesh;
                        selectedArea = normalArea;
                    }
                }

                if (selectedHost is null)
                {
                    continue;
                }

                if (!openingsByHost.TryGetValue(selectedHost, out var openings))
                {
                    openings = new List<XYZ[]>();
                    openingsByHost[selectedHost] = openings;
                }

                openings.Add(openingLoop);
            }

            foreach (var hostGroup in openingsByHost)
            {
                var host = hostGroup.Key;
                // The host's loop is read again because the earlier loop variables were local to
                // the opening search.
                var hostLoop = GetPrimaryLoop(host);
                if (hostLoop == null)
                {
                    continue;
                }

                var tessellation = Tessellation.FromPolygon(
                    new Polygon(hostLoop, host.DrawingId),
                    new Tess(),
                    hostGroup.Value);

                // A tessellation with no triangles leaves the host mesh as it was.
                if (tessellation.Indices.Count == 0 || tessellation.Vertices.Count < 3)
                {
                    continue;
                }

                host.Vertices = tessellation.Vertices.ToArray();
                host.Indices = tessellation.Indices.ToArray();
                host.Normals = tessellation.Normals.ToArray();
                var edgeSegments = new List<Edge>
                {
                    new Edge(hostLoop),
                };
                // Hole loops are stored reversed, opposite in winding to the outer loop. The outer
                // loop stays first, so GetPrimaryLoop still returns it after the cut.
                edgeSegments.AddRange(hostGroup.Value.Select(hole => new Edge(Enumerable.Reverse(hole).ToArray())));
                host.EdgeSegments = edgeSegments;
            }
        }

        private static bool IsTransmissive(Mesh mesh, IReadOnlyDictionary<Guid, OverrideMaterial> materialById)
        {
            // A mesh whose material id is not in the map counts as opaque; any transmittance above
            // 1e-6 makes it an opening.
            return materialById.TryGetValue(mesh.OverrideMaterialId, out var material) &&
                material.VisualReflectance.Transmittance > 0.000001f;
        }

        private static XYZ[]? GetPrimaryLoop(Mesh mesh)
        {
            // The primary loop is the first edge segment; a missing segment or one with fewer than
            // three vertices gives null.
            var vertices = mesh.EdgeSegments.FirstOrDefault()?.Vertices;
            return vertices is { Length: >= 3 } ? vertices : null;
        }

        /// <summary>
        /// A host qualifies only if it has a loop and every opening vertex is coplanar with it
        /// within 1e-4. The opening's area must be above 1e-4 and below the host's area by more
        /// than 1e-4. Every projected opening point must lie in or on the host outline, and no
        /// opening edge may cross that outline.
        /// </summary>
        private static bool CanUseAsCutoutHost(Mesh hostMesh, XYZ[] openingLoop)
        {
            var hostLoop = GetPrimaryLoop(hostMesh);
            if (hostLoop == null)
            {
                return false;
            }

            if (openingLoop.Any(vertex => !hostMesh.IsPointCoplanar(vertex, 0.0001)))
            {
                return false;
            }

            var hostArea = Polygon.PolygonNormalArea(hostLoop).Item2;
            var openingArea = Polygon.PolygonNormalArea(openingLoop).Item2;
            if (openingArea <= 0.0001 || openingArea >= hostArea - 0.0001)
            {
                return false;
            }

            var normal = Polygon.PolygonNormalArea(hostLoop).Item1;
            // Both loops are projected onto the host's plane, with the host's first vertex as
            // origin, so the containment tests run in 2D.
            var host2d = TwoD.ProjectPolygonOntoPlane(hostLoop, hostLoop[0], normal).ToArray();
            var opening2d = TwoD.ProjectPointsOntoPlane(openingLoop, hostLoop, hostLoop[0], normal);
            if (opening2d.Any(point => !TwoD.IsPointInOrOnPolygon(host2d, point, 0.0001)))
            {
                return false;
            }

            // The first point is repeated at the end so the closing edge of the host outline is
            // tested as well.
            var closedHost2d = host2d.Concat(new[] { host2d[0] }).ToArray();
            for (var i = 0; i < opening2d.Length; i++)
            {
                var start = opening2d[i];
                // The modulo closes the opening loop: with four points, i = 3 pairs with point 0.
                var end = opening2d[(i + 1) % opening2d.Length];
                if (TwoD.DoesSegmentCrossPolyline(start, end, closedHost2d, 0.0001))
                {
                    return false;
                }
            }

            return true;
        }
    }
}

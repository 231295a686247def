/*
 * Reads an engine project from a working folder and turns each of its surfaces into a Surface
 * entity, gathered in one EntityChange for the given drawing. Vertices come from one flat array
 * that is split by the per-surface vertex counts, and progress runs from 0.5 to 1 while this
 * happens.
 */
using System.Numerics;

using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;

using LC.VL2X.EngineInputParser;

using VelsaZo.CalcPrimitives;

namespace DomainLogic.Parsers
{
    public class EngineInputParser: IFileParser
    {
        readonly IProgress<ProgressData> progress;

        public EngineInputParser(IProgress<ProgressData> progress)
        {
            this.progress = progress;
        }


        /// <summary>
        /// Turns each engine surface into a Surface entity; a failure to load or read the
        /// working folder is thrown on to the caller, so no partial change passes as an import.
        /// </summary>
        public EntityChange ParseFile(string sourceIdentifier, string filename, Guid drawingId)
        {
            var entityChange = new EntityChange();

            entityChange.Label = "Bin file import";

            try
            {
                ProjectContainer projectContainer = global::LC.VL2X.EngineInputParser.EngineInputParser.LoadFromWorkingFolder(filename);
                // Each entry is the vertex count of one surface; the entries, in surface order,
                // split the flat vertex array below.
                int[] surfaceMap = projectContainer.Surfaces!.NumberVerticesPerSurface;
                Vector3[] vertices = projectContainer.Surfaces.SurfaceVertices;
                // Runs across all surfaces rather than restarting per surface, so each surface
                // takes the next surfaceMap[n] vertices. For example, counts [3, 4] give vertices
                // 0–2 to surface 1 and 3–6 to surface 2.
                int index = 0;

                progress.Report(new ProgressData("Parsing...", 0.5f));

                for (int surfaceNumber = 0; surfaceNumber < projectContainer.Surfaces.NumberOfSurfaces; surfaceNumber++)
                {
                    List<XYZ> xYZs = new List<XYZ>();

                    for (int i = 0; i < surfaceMap[surfaceNumber]; i++)
                    {
                        Vector3 vector = vertices[index];
                        xYZs.Add(new XYZ(vector.X, vector.Y, vector.Z));
                        index++;
                    }

                    // Surface numbers are 1-based, so loop index 0 becomes surface 1.
                    entityChange.TrackAdded(new Surface(surfaceNumber + 1, xYZs, drawingId));

                    // Progress is reported every 1000 surfaces and maps the second half of the
                    // bar. With 10000 surfaces, surface 5000 reports 0.5 + 5000/10000 × 0.5 =
                    // 0.75.
                    if (surfaceNumber % 1000 == 0)
                    {
                        progress.Report(
                            new ProgressData("Parsing...", 0.5f +
                            (float)surfaceNumber / projectContainer.Surfaces.NumberOfSurfaces * 0.5f));
                    }
                }

                progress.Report(new ProgressData("Parsing Complete", 1));
            }
            catch
            {
                throw;
            }

            return entityChange;
        }
    }
}

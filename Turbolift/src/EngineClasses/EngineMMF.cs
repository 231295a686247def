/*
 * Serializes the program's document models into binary streams for an external calculation engine,
 * and parses the engine's binary replies back into result objects. Each public Write method wraps
 * the caller's stream in a BinaryWriter that leaves it open, then calls private writers in a fixed
 * order. The engine reads fields by position, so the call order and every integer code form the
 * contract. Collections go out as a 32-bit count followed by their items; where a filter decides
 * which items go out, one pass counts and a second writes. The public Read methods mirror this and
 * turn a premature end of stream into InvalidOperationException.
 */
#region // Using Directives
using System.Text;
using Serilog;

using SydeRa.Interop;

using Turbolift.WarpClasses;
#endregion

namespace Turbolift.EngineClasses
{
	/// <summary>
	/// Static and without fields, so every method works only on the reader or writer it is handed.
	/// BinaryWriter and BinaryReader are always little-endian, so the byte layout does not depend
	/// on the host.
	/// </summary>
	public static class EngineMMF
	{
        /// <summary>
        /// Reads an audit block: one phase code that applies to the whole block, then a 32-bit
        /// count, then that many audit records. A count of zero or less yields an empty list.
        /// </summary>
        public static List<WarpEngineAudit> ReadEngineAuditOutput(Stream stream)
        {
            var audits = new List<WarpEngineAudit>();

            // The reader is created with leaveOpen set to true, so disposing it here leaves the
            // caller's stream open for further use.
            using (BinaryReader reader = new(stream, Encoding.Default, true))
            {
                try
                {
                    // The phase is read once, before the count, and is copied onto every audit in
                    // the loop below.
                    WarpEngineAuditPhase phase = ReadPhase(reader);

                    int auditsCount = reader.ReadInt32();
                    for (int i = 0; i < auditsCount; i++)
                    {
                        WarpEngineAudit audit = ReadAudit(reader);
                        audit.PhaseCode = phase;
                        audits.Add(audit);
                    }
                }
                catch (EndOfStreamException)
                {
                    // A stream cut short anywhere inside a record surfaces as this exception, and
                    // the audits already read are discarded with it.
                    throw new InvalidOperationException("Stream ended unexpectedly.");
                }

                return audits;
            }
        }

        /// <summary>
        /// Record layout: severity int, code int, resolution phase int, message length int plus
        /// that many UTF-8 bytes, entity count int plus that many 16-byte UUIDs.
        /// </summary>
        private static WarpEngineAudit ReadAudit(BinaryReader reader)
        {
            var audit = new WarpEngineAudit();

            #region // Read the audit data from the stream
            audit.EngineSeverity = reader.ReadInt32();
            // The raw engine severity is kept beside the mapped enum, so callers can still see the
            // exact number after the bucketing in MapSeverity.
            audit.Severity = MapSeverity(audit.EngineSeverity);

            audit.EngineCode = reader.ReadInt32();
            audit.ResolutionPhaseCode = ReadPhase(reader);

            // A length of zero or a negative length means no message bytes follow, and Message is
            // set to null rather than to an empty string.
            var messageSize = reader.ReadInt32();
            if (messageSize > 0)
            {
                var messageBuffer = reader.ReadBytes(messageSize);
                audit.Message = Encoding.UTF8.GetString(messageBuffer);
            }
            else
            {
                audit.Message = null;
            }

            var entityCount = reader.ReadInt32();
            // When the count is zero or negative, EntityIDs is not assigned here and keeps
            // whatever the WarpEngineAudit constructor gave it.
            if (entityCount > 0)
            {
                audit.EntityIDs = new List<Guid>();

                for (var i = 0; i < entityCount; i++)
                {
                    // Each UUID is exactly 16 raw bytes. It goes through MapBytesToUuid and then
                    // MapUuid to become a Guid.
                    audit.EntityIDs.Add(EngineInterop.MapUuid(EngineInterop.MapBytesToUuid(reader.ReadBytes(16))));
                }
            }
            #endregion

            return audit;
        }

        /// <summary>
        /// Buckets a severity by thousands, checking from the highest band down. For example, 3500
        /// fails the 5000 and 4000 tests and returns WARNING. Anything below 1000, including
        /// negatives, returns UNSPECIFIED.
        /// </summary>
        private static WarpEngineAuditSeverity MapSeverity(int SeverityCode)
        {
            if (SeverityCode >= 5000)
                return WarpEngineAuditSeverity.DEBUG;
            else if (SeverityCode >= 4000)
                return WarpEngineAuditSeverity.INFORMATION;
            else if (SeverityCode >= 3000)
                return WarpEngineAuditSeverity.WARNING;
            else if (SeverityCode >= 2000)
                return WarpEngineAuditSeverity.CRITICAL;
            else if (SeverityCode >= 1000)
                return WarpEngineAuditSeverity.EXCEPTION;
            return WarpEngineAuditSeverity.UNSPECIFIED;
        }

        /// <summary>
        /// Reads one 32-bit phase code. Only 100, 180, 400 and 450 are recognised; any other value
        /// maps to UNSPECIFIED instead of throwing.
        /// </summary>
        private static WarpEngineAuditPhase ReadPhase(BinaryReader reader)
        {
            var value = reader.ReadInt32();
            return value switch
            {
                100 => WarpEngineAuditPhase.PREPROCESSOR,
                180 => WarpEngineAuditPhase.MATERIALS,
                400 => WarpEngineAuditPhase.CALCULATION,
                450 => WarpEngineAuditPhase.RENDERER,
                _ => WarpEngineAuditPhase.UNSPECIFIED,
            };
        }

        /// <summary>
        /// Builds the combined calculation input. The stream layout, in order, is: location code,
        /// calc type, calc mode, calc method, category overrides, localized spatial data, luminaire
        /// definitions, luminaire placements, calc grids. Returns the stream's total length after
        /// writing, not just the bytes added by this call.
        /// </summary>
        public static long WriteEngineCombinedCalcInput(Stream stream, bool render, WarpDesignerDocument warpDesignerDocument, WarpRevitDocument warpRevitDocument, int? testLocation = null)
        {
			if (warpDesignerDocument != null)
			{
				using (BinaryWriter writer = new BinaryWriter(stream, Encoding.Default, true))
				{
                    // Indoor and full are the defaults. They are replaced only when an active
                    // scene id is set, scene definitions exist and one of them has that id.
                    WarpCalcType calcType = WarpCalcType.INDOOR;
                    WarpCalcMode calcMode = WarpCalcMode.FULL;

                    if (warpDesignerDocument.ActiveScene != null && warpDesignerDocument.SceneDefinitions.Count > 0)
                    {
                        var scene = warpDesignerDocument.SceneDefinitions.FirstOrDefault(x => x.Id == warpDesignerDocument.ActiveScene);
                        if (scene != null)
                        {
                            calcType = scene.CalcType;
                            // Only a scene showing direct illuminance selects DIRECT mode; any
                            // other display value keeps FULL.
                            calcMode = scene.DisplayValues == PointValueTypes.DirectIlluminance ? WarpCalcMode.DIRECT : WarpCalcMode.FULL;
                        }
                    }

                    // Only values 101 to 300 pass, shifted down by 100; everything else, including
                    // null, becomes 0. For example, 150 is sent as 50, 300 as 200, and 100 or 301
                    // as 0.
                    var locationCode = testLocation ?? 0;
                    if (locationCode > 100 && locationCode <= 300)
                        locationCode -= 100;
                    else locationCode = 0;

                    writer.Write(locationCode);
					WriteCalcType(writer, calcType);
                    WriteCalcMode(writer, calcMode);
					WriteCalcMethod(writer, render);
					// The override list is filtered against the categories of the separate revit
					// document, so that argument must not be null even though only the designer
					// document is checked.
					WriteCategoryCalcOverrides(writer, warpDesignerDocument.CategoryCalcOverrides, warpRevitDocument.Categories);
					WriteLocalizedCalcSpatialData(writer, warpDesignerDocument);
                    // The set of photometry definitions in use is worked out first. That set
                    // decides which definitions are written next, and the definitions actually
                    // written then decide which placements follow.
                    var usedPhotometricDefinitions = FindUsedPhotometryDefinitions(warpDesignerDocument);
                    var usedLuminaireDefinitions = WriteLuminaireDefinitions(writer, warpDesignerDocument.PhotometryDefinitions, usedPhotometricDefinitions);
					WriteLuminaires(writer, usedLuminaireDefinitions, warpDesignerDocument);
					WriteCalcGrids(writer, warpDesignerDocument);

					// The writer is disposed when this return leaves the using block. The stream
					// stays open because leaveOpen is true.
					return stream.Length;
				}
			}
			else
			{
				throw new ArgumentNullException(nameof(warpDesignerDocument));
			}
		}

		/// <summary>
		/// Only OUTDOOR is written as 1; every other calc type, not just INDOOR, is written as 0.
		/// </summary>
		private static void WriteCalcType(BinaryWriter writer, WarpCalcType warpCalcType)
		{
			if (warpCalcType == WarpCalcType.OUTDOOR)
			{
				writer.Write(1);
			}
			else
			{
				writer.Write(0);
			}
		}

        /// <summary>
        /// FULL is written as 1, and any other mode as 2.
        /// </summary>
        private static void WriteCalcMode(BinaryWriter writer, WarpCalcMode warpCalcMode)
        {
            if (warpCalcMode == WarpCalcMode.FULL)
            {
                writer.Write(1);
            }
            else
            {
                writer.Write(2);
            }
        }

        /// <summary>
        /// Rendering is written as 2 and a plain calculation as 1.
        /// </summary>
        private static void WriteCalcMethod(BinaryWriter writer, bool render)
        {
            if (render)
            {
                writer.Write(2);
            }
            else
            {
                writer.Write(1);
            }
        }


        /// <summary>
        /// Writes only overrides whose key is one of the document's category Guids, so overrides
        /// for categories no longer present are dropped. Each entry is a 16-byte Guid followed by a
        /// 32-bit override code.
        /// </summary>
        private static int WriteCategoryCalcOverrides(BinaryWriter writer, Dictionary<Guid, WarpCategoryCalcOverride> overrides, List<WarpCategory> warpCategories)
		{
            // The Guids go into a hash set so that each membership test in the filter takes
            // constant time.
            var categoryGuids = warpCategories.Select(c => c.Guid).ToHashSet();
            var overridesToWrite = overrides.Where(kvp => categoryGuids.Contains(kvp.Key));

            // overridesToWrite is a lazy query, so Count() and the foreach each run the filter
            // over the dictionary again.
            writer.Write(overridesToWrite.Count());
			foreach (var overrideKvp in overridesToWrite)
			{
				writer.Write(overrideKvp.Key.ToByteArray());
				WriteWarpCategoryCalcOverride(writer, overrideKvp.Value);
			}

            return overridesToWrite.Count();
		}


		/// <summary>
		/// Simplify is written as 2 and BlockingOnly as 3; any other value falls to the default of
		/// 1.
		/// </summary>
		private static void WriteWarpCategoryCalcOverride(BinaryWriter writer, WarpCategoryCalcOverride categoryCalcOverride)
		{
			switch (categoryCalcOverride)
			{
				case Turbolift.WarpClasses.WarpCategoryCalcOverride.Simplify:
					writer.Write(2);
					break;
				case Turbolift.WarpClasses.WarpCategoryCalcOverride.BlockingOnly:
					writer.Write(3);
					break;
				default:
					writer.Write(1);
					break;
			}
		}

        /// <summary>
        /// Collects the photometry Guids that the placed luminaires need, with no duplicates and in
        /// first-seen order. An instance's definition Guid may name a luminaire definition, which
        /// is expanded into its photometry instances, or may name a photometry definition directly,
        /// which is taken as is.
        /// </summary>
        private static List<Guid> FindUsedPhotometryDefinitions(WarpDesignerDocument warpDesignerDocument)
        {
            var results = new List<Guid>();
            var usedLuminaireDefinitions = new List<Guid>();

            var photometryDefs = warpDesignerDocument.PhotometryDefinitions.Select(x => x.Guid).ToList();
            var luminaireDefs = warpDesignerDocument.LuminaireDefinitions.Select(x => x.Guid).ToList();

            var activeScene = warpDesignerDocument.ActiveScene;
            var sceneDefinitions = warpDesignerDocument.SceneDefinitions;

            // With no active scene, no scene definitions, or an active id that matches no scene,
            // every instance is considered. Otherwise only instances whose definition the scene
            // includes are considered.
            var shouldEvaluateScene = activeScene != null && sceneDefinitions.Count > 0;
            var scene = shouldEvaluateScene
                ? sceneDefinitions.FirstOrDefault(x => x.Id == activeScene)
                : null;

            foreach (var lum in warpDesignerDocument.LuminaireInstances)
            {
                if (!shouldEvaluateScene || scene == null || scene.InScene(lum.LuminaireDefinitionGuid))
                {
                    if (luminaireDefs.Contains(lum.LuminaireDefinitionGuid))
                    {
                        // Each luminaire definition is expanded only once, however many instances
                        // place it.
                        if (!usedLuminaireDefinitions.Contains(lum.LuminaireDefinitionGuid))
                        {
                            var luminaire = warpDesignerDocument.LuminaireDefinitions
                                .Single(x => x.Guid == lum.LuminaireDefinitionGuid);

                            usedLuminaireDefinitions.Add(luminaire.Guid);

                            // Photometry references that name a Guid absent from
                            // PhotometryDefinitions are skipped, so nothing refers to a definition
                            // that will not be written.
                            foreach (var photometry in luminaire.PhotometryInstances)
                            {
                                if (photometryDefs.Contains(photometry.PhotometryGuid) && !results.Contains(photometry.PhotometryGuid))
                                {
                                    results.Add(photometry.PhotometryGuid);
                                }
                            }
                        }
                    }
                    else if (photometryDefs.Contains(lum.LuminaireDefinitionGuid) && !results.Contains(lum.LuminaireDefinitionGuid))
                    {
                        results.Add(lum.LuminaireDefinitionGuid);
                    }
                }
            }

            return results;
        }


        /// <summary>
        /// Writes a count and then the serialized bytes of every used photometry definition that
        /// serializes without error. Returns the Guids actually written, so later placements refer
        /// only to definitions present in the stream.
        /// </summary>
        private static List<Guid> WriteLuminaireDefinitions(BinaryWriter writer, List<WarpPhotometricData> warpPhotometricData, List<Guid> usedPhotometryDefinitions)
        {
            var filteredData = new Dictionary<Guid, byte[]>();

            foreach (var luminaire in warpPhotometricData)
            {
                if (usedPhotometryDefinitions.Contains(luminaire.Guid))
                {
                    try
                    {
                        // Each definition is written into its own memory buffer first. If
                        // serialization throws partway through, such as on a face without four
                        // vertices or a mismatched intensity table, the partial bytes never reach
                        // the main stream and the definition is only logged and skipped.
                        using (var ms = new MemoryStream())
                        using (var definitionWriter = new BinaryWriter(ms, Encoding.Default, true))
                        {
                            var uuid = WriteLuminaireDefinition(definitionWriter, luminaire);
                            // Keyed by Guid, so a second definition with the same Guid replaces
                            // the first and is written once.
                            filteredData[uuid] = ms.ToArray();
                        }
                    }
                    catch
                    {
                        Log.Warning($"warpLuminaire {luminaire.Guid} is not a calcable luminaire");
                    }
                }
                else
                {
                    Log.Information($"warpLuminaire {luminaire.Guid} is not used");
                }
            }

            Log.Information($"Writing {filteredData.Count} of {warpPhotometricData.Count} luminaire definitions");

            // This count is written only after all buffering is done, so it equals the number of
            // byte blocks that follow.
            writer.Write(filteredData.Count);

            foreach (var data in filteredData.Values)
            {
                // Writing a byte array adds no length prefix, so the engine must parse each
                // definition from its own internal counts.
                writer.Write(data);
            }

            return filteredData.Keys.ToList();
        }

        /// <summary>
        /// Definition layout: 16-byte Guid, luminous geometry (face count plus four points per
        /// face), then the distribution.
        /// </summary>
        private static Guid WriteLuminaireDefinition(BinaryWriter writer, WarpPhotometricData warpPhotometricDatum)
		{
			writer.Write(warpPhotometricDatum.Guid.ToByteArray());

			WriteLuminousGeometry(writer, warpPhotometricDatum);
			WriteDistribution(writer, warpPhotometricDatum);

			return warpPhotometricDatum.Guid;
		}

		private static void WriteLuminousGeometry(BinaryWriter writer, WarpPhotometricData warpPhotometricData)
		{
			writer.Write(warpPhotometricData.Faces.Length);

			foreach (var face in warpPhotometricData.Faces)
			{
				WriteQuad(writer, face);
			}
		}

		/// <summary>
		/// Each face is four points of three floats each. A face with any other vertex count
		/// throws, which makes WriteLuminaireDefinitions skip the whole definition.
		/// </summary>
		private static void WriteQuad(BinaryWriter writer, WarpLuminaireFace warpLuminaireFace)
		{
			if (warpLuminaireFace.Verts.Length == 4)
			{
				WriteThreeD(writer, warpLuminaireFace.Verts[0]);
				WriteThreeD(writer, warpLuminaireFace.Verts[1]);
				WriteThreeD(writer, warpLuminaireFace.Verts[2]);
				WriteThreeD(writer, warpLuminaireFace.Verts[3]);
			}
			else
			{
				throw new ArgumentOutOfRangeException($"Luminaire face must have exactly four vertices, it has {warpLuminaireFace.Verts.Length}");
			}
		}

		/// <summary>
		/// Distribution layout: photometry type, theta count and values, psi count and values, then
		/// theta count times psi count intensity values.
		/// </summary>
		private static void WriteDistribution(BinaryWriter writer, WarpPhotometricData warpPhotometricData)
		{
			WritePhotometryType(writer, warpPhotometricData.PhotometricType);

			writer.Write(warpPhotometricData.ThetaAngles.Length);

			foreach (var theta in warpPhotometricData.ThetaAngles)
			{
				writer.Write(theta);
			}

			writer.Write(warpPhotometricData.PsiAngles.Length);

			foreach (var psi in warpPhotometricData.PsiAngles)
			{
				writer.Write(psi);
			}

			// The check runs after the angles have been written. It relies on the per-definition
			// buffer in WriteLuminaireDefinitions to throw those bytes away. For example, 3 theta
			// and 4 psi angles require exactly 12 intensities.
			if (warpPhotometricData.ThetaAngles.Length * warpPhotometricData.PsiAngles.Length != warpPhotometricData.LuminousIntensityData.Length)
			{
				throw new ArgumentOutOfRangeException(nameof(warpPhotometricData.LuminousIntensityData), "Luminous intensity size does not match number of theta and psi angles.");
			}

			// Intensities go out in stored order, theta-major: for each theta, all psi values in
			// turn.
			int intensityIndex = 0;
			for (int i = 0; i < warpPhotometricData.ThetaAngles.Length; i++)
			{
				for (int j = 0; j < warpPhotometricData.PsiAngles.Length; j++)
				{
					writer.Write(warpPhotometricData.LuminousIntensityData[intensityIndex++]);
				}
			}
		}

		/// <summary>
		/// Only types 1, 2 and 3 are passed through unchanged. Any other value throws, which
		/// excludes the definition.
		/// </summary>
		private static void WritePhotometryType(BinaryWriter writer, int warpPhotometryType)
		{
			if (warpPhotometryType >= 1 && warpPhotometryType <= 3)
			{
				writer.Write(warpPhotometryType);
			}
			else
			{
				throw new ArgumentOutOfRangeException(nameof(warpPhotometryType), warpPhotometryType, null);
			}
		}

        /// <summary>
        /// Chooses the placement layout by the document's version string. Versions above 1.0.2 use
        /// the scene-aware writer; 1.0.2 and below use the older one. The Version constructor
        /// throws if doc.Version is not a parseable version.
        /// </summary>
        private static void WriteLuminaires(BinaryWriter writer, List<Guid> luminaireDefs, WarpDesignerDocument doc)
        {
            var revitDocVersion = new Version(doc.Version);
            var luminaireInstanceRestructureVersion = new Version("1.0.2");

            if (revitDocVersion > luminaireInstanceRestructureVersion)
            {
                WriteLuminairesInScene(writer, luminaireDefs, doc);
            }
            else
            {
                WriteLuminaires_v1_0_2(writer, luminaireDefs, doc.LuminaireInstances);
            }
        }

        /// <summary>
        /// Writes one placement record for each pair of a placed instance and a written photometry
        /// of its definition. A luminaire with two photometry instances therefore yields two
        /// records, and the count can exceed the number of instances.
        /// </summary>
        private static void WriteLuminairesInScene(BinaryWriter writer, List<Guid> luminaireDefs, WarpDesignerDocument doc)
        {
            var luminaireDefinitions = doc.LuminaireDefinitions;
            var luminaireInstances = doc.LuminaireInstances;

            var activeScene = doc.ActiveScene;
            var sceneDefinitions = doc.SceneDefinitions;

            var shouldEvaluateScene = activeScene != null && sceneDefinitions.Any();
            var scene = shouldEvaluateScene
                ? sceneDefinitions.FirstOrDefault(x => x.Id == activeScene)
                : null;

            // build lookup once
            var defsById = luminaireDefinitions
                .ToDictionary(x => x.Guid, x => x);

            int count = 0;

            // first pass counts, second pass writes the count and the luminaires
            for (int pass = 0; pass < 2; pass++)
            {
                // The count has to come before the records, and the writer is never moved back, so
                // pass 0 only counts and pass 1 writes the count and then the records. Both passes
                // apply identical filters, so the count matches the records.
                if (pass != 0)
                    writer.Write(count);

                foreach (var lum in luminaireInstances)
                {
                    if (!shouldEvaluateScene || scene == null || scene.InScene(lum.LuminaireDefinitionGuid))
                    {
                        // When no scene applies, the multiplier is null and WriteLuminaire falls
                        // back to 1. When a scene applies, the indexer requires the scene's
                        // settings to contain this definition Guid.
                        var sceneMultiplier = scene
                            ?.IncludedLuminaireDefinitionSettings[lum.LuminaireDefinitionGuid].SceneMultiplier;

                        if (defsById.ContainsKey(lum.LuminaireDefinitionGuid))
                        {
                            var definition = defsById[lum.LuminaireDefinitionGuid];

                            foreach (var photometry in definition.PhotometryInstances)
                            {
                                if (luminaireDefs.Contains(photometry.PhotometryGuid))
                                {
                                    if (pass == 0)
                                        count++;
                                    else
                                        WriteLuminaire(writer, lum, photometry, sceneMultiplier);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Layout for older documents, where an instance's definition Guid is itself a photometry
        /// Guid. Instances whose Guid was not written are skipped in both passes, so the count
        /// stays equal to the records.
        /// </summary>
        private static void WriteLuminaires_v1_0_2(
            BinaryWriter writer,
            List<Guid> luminaireDefs,
            List<WarpLuminaireInstance> luminaireInstances)
        {
            int count = 0;

            for (int pass = 0; pass < 2; pass++)
            {
                if (pass != 0)
                    writer.Write(count);

                foreach (var lum in luminaireInstances)
                {
                    if (!luminaireDefs.Contains(lum.LuminaireDefinitionGuid))
                        continue;

                    if (pass == 0)
                    {
                        count++;
                    }
                    else
                    {
                        var photometry = new WarpPhotometryInstance
                        {
                            Transform = WarpTransform.Identity(),
                            PhotometryGuid = lum.LuminaireDefinitionGuid
                        };

                        WriteLuminaire(writer, lum, photometry, null);
                    }
                }
            }
        }

        /// <summary>
        /// Record layout: instance Guid, photometry Guid, combined transform (twelve floats), then
        /// a single float for the LLF.
        /// </summary>
        private static void WriteLuminaire(BinaryWriter writer, WarpLuminaireInstance warpLuminaireInstance, WarpPhotometryInstance warpPhotometryInstance, float? sceneMultiplier)
		{
			writer.Write(warpLuminaireInstance.Guid.ToByteArray());
			writer.Write(warpPhotometryInstance.PhotometryGuid.ToByteArray());
			// The photometry's local transform is combined with the instance transform, so each
			// record carries the final placement of that photometry.
			WriteTransform(writer, warpLuminaireInstance.Transform.Multiply(warpPhotometryInstance.Transform));
			// The scene multiplier scales the instance's LLF. For example, an LLF of 0.8 with a
			// multiplier of 0.5 is written as 0.4, and with no multiplier as 0.8.
			var llf = warpLuminaireInstance.LLF * (sceneMultiplier ?? 1f);
			writer.Write(llf);
		}

		/// <summary>
		/// Writes the three basis vectors and then the origin, three floats each, and throws
		/// through WriteThreeD if any component is NaN or infinite.
		/// </summary>
		private static void WriteTransform(BinaryWriter writer, WarpTransform warpTransform)
		{
			WriteThreeD(writer, warpTransform.BasisX);
			WriteThreeD(writer, warpTransform.BasisY);
			WriteThreeD(writer, warpTransform.BasisZ);
			WriteThreeD(writer, warpTransform.Origin);
		}

		/// <summary>
		/// Writes the grids that the active scene includes, using the same count-then-write passes
		/// and the same fallback as the luminaires: with no usable scene, every grid is written.
		/// </summary>
		private static void WriteCalcGrids(BinaryWriter writer, WarpDesignerDocument doc)
        {
            var calcGrids = doc.CalcGrids;

            var activeScene = doc.ActiveScene;
            var sceneDefinitions = doc.SceneDefinitions;

            var shouldEvaluateScene = activeScene != null && sceneDefinitions.Any();
            var scene = shouldEvaluateScene
                ? sceneDefinitions.FirstOrDefault(x => x.Id == activeScene)
                : null;

            int count = 0;

            for (int i = 0; i < 2; i++)
            {
                if (i != 0)
                    writer.Write(count);

                foreach (var grid in calcGrids)
                {
                    if (!shouldEvaluateScene || scene == null || scene.InScene(grid.Guid))
                    {
                        if (i == 0)
                            count++;
                        else
                            WriteCalcGrid(writer, grid);
                    }
                }
            }
        }

        /// <summary>
        /// Grid layout: Guid, boundary type, vertex count and points, calculation type, normal,
        /// then point count and point locations.
        /// </summary>
        private static void WriteCalcGrid(BinaryWriter writer, WarpCalcGrid warpCalcGrid)
		{
			writer.Write(warpCalcGrid.Guid.ToByteArray());

			WriteBoundaryType(writer, warpCalcGrid.BoundaryType);

			writer.Write(warpCalcGrid.Verts.Length);
			foreach (var vert in warpCalcGrid.Verts)
			{
				WriteThreeD(writer, vert);
			}

			WriteCalculationType(writer, warpCalcGrid.CalcType);

			WriteThreeD(writer, warpCalcGrid.Normal);

			writer.Write(warpCalcGrid.CalcPoints.Length);
			foreach (var calcPoint in warpCalcGrid.CalcPoints)
			{
				WriteThreeD(writer, calcPoint.Location);
			}
		}

		/// <summary>
		/// POLYGON is written as 1 and POLYLINE as 2. Any other value throws.
		/// </summary>
		internal static void WriteBoundaryType(BinaryWriter writer, GridBoundaryType boundaryType)
		{
			switch (boundaryType)
			{
				case GridBoundaryType.POLYGON:
					writer.Write(1);
					break;
				case GridBoundaryType.POLYLINE:
					writer.Write(2);
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(boundaryType), boundaryType, null);
			}
		}

		/// <summary>
		/// Codes 1 to 5 run in enum order from NORMAL to SPHERICAL. ReadCalcType maps the same
		/// numbers back.
		/// </summary>
		private static void WriteCalculationType(BinaryWriter writer, GridCalcType calcType)
		{
			switch (calcType)
			{
				case GridCalcType.NORMAL:
					writer.Write(1);
					break;
				case GridCalcType.TVILLUMINANCE:
					writer.Write(2);
					break;
				case GridCalcType.MAXILLUMINANCE:
					writer.Write(3);
					break;
				case GridCalcType.UGR:
					writer.Write(4);
					break;
				case GridCalcType.SPHERICAL:
					writer.Write(5);
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(calcType), calcType, null);
			}
		}

		/// <summary>
		/// Reads the calculation reply: a grid count, then one result block per grid, added to
		/// calcGridResults in stream order.
		/// </summary>
		public static CalcResults ReadEngineCalcOutput(Stream stream)
		{
			var results = new CalcResults();

			using (BinaryReader reader = new(stream, Encoding.Default, true))
			{
				try
				{
					var calcGridCount = reader.ReadInt32();

					for (int i = 0; i < calcGridCount; i++)
					{
						CalcGridResult calcGridResult = ReadCalcGrid(reader);
						results.calcGridResults.Add(calcGridResult);
					}
				}
				catch (EndOfStreamException)
				{
					throw new InvalidOperationException("Stream ended unexpectedly.");
				}

				return results;
			}
		}

		/// <summary>
		/// Block layout: 16-byte UUID, calculation type int, sub type int, normal as three floats,
		/// value count int, then that many floats.
		/// </summary>
		private static CalcGridResult ReadCalcGrid(BinaryReader reader)
		{
			var result = new CalcGridResult();

			
			var buffer = reader.ReadBytes(16);
			// The grid id is kept in the form MapBytesToUuid returns, without the MapUuid step
			// used for audit and spatial ids.
			result.calcGridUUID = EngineInterop.MapBytesToUuid(buffer);

			result.calculationType = ReadCalcType(reader.ReadInt32());
			result.calcSubType = ReadCalcSubType(reader.ReadInt32());

			result.Normal = ReadThreeD(reader);

			result.numValues = reader.ReadInt32();
			// The array is sized from the count in the stream, and exactly that many floats are
			// then read.
			result.Values = new float[result.numValues];
			for (int i = 0; i < result.numValues; i++)
			{
				result.Values[i] = reader.ReadSingle();
			}

			return result;
		}

		/// <summary>
		/// Codes 1 to 3 map to direct, interreflected and total; anything else maps to the unknown
		/// value instead of throwing.
		/// </summary>
		private static CalcGridCalcSubType ReadCalcSubType(int calcSubType)
		{
			return calcSubType switch
			{
				1 => CalcGridCalcSubType.CgCalcsubtypeDirect,
				2 => CalcGridCalcSubType.CgCalcsubtypeInterreflected,
				3 => CalcGridCalcSubType.CgCalcsubtypeTotal,
				_ => CalcGridCalcSubType.CgCalcsubtypeUnknown,
			};
		}

		/// <summary>
		/// Mirrors WriteCalculationType, so 1 to 5 map back to the same grid types. Unrecognised
		/// codes become the unknown value.
		/// </summary>
		private static CalcGridCalcType ReadCalcType(int calcType)
		{
			return calcType switch
			{
				1 => CalcGridCalcType.CgCalctypeNormal,
				2 => CalcGridCalcType.CgCalctypeTvillum,
				3 => CalcGridCalcType.CgCalctypeMaxillum,
				4 => CalcGridCalcType.CgCalctypeUgr,
				5 => CalcGridCalcType.CgCalctypeSpherical,
				_ => CalcGridCalcType.CgCalctypeUnknown,
			};
		}

		/// <summary>
		/// Reads X, Y and Z as three floats, the same order WriteThreeD writes.
		/// </summary>
		private static ThreeD ReadThreeD(BinaryReader reader)
		{
			var output = new ThreeD
			{
				X = reader.ReadSingle(),
				Y = reader.ReadSingle(),
				Z = reader.ReadSingle()
			};

			return output;
		}

		/// <summary>
		/// Reads a spatial element count followed by that many element records. A truncated stream
		/// becomes InvalidOperationException, as in the other readers.
		/// </summary>
		public static List<WarpEngineSpatialElement> ReadSpatialDataOutput(Stream stream)
		{
			var spatialElements = new List<WarpEngineSpatialElement>();

			using (BinaryReader reader = new(stream, Encoding.Default, true))
			{
				try
				{
					var numSpatialElements = reader.ReadInt32();

					for (int i = 0; i < numSpatialElements; i++)
					{
						spatialElements.Add(ReadEngineSpatialElement(reader));
					}
				}
				catch (EndOfStreamException)
				{
					throw new InvalidOperationException("Stream ended unexpectedly.");
				}

				return spatialElements;
			}
		}

		/// <summary>
		/// Element layout: 16-byte Guid, 16-byte level Guid, top flag byte, base flag byte, top Z
		/// float, then a polygon.
		/// </summary>
		private static WarpEngineSpatialElement ReadEngineSpatialElement(BinaryReader reader)
		{
			var spatialElement = new WarpEngineSpatialElement();

			var buffer = reader.ReadBytes(16);
			spatialElement.Guid = EngineInterop.MapUuid(EngineInterop.MapBytesToUuid(buffer));

			buffer = reader.ReadBytes(16);
			spatialElement.LevelGuid = EngineInterop.MapUuid(EngineInterop.MapBytesToUuid(buffer));

			// Any nonzero byte counts as true, not only 1.
			spatialElement.IsTopClosed = reader.ReadByte() != 0;
			spatialElement.IsBaseClosed = reader.ReadByte() != 0;
			spatialElement.ZTop = reader.ReadSingle();

			spatialElement.Polygon = ReadPolygon(reader);
            
            return spatialElement;
		}

		/// <summary>
		/// Reads a vertex count and then that many points. A count of zero gives an empty vertex
		/// array.
		/// </summary>
		private static WarpPolygon ReadPolygon(BinaryReader reader)
		{
			var newPolygon = new WarpPolygon();

			var vertCount = reader.ReadInt32();
            newPolygon.Verts = new WarpXYZ[vertCount];

            for (int i = 0; i < vertCount; i++)
			{
				newPolygon.Verts[i] = ReadWarpXYZ(reader);
			}

			return newPolygon;
		}

		/// <summary>
		/// The engine sends single-precision floats, which are widened to double, so precision is
		/// limited to what a float holds.
		/// </summary>
		private static WarpXYZ ReadWarpXYZ(BinaryReader reader)
		{
			var newWarpXYZ = new WarpXYZ
			{
				X = (double)reader.ReadSingle(),
				Y = (double)reader.ReadSingle(),
				Z = (double)reader.ReadSingle()
			};

			return newWarpXYZ;
		}
		#region // Write Stream Implementation
		/// <summary>
		/// Writes the project initialization header: three fixed-width UTF-8 fields of 256, 32 and
		/// 512 bytes, then a debug flag and a trailing constant. When the document is null, nothing
		/// is written and the current stream length is returned.
		/// </summary>
		public static long WriteEngineInitializeProjectInput(Stream stream, WarpRevitDocument warpRevitDocument, bool inDebug)
		{
			if (warpRevitDocument != null)
			{
				using (BinaryWriter writer = new BinaryWriter(stream, Encoding.Default, true))
				{
					writer.Write(StringToDataBuffer("Revit", 255 + 1));

					writer.Write(StringToDataBuffer(warpRevitDocument.Metadata.Version, 31 + 1));

					writer.Write(StringToDataBuffer(warpRevitDocument.Metadata.Title, 511 + 1));
					
					if (inDebug)
					{
						// Debug is sent as 1 and normal operation as 2; false is not sent as 0.
						writer.Write(1);
					}
					else
					{
						writer.Write(2);
					}

                    writer.Write(1);
				}
			}

			return stream.Length;
		}

        /// <summary>
        /// Writes the full material list, then a list of surface Guid pairs. A null document writes
        /// nothing.
        /// </summary>
        public static long WriteEngineUpdateMaterialsInput(Stream stream, WarpRevitDocument warpRevitDocument, Dictionary<Guid, Guid> surfaceChangeList)
        {
            if (warpRevitDocument != null)
            {
                using (BinaryWriter writer = new BinaryWriter(stream, Encoding.Default, true))
                {
                    WriteMaterials(writer, warpRevitDocument.Materials);
                    WriteSurfaceChangeList(writer, surfaceChangeList);
                }
            }

            return stream.Length;
        }

        /// <summary>
        /// A null change list is written as a zero count, so the engine always finds a count here.
        /// </summary>
        private static void WriteSurfaceChangeList(BinaryWriter writer, Dictionary<Guid, Guid> surfaceChangeList)
        {
            if (surfaceChangeList == null)
            {
                writer.Write(0);
                return;
            }

            writer.Write(surfaceChangeList.Count);

            foreach (var kvp in surfaceChangeList)
            {
                writer.Write(kvp.Key.ToByteArray());   // original
                writer.Write(kvp.Value.ToByteArray()); // replacement
            }
        }

        /// <summary>
        /// Project layout: test location, levels, categories, geometry, spatial elements.
        /// WriteGeometry already ends with its own spatial element list, and this one follows it.
        /// </summary>
        public static long WriteEngineProjectInput(Stream stream, WarpRevitDocument warpRevitDocument, int? testLocation = null)
		{
			if (warpRevitDocument != null)
			{
				using (BinaryWriter writer = new BinaryWriter(stream, Encoding.Default, true))
				{
                    //Clamp 0-100
                    var testLoc = testLocation ?? 0;
                    // Values 1 to 100 are kept and all others become 0. For example, 50 is sent as
                    // 50, while 0, negatives and 101 are sent as 0.
                    if (testLoc <= 0 || testLoc > 100)
                        testLoc = 0;

                    writer.Write(testLoc);

                    WriteLevels(writer, warpRevitDocument.Levels);

					WriteCategories(writer, warpRevitDocument.Categories);

					WriteGeometry(writer, warpRevitDocument);

					WriteSpatialElements(writer, warpRevitDocument.SpatialElements);
				}
			}

			return stream.Length;
		}

        /// <summary>
        /// Each level is a 16-byte Guid followed by its elevation narrowed to a float.
        /// </summary>
        private static void WriteLevels(BinaryWriter writer, List<WarpLevel> warpLevels)
        {
            writer.Write(warpLevels.Count);

            foreach (var level in warpLevels)
            {
                writer.Write(level.Guid.ToByteArray());
                writer.Write((float)level.Elevation);
            }
        }

        /// <summary>
        /// Writes a count and then, for each material, its visual id and three colour ints.
        /// Materials are identified by VisualId here and in WriteMaterial.
        /// </summary>
        private static void WriteMaterialRGBs(BinaryWriter writer, List<WarpMaterial> warpMaterials)
		{
			writer.Write(warpMaterials.Count);

			foreach (var warpMaterial in warpMaterials)
			{
				WriteMaterialRGB(writer, warpMaterial);
			}
		}

		private static void WriteMaterialRGB(BinaryWriter writer, WarpMaterial warpMaterial)
		{
			writer.Write(warpMaterial.VisualId.ToByteArray());

			WriteColor(writer, warpMaterial.Color);
		}

		/// <summary>
		/// Writes a count followed by one WriteMaterial record per material, in list order.
		/// </summary>
		private static void WriteMaterials(BinaryWriter writer, List<WarpMaterial> warpMaterials)
		{
			writer.Write(warpMaterials.Count);

			foreach (var warpMaterial in warpMaterials)
			{
				WriteMaterial(writer, warpMaterial);
			}
		}

		/// <summary>
		/// Layout: visual id, reflectance, transmission mode code, and a transmittance float only
		/// when the mode is not zero.
		/// </summary>
		private static void WriteMaterial(BinaryWriter writer, WarpMaterial warpMaterial)
		{
            writer.Write(warpMaterial.VisualId.ToByteArray());

            // An explicit reflectance wins over the calculated one. A material with neither
            // throws, which aborts the rest of the write.
            if (warpMaterial.Reflectance != null)
            {
                writer.Write(warpMaterial.Reflectance.Value);
            }
            else if (warpMaterial.CalculatedReflectance != null)
            {
                writer.Write(warpMaterial.CalculatedReflectance.Value);
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(warpMaterial.CalculatedReflectance), warpMaterial.CalculatedReflectance, null);
            }

            // Without an explicit transmittance, Transparency is read as a percentage. For
            // example, 40 becomes 0.4 and 0 becomes 0.
            float transmittance = warpMaterial.Transmittance != null
                ? warpMaterial.Transmittance.GetValueOrDefault() 
                : warpMaterial.Transparency / 100f;

            // Zero transmittance is written as the bare code 0 with no value after it, so the
            // engine must not expect a float in that case.
            if (transmittance == 0)
            {
                writer.Write(0);
            }
            else if (warpMaterial.IsImagePreserving)
            {
                writer.Write(2);
                writer.Write(transmittance);
            }
            else
            {
                writer.Write(1);
                writer.Write(transmittance);
            }
        }

		/// <summary>
		/// Each colour channel is cast to a 32-bit int, so the record is twelve bytes.
		/// </summary>
		private static void WriteColor(BinaryWriter writer, WarpColor warpColor)
		{
			writer.Write((int)warpColor.Red);
			writer.Write((int)warpColor.Green);
			writer.Write((int)warpColor.Blue);
		}

		/// <summary>
		/// Each category is a 16-byte Guid, its RevitId, and a 64-byte name field whose last byte
		/// is always zero.
		/// </summary>
		private static void WriteCategories(BinaryWriter writer, List<WarpCategory> warpCategories)
		{
			writer.Write(warpCategories.Count);

			foreach (var warpCategory in warpCategories)
			{
				writer.Write(warpCategory.Guid.ToByteArray());
				writer.Write(warpCategory.RevitId);
                writer.Write(StringToDataBuffer(warpCategory.Name, 63 + 1));
            }
		}

		private static void WriteGeometry(BinaryWriter writer, WarpRevitDocument warpRevitDocument)
		{
			// The extents skip the NaN and infinity check, so non-finite extents are written as
			// they are instead of throwing.
			WriteThreeD(writer, warpRevitDocument.Metadata.MinExtents, false);
			WriteThreeD(writer, warpRevitDocument.Metadata.MaxExtents, false);
			// The combined total is written first, then each separate count. Definitions are
			// written before elements, matching the order of the two counts.
			writer.Write(warpRevitDocument.ElementDefinitions.Count + warpRevitDocument.Elements.Count);
            writer.Write(warpRevitDocument.ElementDefinitions.Count);
            writer.Write(warpRevitDocument.Elements.Count);

			foreach (var warpElement in warpRevitDocument.ElementDefinitions)
			{
				WriteElement(writer, warpElement);
			}

            foreach (var warpElement in warpRevitDocument.Elements)
            {
                WriteElement(writer, warpElement);
            }

            writer.Write(warpRevitDocument.SpatialElements.Count);

            foreach (var warpSpatialElement in warpRevitDocument.SpatialElements)
            {
                WriteSpatialElement(writer, warpSpatialElement);
            }
		}

		/// <summary>
		/// Element layout: id, level Guid, category id, room-bounding byte, then solids, instances
		/// and meshes, each preceded by its count.
		/// </summary>
		private static void WriteElement(BinaryWriter writer, WarpElement warpElement)
		{
			writer.Write(warpElement.Id);

			if (warpElement.LevelGuid != null)
			{
				writer.Write(warpElement.LevelGuid.Value.ToByteArray());
			}
			else
			{
				// An element without a level is written with Guid.Empty, so every record has the
				// same fixed size.
				writer.Write(Guid.Empty.ToByteArray());
			}
			
			writer.Write(warpElement.CategoryId);

			writer.Write((byte)(warpElement.IsRoomBounding ? 1 : 0));

			writer.Write(warpElement.Geometries.Solids.Count);

			foreach (var warpSolid in warpElement.Geometries.Solids)
			{
				WriteSolid(writer, warpSolid);
			}

			writer.Write(warpElement.Geometries.Instances.Count);

			foreach (var warpInstance in warpElement.Geometries.Instances)
			{
				WriteInstance(writer, warpInstance);
			}

			writer.Write(warpElement.Geometries.Meshes.Count);

			foreach (var warpMesh in warpElement.Geometries.Meshes)
			{
				WriteMesh(writer, warpMesh);
			}
		}

		private static void WriteSolid(BinaryWriter writer, WarpSolid warpSolid)
		{
			writer.Write(warpSolid.Faces.Count);

            foreach (var face in warpSolid.Faces)
            {
                WriteGeometricFace(writer, face);
            }
        }

        /// <summary>
        /// Element faces can stay analytic when they are planar or cylindrical with only line, arc
        /// or ellipse edges. Anything else falls back to a mesh.
        /// </summary>
        private static void WriteGeometricFace(BinaryWriter writer, IWarpFace warpFace)
        {
            var supportedFaceTypes = new List<WarpFaceType>() { WarpFaceType.PLANAR, WarpFaceType.CYLINDRICAL };
            var supportedCurveTypes = new List<WarpCurveType>() { WarpCurveType.LINE, WarpCurveType.ARC, WarpCurveType.ELLIPSE };

            WriteFace(writer, warpFace, supportedFaceTypes, supportedCurveTypes, false, false);
        }

		/// <summary>
		/// Shared face writer. Element faces carry a Guid and material Guid first, while spatial
		/// and calc-region faces do not. An analytic face writes code 1 or 2 and its loops, a
		/// fallback writes code 7, and calc regions write no code at all. Every variant ends with
		/// the mesh.
		/// </summary>
		private static void WriteFace(BinaryWriter writer, IWarpFace warpFace, List<WarpFaceType> supportedFaceTypes, List<WarpCurveType> supportedCurveTypes, bool isSpatialFace, bool isCalcRegion)
        {
			if (isSpatialFace == false)
			{
				writer.Write(warpFace.Guid.ToByteArray());
				writer.Write(warpFace.ActiveMaterialID.ToByteArray());
            }

            var useMesh = isCalcRegion;
            useMesh |= !supportedFaceTypes.Contains(warpFace.Type);
            // A single edge of an unsupported curve type anywhere in any loop sends the whole face
            // to the mesh path.
            useMesh |= warpFace.Loops.Any(loop => loop.Curves.Any(curve => !supportedCurveTypes.Contains(curve.Type)));

            if (!useMesh)
            {
				if (warpFace is WarpPlanarFace)
				{
					writer.Write(1);
					WriteNonMeshFace(writer, warpFace);
				}
				else if (warpFace is WarpCylindricalFace)
				{
					writer.Write(2);
					WriteNonMeshFace(writer, warpFace);
				}
				else
				{
					// A face whose type is on the supported list but whose class is neither planar
					// nor cylindrical throws here rather than being meshed.
					throw new ArgumentOutOfRangeException(nameof(warpFace), warpFace, null);
				}
			}

            if (!isCalcRegion && useMesh)
            {
				writer.Write(7);
			}

			// The mesh is written for analytic faces too, so every face record ends with vertex
			// and triangle lists, which may be two zero counts.
			WriteMeshFace(writer, warpFace.Mesh);
        }

        /// <summary>
        /// Planar faces carry their normal before the loops; cylindrical faces write only their
        /// loops.
        /// </summary>
        private static void WriteNonMeshFace(BinaryWriter writer, IWarpFace warpFace)
        {
            if (warpFace is WarpPlanarFace warpPlanarFace)
            {
                WriteThreeD(writer, warpPlanarFace.Normal);
            }

            writer.Write(warpFace.Loops.Count);

            foreach (var edgeLoop in warpFace.Loops)
            {
                WriteEdgeLoop(writer, edgeLoop);
            }
        }

        private static void WriteEdgeLoop(BinaryWriter writer, WarpEdgeLoop warpEdgeLoop)
		{
			writer.Write(warpEdgeLoop.Curves.Count);

			foreach (var edge in warpEdgeLoop.Curves)
			{
				WriteEdge(writer, edge);
			}
		}

		/// <summary>
		/// Edge codes are 1 for a line, 2 for an arc and 3 for an ellipse. Each is followed by a
		/// bound flag byte, the shape's parameters and its end points. Unbound edges throw, so a
		/// completed record always carries a flag of 1.
		/// </summary>
		private static void WriteEdge(BinaryWriter writer, IWarpCurve warpEdge)
        {
            if (warpEdge is WarpLine warpLine)
            {
				writer.Write(1);
                writer.Write((byte)(warpLine.IsBound ? 1 : 0));
                if (warpLine.IsBound)
                {
					WriteThreeD(writer, warpLine.StartPoint);
                    WriteThreeD(writer, warpLine.EndPoint);
                }
                else
                {
                    throw new ArgumentOutOfRangeException("IsBound", warpLine.GetType(), "Line is not Bound");
                }
            }
            else if (warpEdge is WarpArc warpArc)
            {
                writer.Write(2);
                writer.Write((byte)(warpArc.IsBound ? 1 : 0));
                WriteThreeD(writer, warpArc.Center);
                writer.Write((float)warpArc.Radius);
                WriteThreeD(writer, warpArc.Normal);
                if (warpArc.IsBound)
                {
					WriteThreeD(writer, warpArc.StartPoint);
                    WriteThreeD(writer, warpArc.EndPoint);
                }
                else
                {
                    throw new ArgumentOutOfRangeException("IsBound", warpArc.GetType(), "Arc is not Bound");
                }
            }
            else if (warpEdge is WarpEllipse warpEllipse)
            {
                writer.Write(3);
                writer.Write((byte)(warpEllipse.IsBound ? 1 : 0));
                WriteThreeD(writer, warpEllipse.Center);
                WriteThreeD(writer, warpEllipse.Normal);
                WriteThreeD(writer, warpEllipse.XDirection);
                WriteThreeD(writer, warpEllipse.YDirection);
                writer.Write((float)warpEllipse.RadiusX);
                writer.Write((float)warpEllipse.RadiusY);
                if (warpEllipse.IsBound)
                {
					WriteThreeD(writer, warpEllipse.StartPoint);
                    WriteThreeD(writer, warpEllipse.EndPoint);
                }
                else
                {
                    throw new ArgumentOutOfRangeException("IsBound", warpEllipse.GetType(), "Ellipse is not Bound");
                }
            }
            else
            {
                throw new ArgumentOutOfRangeException("warpEdge", warpEdge.GetType(), "Unsupported Edge type");
            }
        }

		/// <summary>
		/// An instance is its symbol id followed by a twelve-float transform.
		/// </summary>
		private static void WriteInstance(BinaryWriter writer, WarpInstance warpInstance)
		{
			writer.Write(warpInstance.SymbolId);
			WriteTransform(writer, warpInstance.Transform);
		}

		/// <summary>
		/// A standalone mesh is its Guid, its material Guid, then its vertices and triangles.
		/// </summary>
		private static void WriteMesh(BinaryWriter writer, WarpMesh warpMesh)
		{
			writer.Write(warpMesh.Guid.ToByteArray());
			writer.Write(warpMesh.ActiveMaterialID.ToByteArray());

			WriteMeshFace(writer, warpMesh);
		}

		private static void WriteSpatialElements(BinaryWriter writer, List<WarpSpatialElement> warpSpatialElements)
		{
			writer.Write(warpSpatialElements.Count);

			foreach (var warpSpatialElement in warpSpatialElements)
			{
				WriteSpatialElement(writer, warpSpatialElement);
			}
		}

		/// <summary>
		/// Spatial layout: Guid, level Guid, type code, face count, then planar-only spatial faces.
		/// Those faces have no Guids and write either code 1 or code 7 before their mesh.
		/// </summary>
		private static void WriteSpatialElement(BinaryWriter writer, WarpSpatialElement warpSpatialElement)
		{
			writer.Write(warpSpatialElement.Guid.ToByteArray());
			writer.Write(warpSpatialElement.LevelGuid.ToByteArray());


			WriteSpatialElementType(writer, warpSpatialElement.Type);

			writer.Write(warpSpatialElement.Faces.Count);
			foreach (var face in warpSpatialElement.Faces)
			{
                WriteSpatialFace(writer, face, false);
            }
        }

		/// <summary>
		/// ROOM to ELECTRICALLOADAREA are written as 1 to 4. Any other type throws.
		/// </summary>
		private static void WriteSpatialElementType(BinaryWriter writer, WarpSpatialElementType warpSpatialElementType)
		{
			switch (warpSpatialElementType)
			{
				case WarpSpatialElementType.ROOM:
					writer.Write(1);
					break;
				case WarpSpatialElementType.AREA:
					writer.Write(2);
					break;
				case WarpSpatialElementType.SPACE:
					writer.Write(3);
					break;
				case WarpSpatialElementType.ELECTRICALLOADAREA:
					writer.Write(4);
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(warpSpatialElementType), warpSpatialElementType, null);
			}
		}

		/// <summary>
		/// Returns a zero-filled buffer of exactly bufferSize bytes holding at most bufferSize
		/// minus one bytes of UTF-8, so the last byte is always zero. For example, a 5-byte name in
		/// a 256-byte buffer leaves 251 zeros, and a 600-byte title in 512 bytes keeps its first
		/// 511.
		/// </summary>
		private static byte[] StringToDataBuffer(string value, long bufferSize)
		{
			byte[] rawData = Encoding.UTF8.GetBytes(value);

			byte[] buffer = new byte[bufferSize];
			
			Buffer.BlockCopy(rawData, 0, buffer, 0, rawData.Length >= bufferSize ? (int)bufferSize - 1 : rawData.Length);
			
			return buffer;
		}

		/// <summary>
		/// The render input holds only the localized spatial data block, in the same format as
		/// inside the combined calculation input.
		/// </summary>
		public static long WriteEngineRenderInput(Stream stream, WarpDesignerDocument warpDesignerDocument)
		{
			if (warpDesignerDocument != null)
			{
				using (BinaryWriter writer = new BinaryWriter(stream, Encoding.Default, true))
				{
					WriteLocalizedCalcSpatialData(writer, warpDesignerDocument);

					return stream.Length;
				}
			}
			else
			{
				throw new ArgumentNullException(nameof(warpDesignerDocument));
			}
		}
		#endregion

		/// <summary>
		/// A flag of 0 means no faces follow. A flag of 1 is followed by a face count and the
		/// faces, written as calc regions: mesh only, with no Guids and no type code.
		/// </summary>
		private static void WriteLocalizedCalcSpatialData(BinaryWriter writer, WarpDesignerDocument warpDesignerDocument)
		{
			if (warpDesignerDocument == null || warpDesignerDocument.Faces.Count == 0)
			{
				writer.Write(0);
			}
			else
			{
				writer.Write(1); // there is data to render

				writer.Write(warpDesignerDocument.Faces.Count);

				foreach (var warpFace in warpDesignerDocument.Faces)
				{
					WriteSpatialFace(writer, warpFace, true);
				}
			}
		}

        /// <summary>
        /// Spatial faces accept only planar analytic geometry, so cylindrical spatial faces are
        /// always meshed.
        /// </summary>
        private static void WriteSpatialFace(BinaryWriter writer, IWarpFace warpFace, bool isCalcRegion)
        {
            var supportedFaceTypes = new List<WarpFaceType>() { WarpFaceType.PLANAR };
            var supportedCurveTypes = new List<WarpCurveType>() { WarpCurveType.LINE, WarpCurveType.ARC, WarpCurveType.ELLIPSE };

            WriteFace(writer, warpFace, supportedFaceTypes, supportedCurveTypes, true, isCalcRegion);
        }

        /// <summary>
        /// A null mesh is written as a zero vertex count and a zero triangle count, so the record
        /// shape stays the same.
        /// </summary>
        private static void WriteMeshFace(BinaryWriter writer, WarpMesh warpMeshFace)
        {
			if (warpMeshFace != null)
            {
                writer.Write(warpMeshFace.Vertices.Count);
                foreach (var vert in warpMeshFace.Vertices)
                {
                    WriteThreeD(writer, vert);
                }

                writer.Write(warpMeshFace.Triangles.Count);
                foreach (var triangle in warpMeshFace.Triangles)
                {
                    WriteTriangle(writer, triangle);
                }
            }
            else
            {
                writer.Write(0);
                writer.Write(0);
            }
        }

        /// <summary>
        /// Exactly three indices are required. Each is shifted from zero-based to one-based, so
        /// indices 0, 1, 2 go out as 1, 2, 3. ReadQuadMesh undoes the same shift on input.
        /// </summary>
        private static void WriteTriangle(BinaryWriter writer, WarpTriangle warpTriangle)
        {
            if (warpTriangle.Indices.Count != 3)
                throw new ArgumentOutOfRangeException("Indices", warpTriangle.Indices, "Triangle must have 3 indices");
            
            writer.Write(Convert.ToInt32(warpTriangle.Indices[0])+1);
            writer.Write(Convert.ToInt32(warpTriangle.Indices[1])+1);
            writer.Write(Convert.ToInt32(warpTriangle.Indices[2])+1);
        }

        /// <summary>
        /// Narrows doubles to floats. A value beyond float range, such as 1e39, becomes infinity
        /// and throws OverflowException unless raiseExceptionForInfinity is false, and NaN is
        /// treated the same way.
        /// </summary>
        internal static void WriteThreeD(BinaryWriter writer, WarpXYZ warpXYZ, bool raiseExceptionForInfinity = true)
        {
            var output = new ThreeD
            {
                X = (float)warpXYZ.X,
                Y = (float)warpXYZ.Y,
                Z = (float)warpXYZ.Z
            };

            if (raiseExceptionForInfinity && 
                    (
                     float.IsNaN(output.X) || float.IsInfinity(output.X) || 
                     float.IsNaN(output.Y) || float.IsInfinity(output.Y) || 
                     float.IsNaN(output.Z) || float.IsInfinity(output.Z)
                    )
                )
            { 
                throw new OverflowException("Overflow occurred while converting WarpXYZ to ThreeD.");
            }

            writer.Write(output.X);
            writer.Write(output.Y);
            writer.Write(output.Z);
        }

        /// <summary>
        /// Reads the render reply: a mesh count, then each mesh. Meshes are numbered from 1 in
        /// stream order, so the third mesh gets entityID 3.
        /// </summary>
        public static RenderingOutput ReadEngineRenderResult(Stream stream)
		{
			var result = new RenderingOutput();

			using (BinaryReader reader = new(stream, Encoding.Default, true))
			{
				try
				{
					result.numQuadMesh = reader.ReadInt32();

					for (int i = 0; i < result.numQuadMesh; i++)
					{
						var renderMesh = ReadQuadMesh(reader);
						renderMesh.entityID = i + 1;
						result.Meshes.Add(renderMesh);
					}
				}
				catch (EndOfStreamException)
				{
					throw new InvalidOperationException("Stream ended unexpectedly.");
				}

				return result;
			}
		}

		/// <summary>
		/// Mesh layout: 16-byte parent UUID, four-vector transform, reflectance float, vertex
		/// count, then pairs of a 2D point and an illuminance float, then a strip count and strips.
		/// </summary>
		private static RenderQuadMesh ReadQuadMesh(BinaryReader reader)
		{
			var quadMesh = new RenderQuadMesh();

			var buffer = reader.ReadBytes(16);
			quadMesh.parentID = EngineInterop.MapBytesToUuid(buffer);

			quadMesh.Transform = ReadTransformationMatrix(reader);

			quadMesh.Reflectance = reader.ReadSingle();

			quadMesh.numVerts = reader.ReadInt32();

			quadMesh.Illuminances = new float[quadMesh.numVerts];

			for (int i = 0; i < quadMesh.numVerts; i++)
			{
				// Points and illuminances are interleaved in the stream, so both are read in the
				// same iteration to keep their indices aligned.
				quadMesh.Verts.Add(ReadTwoD(reader));
				quadMesh.Illuminances[i] = reader.ReadSingle(); 
			}

			quadMesh.numQuadStrips = reader.ReadInt32();
			for (int i = 0; i < quadMesh.numQuadStrips; i++)
			{
				var quadStrip = new RenderQuadStrip();
				quadStrip.numIndices = reader.ReadInt32();

				quadStrip.Indexs = new int[quadStrip.numIndices];
				for (int k = 0; k < quadStrip.numIndices; k++)
				{
					// The engine's indices are one-based; subtracting 1 makes them index Verts
					// directly.
					quadStrip.Indexs[k] = reader.ReadInt32() - 1;
				}

				quadMesh.Strips.Add(quadStrip);
			}

			return quadMesh;
		}

		/// <summary>
		/// Reads twelve floats as four three-component rows, the same count and order of vectors
		/// that WriteTransform produces.
		/// </summary>
		private static TransformationMatrix ReadTransformationMatrix(BinaryReader reader)
		{
			var transformationMatrix = new TransformationMatrix
			{
				M1 = ReadThreeD(reader),
				M2 = ReadThreeD(reader),
				M3 = ReadThreeD(reader),
				M4 = ReadThreeD(reader)
			};

            return transformationMatrix;
		}

		/// <summary>
		/// Reads X then Y as two single-precision floats.
		/// </summary>
		private static TwoD ReadTwoD(BinaryReader reader)
		{
			var output = new TwoD
			{
				X = reader.ReadSingle(),
				Y = reader.ReadSingle()
			};

			return output;
		}
	}
}

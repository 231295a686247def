/*
 * Converts in-memory lighting-design and building documents into compact binary layouts, and
 * parses binary replies (audits, calculation-grid results, spatial elements and render meshes)
 * back into objects. Each public Write method wraps the caller's stream in a BinaryWriter that
 * leaves the stream open. It emits count-prefixed blocks of little-endian ints and floats, raw
 * 16-byte GUIDs and fixed-size zero-padded strings, then returns the stream's total length. Each
 * public Read method mirrors this with a BinaryReader and turns an early end of stream into an
 * InvalidOperationException. The order of calls inside each method is the byte layout itself, so
 * moving or skipping a call shifts every later field for whatever reads the stream. In the
 * combined calculation input, the GUIDs of the luminaire definitions that were written are passed
 * on to the luminaire writer, so that luminaire records only refer to definitions that are
 * present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Turbolift.WarpClasses;
using SydeRa.Interop;
using Serilog;

namespace Turbolift.EngineClasses
{
    /// <summary>
    /// Holds no fields; every method works only on its arguments and the stream it is given, so the
    /// caller owns stream position, disposal and any seeking back to read.
    /// </summary>
    public static class EngineMMF
    {
        #region Engine Audit Results
        /// <summary>
        /// Layout read: a stream-level phase code (int), an audit count (int), then that many audit
        /// records. Returns an empty list when the count is zero or negative, because the loop
        /// never runs.
        /// </summary>
        public static List<WarpEngineAudit> ReadEngineAuditOutput(Stream stream)
        {
            List<WarpEngineAudit> engineAudits = new List<WarpEngineAudit>();

            // leaveOpen keeps the caller's stream usable after the reader is disposed; only
            // ReadInt32 and ReadBytes are called here, so the reader's text encoding never affects
            // the result.
            using (var reader = new BinaryReader(stream, System.Text.Encoding.Default, leaveOpen: true))
            {
                try
                {
                    var phaseCode = ReadPhase(reader);
                    int auditCount = reader.ReadInt32();
                    for (int i = 0; i < auditCount; i++)
                    {
                        WarpEngineAudit audit = ReadAudit(reader);
                        audit.PhaseCode = phaseCode;
                        engineAudits.Add(audit);
                    }
                }
                catch (EndOfStreamException)
                {
                    // Any audits already parsed are discarded; other exceptions (for example from
                    // decoding or GUID mapping) pass through unchanged.
                    throw new InvalidOperationException("Stream ended unexpectedly.");
                }

                return engineAudits;
            }
        }

        /// <summary>
        /// One audit record is: severity int, code int, resolution phase int, message byte length
        /// int plus UTF-8 bytes, entity count int plus 16 bytes per entity.
        /// </summary>
        private static WarpEngineAudit ReadAudit(BinaryReader reader)
        {
            WarpEngineAudit audit = new WarpEngineAudit();

            // Read fixed size fields
            audit.EngineSeverity = reader.ReadInt32();
            // The raw engine severity is kept alongside the mapped enum, so callers can still tell
            // apart codes that share a bucket, such as 1000 and 1999.
            audit.Severity = MapSeverity(audit.EngineSeverity);
            audit.EngineCode = reader.ReadInt32();
            audit.ResolutionPhaseCode = ReadPhase(reader);

            // Read variable size message
            int messageLength = reader.ReadInt32();
            // A length of zero or less gives a null message and consumes no bytes, so the entity
            // count is read immediately after the length field.
            if (messageLength > 0)
            {
                // BinaryReader.ReadBytes returns a shorter array instead of throwing at end of
                // stream, so a truncated message decodes what is present and the end-of-stream
                // error appears on the next ReadInt32.
                byte[] messageBuffer = reader.ReadBytes(messageLength);
                audit.Message = System.Text.Encoding.UTF8.GetString(messageBuffer);
            }
            else
            {
                audit.Message = null;
            }

            // Read UUIDs for entityIDs
            int NbEntityIDs = reader.ReadInt32();
            // With zero or a negative count, EntityIDs is not assigned here and keeps whatever the
            // new WarpEngineAudit holds.
            if (NbEntityIDs > 0)
            {
                audit.EntityIDs = new List<Guid>();
                for (int i = 0; i < NbEntityIDs; i++)
                {
                    // Each ID is 16 raw bytes, turned into the interop UUID type and then into a
                    // Guid.
                    audit.EntityIDs.Add(EngineInterop.MapUuid(EngineInterop.MapBytesToUuid(reader.ReadBytes(16))));
                }
            }
            return audit;
        }

        /// <summary>
        /// Buckets by threshold from the top down: 3000 and above gives WARNING, 2000–2999
        /// CRITICAL, 1000–1999 EXCEPTION, anything lower (including negatives) UNSPECIFIED. For
        /// example, 2500 fails the first test and passes the second, giving CRITICAL.
        /// </summary>
        private static WarpEngineAuditSeverity MapSeverity(int SeverityCode)
        {
            if (SeverityCode >= 3000)
                return WarpEngineAuditSeverity.WARNING;
            else if (SeverityCode >= 2000)
                return WarpEngineAuditSeverity.CRITICAL;
            else if (SeverityCode >= 1000)
                return WarpEngineAuditSeverity.EXCEPTION;
            else
                return WarpEngineAuditSeverity.UNSPECIFIED;

        }

        /// <summary>
        /// Consumes exactly one int. Any code not listed, including 0, maps to UNSPECIFIED instead
        /// of failing, so an unknown phase never aborts the audit read.
        /// </summary>
        private static WarpEngineAuditPhase ReadPhase(BinaryReader reader)
        {
            int phaseCode = reader.ReadInt32();
            return phaseCode switch
            {
                100 => WarpEngineAuditPhase.PREPROCESSOR,
                180 => WarpEngineAuditPhase.MATERIALS,
                400 => WarpEngineAuditPhase.CALCULATION,
                450 => WarpEngineAuditPhase.RENDERER,
                _ => WarpEngineAuditPhase.UNSPECIFIED,
            };
        }

        #endregion

        #region Engine Combined Calc Input

        /// <summary>
        /// Layout written: calc mode, calc method, category overrides, localized spatial data,
        /// luminaire definitions, luminaire instances, calculation grids. A null designer document
        /// throws before anything is written. warpRevitDocument is dereferenced for its categories
        /// without a null check.
        /// </summary>
        public static long WriteEngineCombinedCalcInput(Stream stream, bool render, WarpDesignerDocument warpDesignerDocument, WarpRevitDocument warpRevitDocument)
        {
            if (warpDesignerDocument != null)
            {
                using (var writer = new BinaryWriter(stream, System.Text.Encoding.Default, leaveOpen: true))
                {
                    // Calculation Setup Data (Substitute for tuning parameters)
                    WarpCalcMode warpCalcMode = WarpCalcMode.FULL;
                    // DIRECT is chosen only when an active scene id is set, the scene list is
                    // non-empty, a definition with that id exists, and it displays
                    // DirectIlluminance. Any other case, including an id that matches no
                    // definition, keeps FULL.
                    if (warpDesignerDocument.ActiveScene != null && warpDesignerDocument.SceneDefinitions.Count > 0)
                    {
                        var firstSceneDefinition = warpDesignerDocument.SceneDefinitions.FirstOrDefault(x => x.Id == warpDesignerDocument.ActiveScene.Value);
                        if (firstSceneDefinition != null && firstSceneDefinition.DisplayValues == PointValueTypes.DirectIlluminance)
                        {
                            warpCalcMode = WarpCalcMode.DIRECT;
                        }
                    }
                    // The calc mode must come before the calc method; both are single ints at the
                    // head of this block.
                    WriteCalcMode(writer, warpCalcMode);
                    WriteCalcMethod(writer, render); //CalcMethod: PHOTONMAP (1) or RENDER (2)

                    // Category overrides
                    WriteCategoryCalcOverrides(writer, warpDesignerDocument.CategoryCalcOverrides, warpRevitDocument.Categories);

                    // Calculation Spatial Data
                    WriteLocalizedCalcSpatialData(writer, warpDesignerDocument);

                    // Luminaries & Photometry Definitions
                    List<Guid> usedPhotometryDefinitions = FindUsedPhotometryDefinitions(warpDesignerDocument);
                    // Only definitions that were serialized without error come back in this list,
                    // and WriteLuminaires filters instance records against it, so no record names
                    // a definition missing from the stream.
                    List<Guid> included = WriteLuminaireDefinitions(writer, warpDesignerDocument.PhotometryDefinitions, usedPhotometryDefinitions);
                    WriteLuminaires(writer, included, warpDesignerDocument);


                    // Calculation Grid(s)
                    WriteCalcGrids(writer, warpDesignerDocument);
                    // This is the stream's whole length, so it includes any bytes the stream
                    // already held before this call.
                    return stream.Length;
                }
            }
            else
            {
                throw new ArgumentNullException(nameof(warpDesignerDocument));
            }
        }

        /// <summary>
        /// Only FULL writes 1; DIRECT and any other value write 2.
        /// </summary>
        private static void WriteCalcMode(BinaryWriter writer, WarpCalcMode warpCalcMode)
        {
            switch (warpCalcMode)
            {
                case WarpCalcMode.FULL:
                    writer.Write(1);
                    break;
                default:
                    writer.Write(2);
                    break;
            }
        }

        /// <summary>
        /// The single boolean becomes an int code, 2 when rendering and 1 otherwise.
        /// </summary>
        private static void WriteCalcMethod(BinaryWriter writer, bool render)
        {
            //PHOTONMAP (1) 
            //RENDER (2)

            if(render)
            {
                
                writer.Write(2);
            } else
            {
                writer.Write(1);
            }
        }

        /// <summary>
        /// Writes only the overrides whose key is the Guid of a known category: a count int, then
        /// per entry the 16-byte category Guid and an int override code. For example, overrides for
        /// A and B with categories A and C write a count of 1 followed by A's record.
        /// </summary>
        private static int WriteCategoryCalcOverrides(BinaryWriter writer, Dictionary<Guid, WarpCategoryCalcOverride> overrides, List<WarpCategory> warpCategories)
        {
            var categoryGuids = warpCategories.Select(c => c.Guid).ToHashSet();

            var validOverrides = overrides.Where(kvp => categoryGuids.Contains(kvp.Key));

            // validOverrides is a deferred LINQ query, so Count() and the foreach each re-run the
            // same filter over the same dictionary and set; this keeps the written count equal to
            // the records that follow.
            writer.Write(validOverrides.Count());

            foreach (var kvp in validOverrides)
            {
                writer.Write(kvp.Key.ToByteArray());
                WriteWarpCategoryCalcOverride(writer, kvp.Value);
            }

            int count = validOverrides.Count();

            return count;
        }

        /// <summary>
        /// BlockingOnly writes 3 and Simplify writes 2; every other value falls to the default and
        /// writes 1.
        /// </summary>
        private static void WriteWarpCategoryCalcOverride(BinaryWriter writer, WarpCategoryCalcOverride categoryCalcOverride)
        {
            switch (categoryCalcOverride)
            {
                case WarpCategoryCalcOverride.BlockingOnly:
                    writer.Write(3);
                    break;
                case WarpCategoryCalcOverride.Simplify:
                    writer.Write(2);
                    break;
                default:
                    writer.Write(1);
                    break;
            }

        }

        /// <summary>
        /// Collects the Guids of photometry definitions reachable from luminaire instances in the
        /// active scene. An instance may point at a luminaire definition (a set whose photometry
        /// instances are expanded) or directly at a photometry definition. The result has no
        /// duplicates and keeps the order of first encounter.
        /// </summary>
        private static List<Guid> FindUsedPhotometryDefinitions(WarpDesignerDocument warpDesignerDocument)
        {
            List<Guid> usedDefs = new List<Guid>();
            List<Guid> unusedDefs = new List<Guid>();

            List<Guid> allPhotometricData = warpDesignerDocument.PhotometryDefinitions.Select(x => x.Guid).ToList();
            List<Guid> allLuminaireDefs = warpDesignerDocument.LuminaireDefinitions.Select(x => x.Guid).ToList();
            Guid? activeScene = warpDesignerDocument.ActiveScene;
            // If the active id matches no scene definition, activeSceneDefinition is null and the
            // filter below lets every instance through.
            bool hasActiveScene = activeScene.HasValue && warpDesignerDocument.SceneDefinitions.Count > 0;
            var activeSceneDefinition = hasActiveScene
                ? warpDesignerDocument.SceneDefinitions.FirstOrDefault(x => x.Id == activeScene.Value)
                : null;
            foreach (var lum in warpDesignerDocument.LuminaireInstances)
            {

                // Scene membership is tested on the instance's definition Guid, so every instance
                // of an excluded definition is dropped together.
                if (hasActiveScene && activeSceneDefinition != null && !activeSceneDefinition.InScene(lum.LuminaireDefinitionGuid))
                {
                    // If the active scene does not contain the luminaire definition, skip it 
                    continue;
                }

                if (allLuminaireDefs.Contains(lum.LuminaireDefinitionGuid))
                {
                    // unusedDefs records the luminaire definitions already expanded, so a set
                    // shared by many instances is walked only once.
                    if (!unusedDefs.Contains(lum.LuminaireDefinitionGuid))
                    {
                        // Single throws InvalidOperationException when two luminaire definitions
                        // share this Guid; none-found cannot happen here because the Contains
                        // check passed.
                        var luminaire = warpDesignerDocument.LuminaireDefinitions
                            .Single(x => x.Guid == lum.LuminaireDefinitionGuid);

                        unusedDefs.Add(luminaire.Guid);
                        foreach (var phot in luminaire.PhotometryInstances)
                        {
                            // A photometry Guid is counted only if the document really has that
                            // photometry definition, and only once.
                            if (allPhotometricData.Contains(phot.PhotometryGuid)
                                && !usedDefs.Contains(phot.PhotometryGuid))
                            {
                                usedDefs.Add(phot.PhotometryGuid);
                            }
                        }
                    }
                }
                else if (allPhotometricData.Contains(lum.LuminaireDefinitionGuid))
                {
                    // An instance that points directly at a photometry definition marks that
                    // definition itself as used.
                    if (!usedDefs.Contains(lum.LuminaireDefinitionGuid))
                    {
                        usedDefs.Add(lum.LuminaireDefinitionGuid);
                    }
                }
            }

            return usedDefs;
        }

        /// <summary>
        /// Serializes each used photometry definition and writes a count int followed by the
        /// serialized blocks back to back with no per-block length. Each block's own internal
        /// counts delimit it. Unused definitions are only logged.
        /// </summary>
        private static List<Guid> WriteLuminaireDefinitions(BinaryWriter writer, List<WarpPhotometricData> warpPhotometricData, List<Guid> usedPhotometryDefinitions)
        {
            Dictionary<Guid, byte[]> included = new Dictionary<Guid, byte[]>();
            foreach (WarpPhotometricData warpPhotometricDatum in warpPhotometricData)
            {
                if (usedPhotometryDefinitions.Contains(warpPhotometricDatum.Guid))
                {
                    try
                    {
                        // Each definition is built in its own MemoryStream. If it throws midway (a
                        // face without four vertices, a photometry type outside 1–3, or an
                        // intensity size mismatch), the half-written bytes never reach the main
                        // writer, and the catch logs and skips that definition.
                        using (var luminaireDefinitionStream = new MemoryStream())
                        {
                            using (var luminaireDefinitionWriter = new BinaryWriter(luminaireDefinitionStream, System.Text.Encoding.Default, leaveOpen: true))
                            {
                                Guid photDefGuid = WriteLuminaireDefinition(luminaireDefinitionWriter, warpPhotometricDatum);
                                // Keyed by Guid: a repeated Guid replaces the earlier bytes, so
                                // the count written below always equals the number of blocks
                                // written.
                                included[photDefGuid] = luminaireDefinitionStream.ToArray();
                            }
                        }
                    }
                    catch
                    {
                        Log.Warning($"warpLuminaire {warpPhotometricDatum.Guid} is not a calcable luminaire");
                        continue;
                    }
                }
                else
                {
                    Log.Information($"warpLuminaire {warpPhotometricDatum.Guid} is not used");
                }
            }

            Log.Information($"Writing {included.Count} of {warpPhotometricData.Count} luminaire definitions");
            // The count can only be known after every definition has been tried, which is why the
            // blocks are buffered rather than streamed directly.
            writer.Write(included.Count);
            foreach(byte[] luminaireDefinitionBytes in included.Values) { 
                writer.Write(luminaireDefinitionBytes);
            }
            return included.Keys.ToList();
        }

        /// <summary>
        /// Definition block: 16-byte Guid, luminous geometry, then the intensity distribution; the
        /// Guid is returned so the caller can key its buffer by it.
        /// </summary>
        private static Guid WriteLuminaireDefinition(BinaryWriter writer, WarpPhotometricData warpPhotometricDatum)
        {
            writer.Write(warpPhotometricDatum.Guid.ToByteArray());
            WriteLuminousGeometry(writer, warpPhotometricDatum);
            WriteDistribution(writer, warpPhotometricDatum);
            return warpPhotometricDatum.Guid;
        }

        /// <summary>
        /// Writes a face count, then four vertices of three floats each per face. For example, 2
        /// faces take 4 + 2 × 48 = 100 bytes.
        /// </summary>
        private static void WriteLuminousGeometry(BinaryWriter writer, WarpPhotometricData warpPhotometricData)
        {
            writer.Write(warpPhotometricData.Faces.Length);
            foreach (WarpLuminaireFace warpLuminaireFace in warpPhotometricData.Faces)
            {
                WriteQuad(writer, warpLuminaireFace);
            }
        }

        /// <summary>
        /// Faces must be quads. Any other vertex count throws before any of that face's vertices
        /// are written, and the caller's catch drops the whole definition.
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
                throw new ArgumentOutOfRangeException(
                    $"Luminaire face must have exactly four vertices, it has {warpLuminaireFace.Verts.Length}");
            }
        }

        /// <summary>
        /// Block layout: type int, theta count plus floats, psi count plus floats, then theta × psi
        /// intensity floats. For example, 3 theta and 4 psi angles require exactly 12 intensities.
        /// </summary>
        private static void WriteDistribution(BinaryWriter writer, WarpPhotometricData warpPhotometricData)
        {
            WritePhotometryType(writer, warpPhotometricData.PhotometricType);
            writer.Write(warpPhotometricData.ThetaAngles.Length);
            foreach (float thetaAngle in warpPhotometricData.ThetaAngles)
            {
                writer.Write(thetaAngle);
            }
            writer.Write(warpPhotometricData.PsiAngles.Length);
            foreach (float psiAngle in warpPhotometricData.PsiAngles)
            {
                writer.Write(psiAngle);
            }

            // This check runs after the angles are already written, but those bytes sit in the
            // per-definition buffer, which is dropped when the exception is caught upstream.
            if (warpPhotometricData.ThetaAngles.Length * warpPhotometricData.PsiAngles.Length
                != warpPhotometricData.LuminousIntensityData.Length)
            {
                throw new ArgumentOutOfRangeException("warpPhotometricData.LuminousIntensityData",
                    "Luminous intensity size does not match number of theta and psi angles.");
            }

            {
                // Values are written in stored order, theta-major: the entry for theta i and psi j
                // is at i × psiCount + j. With 4 psi angles, theta 1 and psi 2 read index 6.
                int inputIndex = 0;
                for (int i = 0; i < warpPhotometricData.ThetaAngles.Length; i++)
                {
                    for (int j = 0; j < warpPhotometricData.PsiAngles.Length; j++)
                    {
                        writer.Write(warpPhotometricData.LuminousIntensityData[inputIndex++]);
                    }
                }
            }
        }

        /// <summary>
        /// The type is validated before writing, so an out-of-range value leaves no bytes behind
        /// and throws ArgumentOutOfRangeException.
        /// </summary>
        private static void WritePhotometryType(BinaryWriter writer, int warpPhotometryType)
        {
            switch (warpPhotometryType)
            {
                case 1:
                case 2:
                case 3:
                    //C, B, A
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(warpPhotometryType), warpPhotometryType, null);
            }
            writer.Write(warpPhotometryType);
        }



        /// <summary>
        /// Picks the record builder by document version. Versions above 1.0.2 use the scene-aware
        /// writer; 1.0.2 and below use the flat legacy one.
        /// </summary>
        private static void WriteLuminaires(BinaryWriter writer, List<Guid> luminaireDefs, WarpDesignerDocument doc)
        {
            // A null or malformed doc.Version makes the Version constructor throw, which aborts
            // the whole combined input.
            Version docVersion = new Version(doc.Version);
            Version versionFixingDirtyIlluminance = new Version("1.0.2");

            if (docVersion > versionFixingDirtyIlluminance)
            {
                WriteLuminairesInScene(writer, luminaireDefs, doc);
            }
            else
            {
                WriteLuminaires_v1_0_2(writer, luminaireDefs, doc.LuminaireInstances);
            }
        }

        /// <summary>
        /// Writes one record per (instance, included photometry instance) pair for instances in the
        /// active scene, preceded by the record count.
        /// </summary>
        private static void WriteLuminairesInScene(BinaryWriter writer, List<Guid> luminaireDefs, WarpDesignerDocument doc)
        {
            var luminaireDefinitions = doc.LuminaireDefinitions;
            var luminaireInstances = doc.LuminaireInstances;
            var activeSceneId = doc.ActiveScene;
            var allSceneDefs = doc.SceneDefinitions;
            bool hasActiveScene = activeSceneId.HasValue && allSceneDefs.Any();
            var activeSceneDef = hasActiveScene
                ? allSceneDefs.FirstOrDefault(x => x.Id == activeSceneId.Value)
                : null;

            // The first pass counts the luminaires, the second writes them
            var luminaireDefDict = luminaireDefinitions.ToDictionary(x => x.Guid, x => x);
            // Filled on pass 0 and written at the start of pass 1, so the count precedes the
            // records without seeking back in the stream.
            int lumCount = 0;

            // Both passes apply identical filters over the same lists, so the count written on
            // pass 1 always equals the records that follow it.
            for (int pass = 0; pass < 2; pass++)
            {
                if (pass == 1)
                {
                    writer.Write(lumCount);
                }

                foreach (var lum in luminaireInstances)
                {
                    // Uses the same scene test as FindUsedPhotometryDefinitions, so the
                    // definitions written and the instances referencing them agree.
                    if (hasActiveScene && activeSceneDef != null && !activeSceneDef.InScene(lum.LuminaireDefinitionGuid))
                    {
                        // If activeSceneDef exists and the luminaire definition is not in it, skip it
                        continue;
                    }

                    // When there is no active scene definition, the null-conditional gives null
                    // and the luminaire's LLF is written unscaled.
                    float? sceneMultiplier = activeSceneDef?.IncludedLuminaireDefinitionSettings[lum.LuminaireDefinitionGuid].SceneMultiplier;

                    // Instances whose Guid is not a luminaire definition produce no record in this
                    // path, even when it names a photometry definition directly.
                    if (luminaireDefDict.ContainsKey(lum.LuminaireDefinitionGuid))
                    {
                        // It's a luminaire set--it's not "self-modifying."

                        var luminaire = luminaireDefDict[lum.LuminaireDefinitionGuid];
                        foreach (var phot in luminaire.PhotometryInstances)
                        {
                            // Photometry instances whose definition was unused or failed to
                            // serialize are skipped in both passes, so they affect neither the
                            // count nor the records.
                            if (luminaireDefs.Contains(phot.PhotometryGuid))
                            {
                                if (pass == 0)
                                {
                                    lumCount++;
                                }
                                else
                                {
                                    WriteLuminaire(writer, lum, phot, sceneMultiplier);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Legacy path: every instance whose definition Guid is among the included photometry Guids
        /// gets exactly one record, with the same count-then-write two-pass scheme.
        /// </summary>
        private static void WriteLuminaires_v1_0_2(BinaryWriter writer, List<Guid> luminaireDefs,
            List<WarpLuminaireInstance> luminaireInstances)
        {

            int lumCount = 0;

            for (int pass = 0; pass < 2; pass++)
            {
                if (pass == 1)
                {
                    writer.Write(lumCount);
                }
                foreach (var lum in luminaireInstances)
                {
                    if (luminaireDefs.Contains(lum.LuminaireDefinitionGuid))
                    {
                        if (pass == 0)
                        {
                            lumCount++;
                        }
                        else
                        {
                            var fakePhotDef = new WarpPhotometryInstance();
                            fakePhotDef.Transform = WarpTransform.Identity();
                            fakePhotDef.PhotometryGuid = lum.LuminaireDefinitionGuid;
                            WriteLuminaire(writer, lum, fakePhotDef);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Record: 16-byte instance Guid, 16-byte photometry Guid, a 48-byte combined transform and
        /// a float LLF, for 84 bytes in total.
        /// </summary>
        private static void WriteLuminaire(BinaryWriter writer, WarpLuminaireInstance warpLuminaireInstance, WarpPhotometryInstance warpPhotometryInstance, float? sceneMultiplier = null)
        {
            writer.Write(warpLuminaireInstance.Guid.ToByteArray());
            writer.Write(warpPhotometryInstance.PhotometryGuid.ToByteArray());

            var newTransform = warpLuminaireInstance.Transform.Multiply(warpPhotometryInstance.Transform);

            WriteTransform(writer, newTransform);
            // A null multiplier counts as 1. For example, LLF 0.9 with a scene multiplier of 0.5
            // writes 0.45; with no multiplier it writes 0.9.
            float llf = warpLuminaireInstance.LLF * (sceneMultiplier ?? 1);
            writer.Write(llf);
        }

        /// <summary>
        /// Twelve floats in the order BasisX, BasisY, BasisZ, Origin. Each vector goes through the
        /// NaN/infinity check in WriteThreeD.
        /// </summary>
        private static void WriteTransform(BinaryWriter writer, WarpTransform warpTransform)
        {
            WriteThreeD(writer, warpTransform.BasisX);
            WriteThreeD(writer, warpTransform.BasisY);
            WriteThreeD(writer, warpTransform.BasisZ);
            WriteThreeD(writer, warpTransform.Origin);
        }


        /// <summary>
        /// Writes the grid count, then the grids that are members of the active scene (or all grids
        /// when there is no matching scene), using the same two-pass count-then-write pattern as
        /// the luminaires.
        /// </summary>
        private static void WriteCalcGrids(BinaryWriter writer, WarpDesignerDocument doc)
        {
            var grids = doc.CalcGrids;
            var activeSceneId = doc.ActiveScene;
            var allSceneDefs = doc.SceneDefinitions;
            bool hasActiveScene = activeSceneId.HasValue && allSceneDefs.Any();
            var activeScene = hasActiveScene
                ? allSceneDefs.FirstOrDefault(x => x.Id == activeSceneId.Value)
                : null;

            int gridCount = 0;

            for (int pass = 0; pass < 2; pass++)
            {
                if (pass == 1)
                {
                    writer.Write(gridCount);
                }

                foreach (var grid in grids)
                {
                    // Grids use the same scene membership test as luminaires, keyed on the grid's
                    // own Guid.
                    if (hasActiveScene && activeScene != null && !activeScene.InScene(grid.Guid))
                    {
                        continue;
                    }
                    if (pass == 0)
                    {
                        gridCount++;
                    }
                    else
                    {
                        WriteCalcGrid(writer, grid);
                    }
                }
            }
        }

        /// <summary>
        /// Grid record: 16-byte Guid, boundary code, vertex count plus vertices, calc-type code,
        /// normal, then point count plus point locations. Only the location of each calc point is
        /// written.
        /// </summary>
        private static void WriteCalcGrid(BinaryWriter writer, WarpCalcGrid warpCalcGrid)
        {
            writer.Write(warpCalcGrid.Guid.ToByteArray());

            WriteBoundaryType(writer, warpCalcGrid.BoundaryType);

            writer.Write(warpCalcGrid.Verts.Length);

            foreach (WarpXYZ warpXYZ in warpCalcGrid.Verts)
            {
                WriteThreeD(writer, warpXYZ);
            }

            WriteCalculationType(writer, warpCalcGrid.CalcType);

            WriteThreeD(writer, warpCalcGrid.Normal);

            writer.Write(warpCalcGrid.CalcPoints.Length);

            foreach (WarpCalcPoint warpCalcPt in warpCalcGrid.CalcPoints)
            {
                WriteThreeD(writer, warpCalcPt.Location);
            }
        }

        /// <summary>
        /// Unknown boundary types throw before writing, so no partial code is left in the stream.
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
        /// Unknown calculation types throw before writing anything for this field.
        /// </summary>
        private static void WriteCalculationType(BinaryWriter writer, GridCalcType calcType)
        {
            switch (calcType)
            {
                // 1 is CALC_NORMAL
                case GridCalcType.NORMAL:
                    writer.Write(1);
                    break;
                // 2 is CALC_TVILLUM
                case GridCalcType.TVILLUMINANCE:
                    writer.Write(2);
                    break;
                // 3 is CALC_MAXILLUM
                case GridCalcType.MAXILLUMINANCE:
                    writer.Write(3);
                    break;
                // 4 is CALC_UGR
                case GridCalcType.UGR:
                    writer.Write(4);
                    break;
                // 5 is CALC_SPHERICAL
                case GridCalcType.SPHERICAL:
                    writer.Write(5);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(calcType), calcType, null);
            }
        }

        #endregion

        #region Engine Calc Output

        /// <summary>
        /// Layout read: a grid count int, then one result per grid. Results are appended to
        /// calcResults.calcGridResults in stream order.
        /// </summary>
        public static CalcResults ReadEngineCalcOutput(Stream stream)
        {
            CalcResults calcResults = new CalcResults();

            // Read from the stream using BinaryReader.
            using (var reader = new BinaryReader(stream, System.Text.Encoding.Default, leaveOpen: true))
            {
                try
                {
                    int calcGridResultsCount = reader.ReadInt32();
                    for (int i = 0; i < calcGridResultsCount; i++)
                    {
                        var calcGridResult = ReadCalcGrid(reader);
                        calcResults.calcGridResults.Add(calcGridResult);
                    }
                }
                catch (EndOfStreamException)
                {
                    throw new InvalidOperationException("Stream ended unexpectedly.");
                }
                return calcResults;
            }
        }

        /// <summary>
        /// Result record: 16-byte UUID, type int, subtype int, normal (3 floats), value count int,
        /// then that many floats.
        /// </summary>
        private static CalcGridResult ReadCalcGrid(BinaryReader reader)
        {
            CalcGridResult calcGridResult = new CalcGridResult();

            // Read fixed size fields
            calcGridResult.calcGridUUID = EngineInterop.MapBytesToUuid(reader.ReadBytes(16));
            // Unknown type or subtype codes map to the Unknown members instead of failing, so new
            // codes don't abort the read.
            calcGridResult.calculationType = ReadCalcType(reader.ReadInt32());
            calcGridResult.calcSubType = ReadCalcSubType(reader.ReadInt32());
            calcGridResult.Normal = ReadThreeD(reader);

            // Read variable size and size values.
            calcGridResult.numValues = reader.ReadInt32();
            // A negative count makes the array allocation throw OverflowException, which is not
            // converted by the end-of-stream handler.
            calcGridResult.Values = new float[calcGridResult.numValues];
            for (int i = 0; i < calcGridResult.numValues; i++)
            {
                calcGridResult.Values[i] = reader.ReadSingle();
            }

            return calcGridResult;
        }

        /// <summary>
        /// Codes 1–3 map to direct, interreflected and total; anything else gives Unknown.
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
        /// Uses the same 1–5 numbering that WriteCalculationType writes for grid calc types.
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
        /// Reads three floats in X, Y, Z order, matching the order WriteThreeD writes them.
        /// </summary>
        private static ThreeD ReadThreeD(BinaryReader reader)
        {
            ThreeD threeD = new ThreeD();
            threeD.X = reader.ReadSingle();
            threeD.Y = reader.ReadSingle();
            threeD.Z = reader.ReadSingle();
            return threeD;
        }

        #region Spatial Data Output
        /// <summary>
        /// Layout read: an element count int followed by that many spatial element records,
        /// returned in stream order.
        /// </summary>
        public static List<WarpEngineSpatialElement> ReadSpatialDataOutput(Stream stream)
        {
            // Create a list to hold the Calc Spatial Data
            List<WarpEngineSpatialElement> spatialDataOutput = new List<WarpEngineSpatialElement>();

            using (var reader = new BinaryReader(stream, System.Text.Encoding.Default, leaveOpen: true))
            {
                try
                {
                    int numSpatialElements = reader.ReadInt32();
                    for (int i = 0; i < numSpatialElements; i++)
                    {
                        spatialDataOutput.Add(ReadEngineSpatialElement(reader));
                    }
                }
                catch (EndOfStreamException)
                {
                    throw new InvalidOperationException("Stream ended unexpectedly.");
                }

                return spatialDataOutput;
            }
        }

        /// <summary>
        /// Record: 16-byte element Guid, 16-byte level Guid, top-closed byte, base-closed byte,
        /// ZTop float, then the polygon.
        /// </summary>
        private static WarpEngineSpatialElement ReadEngineSpatialElement(BinaryReader reader)
        {
            WarpEngineSpatialElement engineSpatialElement = new WarpEngineSpatialElement();

            // Read fixed size fields
            engineSpatialElement.Guid = EngineInterop.MapUuid(EngineInterop.MapBytesToUuid(reader.ReadBytes(16)));
            engineSpatialElement.LevelGuid = EngineInterop.MapUuid(EngineInterop.MapBytesToUuid(reader.ReadBytes(16)));
            // Any nonzero byte means true, not only 1.
            engineSpatialElement.IsTopClosed = (reader.ReadByte() == 0 ? false : true);
            engineSpatialElement.IsBaseClosed = (reader.ReadByte() == 0 ? false : true);
            engineSpatialElement.ZTop = reader.ReadSingle();

            // Read the polygon
            engineSpatialElement.Polygon = ReadPolygon(reader);
            return engineSpatialElement;
        }

        /// <summary>
        /// Polygon: a vertex count int followed by three floats per vertex. A negative count throws
        /// OverflowException at the allocation.
        /// </summary>
        private static WarpPolygon ReadPolygon(BinaryReader reader)
        {
            WarpPolygon warpPolygon = new WarpPolygon();

            // Read size
            int numVerts = reader.ReadInt32();
            warpPolygon.Verts = new WarpXYZ[numVerts];
            for (int i = 0; i < numVerts; i++)
            {
                warpPolygon.Verts[i] = ReadWarpXYZ(reader);
            }

            return warpPolygon;
        }

        private static WarpXYZ ReadWarpXYZ(BinaryReader reader)
        {
            WarpXYZ warpXYZ = new WarpXYZ
            {
                X = reader.ReadSingle(),
                Y = reader.ReadSingle(),
                Z = reader.ReadSingle()
            };

            return warpXYZ;
        }
        #endregion

        #endregion

        #region Engine Initialize Project

        /// <summary>
        /// Layout: 256-byte software name, 32-byte version, 512-byte title, debug flag int, then a
        /// constant int, making 808 bytes on an empty stream. Unlike the combined calc input, a
        /// null document writes nothing and returns the length without throwing.
        /// </summary>
        public static long WriteEngineInitializeProjectInput(Stream stream, WarpRevitDocument warpRevitDocument, bool inDebug)
        {
            if (warpRevitDocument != null)
            {
                using (var writer = new BinaryWriter(stream, System.Text.Encoding.Default, leaveOpen: true))
                {
                    // Software name is "Revit"
                    writer.Write(StringToDataBuffer("Revit", 256));

                    // Software Version
                    writer.Write(StringToDataBuffer(warpRevitDocument.Metadata.Version, 32));

                    // Description
                    writer.Write(StringToDataBuffer(warpRevitDocument.Metadata.Title, 512));

                    // The debug flag is 1 when inDebug is set and 2 otherwise, never 0.
                    writer.Write(inDebug ? 1 : (int)2);

                    // Previously "CallCalcEngine", always write 1 to prevent the Calc Grids from being overwritten.
                    writer.Write(1);
                }
            }

            return stream.Length;
        }
        #endregion

        #region Engine Update Materials Input
        /// <summary>
        /// Writes the full material list followed by the surface change list. A null document
        /// writes nothing and simply returns the current stream length.
        /// </summary>
        public static long WriteEngineUpdateMaterialsInput(Stream stream, WarpRevitDocument warpRevitDocument, Dictionary<Guid, Guid>? surfaceChangeList)
        {
            if (warpRevitDocument != null)
            {
                using (var writer = new BinaryWriter(stream, System.Text.Encoding.Default, leaveOpen: true))
                {
                    // Material Data
                    WriteMaterials(writer, warpRevitDocument.Materials);

                    // Surface changes (count of 0 when there are none)
                    WriteSurfaceChangeList(writer, surfaceChangeList);
                }
            }

            return stream.Length;
        }

        /// <summary>
        /// Null and empty both write a count of 0. Each entry is the key Guid then the value Guid,
        /// 32 bytes, so 3 changes take 4 + 96 = 100 bytes.
        /// </summary>
        private static void WriteSurfaceChangeList(BinaryWriter writer, Dictionary<Guid, Guid>? surfaceChangeList)
        {
            if (surfaceChangeList == null)
            {
                writer.Write(0);
            }
            else
            {

                writer.Write(surfaceChangeList.Count);
                foreach (var change in surfaceChangeList)
                {

                    writer.Write(change.Key.ToByteArray());
                    writer.Write(change.Value.ToByteArray());
                }
            }


        }

        #endregion

        #region Engine Project Input
        /// <summary>
        /// Layout: levels, categories, the geometry block (which itself ends with the spatial
        /// elements), then the spatial element list written once more by WriteSpatialElements.
        /// </summary>
        public static long WriteEngineProjectInput(Stream stream, WarpRevitDocument warpRevitDocument)
        {
            if (warpRevitDocument != null)
            {
                using (var writer = new BinaryWriter(stream, System.Text.Encoding.Default, leaveOpen: true))
                {
                    // Level Data
                    WriteLevels(writer, warpRevitDocument.Levels);

                    // Categories
                    WriteCategories(writer, warpRevitDocument.Categories);

                    // Geometry data
                    WriteGeometry(writer, warpRevitDocument);

                    // Spatial Data (Optional)
                    WriteSpatialElements(writer, warpRevitDocument.SpatialElements);
                }
            }

            return stream.Length;
        }

        /// <summary>
        /// Count int, then per level a 16-byte Guid and the elevation narrowed to float, 20 bytes
        /// each.
        /// </summary>
        private static void WriteLevels(BinaryWriter writer, List<WarpLevel> warpLevels)
        {
            writer.Write(warpLevels.Count);

            foreach (WarpLevel warpLevel in warpLevels)
            {
                writer.Write(warpLevel.Guid.ToByteArray());
                writer.Write((float)warpLevel.Elevation);
            }
        }

        /// <summary>
        /// Count int, then per material the VisualId Guid and three int color components.
        /// </summary>
        private static void WriteMaterialRGBs(BinaryWriter writer, List<WarpMaterial> warpMaterials)
        {
            writer.Write(warpMaterials.Count);
            foreach (WarpMaterial warpMaterial in warpMaterials)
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
        /// Count int, then one variable-length material record each; see WriteMaterial for why the
        /// records differ in length.
        /// </summary>
        private static void WriteMaterials(BinaryWriter writer, List<WarpMaterial> warpMaterials)
        {
            writer.Write(warpMaterials.Count);

            foreach (WarpMaterial warpMaterial in warpMaterials)
            {
                WriteMaterial(writer, warpMaterial);
            }
        }

        /// <summary>
        /// Record: 16-byte id, reflectance float, a transmission-kind int, and a transmittance
        /// float only when that kind is nonzero. That makes 24 bytes for opaque materials and 28
        /// otherwise.
        /// </summary>
        private static void WriteMaterial(BinaryWriter writer, WarpMaterial warpMaterial)
        {
            // Material ID (same as visual ID)
            writer.Write(warpMaterial.VisualId.ToByteArray());

            // User-Defined Reflectance Value, otherwise the calculated one
            if (warpMaterial.Reflectance != null)
            {
                // An explicit Reflectance wins over CalculatedReflectance; if both are null the
                // method throws after the id has already been written.
                writer.Write((float)warpMaterial.Reflectance);
            }
            else
            {
                if (warpMaterial.CalculatedReflectance != null)
                {
                    writer.Write((float)warpMaterial.CalculatedReflectance);
                }
                else
                {
                    throw new ArgumentOutOfRangeException(nameof(warpMaterial.CalculatedReflectance),
                        warpMaterial.CalculatedReflectance, null);
                }
            }

            // An explicit Transmittance wins; otherwise Transparency is taken as a percentage, so
            // 40 becomes 0.4.
            float transmittance = warpMaterial.Transmittance ?? (warpMaterial.Transparency / 100.0f);

            // An exactly zero transmittance writes only kind 0 with no following float, so readers
            // must branch on the kind to know the record's length.
            if (transmittance == 0.0)
            {
                writer.Write((int)0);
            }
            else
            {
                if (warpMaterial.IsImagePreserving)
                {
                    // Clear Glass
                    writer.Write((int)2);
                }
                else
                {
                    // Translucent
                    writer.Write((int)1);
                }

                writer.Write(transmittance);
            }
        }

        // Write RGB color index
        private static void WriteColor(BinaryWriter writer, WarpColor warpColor)
        {
            // Each component is cast to int and written as 4 bytes, 12 bytes per color.
            writer.Write((int)warpColor.Red);
            writer.Write((int)warpColor.Green);
            writer.Write((int)warpColor.Blue);
        }


        /// <summary>
        /// Per category: 16-byte Guid, RevitId, and a 64-byte zero-padded name holding at most 63
        /// bytes of UTF-8.
        /// </summary>
        private static void WriteCategories(BinaryWriter writer, List<WarpCategory> warpCategories)
        {
            writer.Write(warpCategories.Count);
            foreach (WarpCategory warpCategory in warpCategories)
            {
                writer.Write(warpCategory.Guid.ToByteArray());
                writer.Write(warpCategory.RevitId);
                writer.Write(StringToDataBuffer(warpCategory.Name, 64));
            }
        }

        /// <summary>
        /// Writes the building extents (min then max) without the infinity check, then the total
        /// element count, the definition count and the instance count. The definitions come first
        /// and then the instances, in that order, so the reader can split them by the two counts.
        /// The block ends with the spatial element count and records.
        /// </summary>
        private static void WriteGeometry(BinaryWriter writer, WarpRevitDocument warpRevitDocument)
        {
            // Building Extents
            WriteThreeD(writer, warpRevitDocument.Metadata.MinExtents, false);
            WriteThreeD(writer, warpRevitDocument.Metadata.MaxExtents, false);

            // Number of Elements
            writer.Write(warpRevitDocument.ElementDefinitions.Count + warpRevitDocument.Elements.Count);

            // Write the number of element definitions
            writer.Write(warpRevitDocument.ElementDefinitions.Count);

            // Write the number of element instances
            writer.Write(warpRevitDocument.Elements.Count);

            // Write each element definition
            foreach (WarpElement warpElementDef in warpRevitDocument.ElementDefinitions)
            {
                WriteElement(writer, warpElementDef);
            }

            // Write each element instance
            foreach (WarpElement warpElement in warpRevitDocument.Elements)
            {
                WriteElement(writer, warpElement);
            }

            // Number of calc regions
            writer.Write(warpRevitDocument.SpatialElements.Count);

            // Calc Regions
            foreach (WarpSpatialElement warpSpatialElement in warpRevitDocument.SpatialElements)
            {
                WriteSpatialElement(writer, warpSpatialElement);
            }
        }

        /// <summary>
        /// Element record: Id, level Guid, CategoryId, room-bounding byte, then count-prefixed
        /// lists of solids, instances and meshes, in that fixed order.
        /// </summary>
        private static void WriteElement(BinaryWriter writer, WarpElement warpElement)
        {
            writer.Write(warpElement.Id);
            // A missing level is written as 16 zero bytes, so the record length does not depend on
            // whether a level is set.
            writer.Write(warpElement.LevelGuid?.ToByteArray() ?? Guid.Empty.ToByteArray());
            writer.Write(warpElement.CategoryId);
            writer.Write(warpElement.IsRoomBounding ? (byte)1 : (byte)0);

            // Write Solids (number of, then array of)
            writer.Write(warpElement.Geometries.Solids.Count);
            foreach (WarpSolid warpSolid in warpElement.Geometries.Solids)
            {
                WriteSolid(writer, warpSolid);
            }

            // Write Instances (number of, then array of)
            writer.Write(warpElement.Geometries.Instances.Count);
            foreach (WarpInstance warpInstance in warpElement.Geometries.Instances)
            {
                WriteInstance(writer, warpInstance);
            }

            // Write Meshes (number of, then array of)
            writer.Write(warpElement.Geometries.Meshes.Count);
            foreach (WarpMesh warpMesh in warpElement.Geometries.Meshes)
            {
                WriteMesh(writer, warpMesh);
            }
        }

        private static void WriteSolid(BinaryWriter writer, WarpSolid warpSolid)
        {
            writer.Write(warpSolid.Faces.Count);
            foreach (IWarpFace warpFace in warpSolid.Faces)
            {
                WriteGeometricFace(writer, warpFace);
            }
        }

        /// <summary>
        /// Solid faces may be written analytically when they are planar or cylindrical and bounded
        /// only by lines, arcs and ellipses; any other face falls back to its mesh.
        /// </summary>
        private static void WriteGeometricFace(BinaryWriter writer, IWarpFace warpFace)
        {
            // Faces that the engine supports
            List<WarpFaceType> supportedFaceTypes = [WarpFaceType.PLANAR, WarpFaceType.CYLINDRICAL];

            // Curves that the engine supports
            List<WarpCurveType> supportedCurveTypes = [WarpCurveType.LINE, WarpCurveType.ARC, WarpCurveType.ELLIPSE];

            // Write it
            WriteFace(writer, warpFace, supportedFaceTypes, supportedCurveTypes, false, false);
        }

        /// <summary>
        /// Face layout: for non-spatial faces, first the Guid and material Guid. Then either a type
        /// code (1 planar, 2 cylindrical) with the analytic data, or code 7 for a mesh-only face
        /// (omitted entirely for calc regions). The mesh always follows. For example, a calc-region
        /// face writes only its mesh, while a spatial planar face with line edges writes 1, the
        /// normal, the loops, then the mesh.
        /// </summary>
        private static void WriteFace(
            BinaryWriter writer,
            IWarpFace warpFace,
            List<WarpFaceType> supportedFaceTypes,
            List<WarpCurveType> supportedCurveTypes,
            bool isSpatialFace,
            bool isCalcRegion)
        {

            // A face becomes mesh-only if it is a calc region, its type is unsupported, or any
            // edge in any loop has an unsupported curve type.
            bool useMesh = isCalcRegion || !supportedFaceTypes.Contains(warpFace.Type)
                                        || warpFace.Loops.Any(loop => loop.Curves.Any(curve => !supportedCurveTypes.Contains(curve.Type)));

            if (!isSpatialFace)
            {
                writer.Write(warpFace.Guid.ToByteArray());
                writer.Write(warpFace.ActiveMaterialID.ToByteArray());
            }

            if (!useMesh)
            {
                // The branch is chosen by runtime class, not by Type, so a face whose Type says
                // planar but which is not a WarpPlanarFace falls through to the cylinder test and
                // then throws.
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
                    throw new ArgumentOutOfRangeException(nameof(warpFace), warpFace, null);
                }
            }

            // Calc-region faces get no type code at all, so their record is just the mesh.
            if (!isCalcRegion && useMesh)
            {
                writer.Write(7);
            }

            // The mesh is written even after an analytic description; a null mesh becomes two zero
            // counts.
            WriteMeshFace(writer, warpFace.Mesh);

        }


        /// <summary>
        /// Only planar faces carry a normal; cylindrical faces go straight to the loop count and
        /// loops.
        /// </summary>
        private static void WriteNonMeshFace(BinaryWriter writer, IWarpFace warpFace)
        {
            // Write normal for planar faces only
            if (warpFace is WarpPlanarFace planarface)
            {
                WriteThreeD(writer, planarface.Normal);
            }

            // Number of Edge Loops
            writer.Write(warpFace.Loops.Count);

            // Write each Loop
            foreach (WarpEdgeLoop warpEdgeLoop in warpFace.Loops)
            {
                WriteEdgeLoop(writer, warpEdgeLoop);
            }
        }

        /// <summary>
        /// Edge count int, then each curve record in loop order.
        /// </summary>
        private static void WriteEdgeLoop(BinaryWriter writer, WarpEdgeLoop warpEdgeLoop)
        {
            // Number of Edges
            writer.Write(warpEdgeLoop.Curves.Count);

            // Sequence of Curves
            foreach (IWarpCurve warpEdge in warpEdgeLoop.Curves)
            {
                WriteEdge(writer, warpEdge);
            }
        }

        /// <summary>
        /// Curve codes are 1 line, 2 arc and 3 ellipse, each followed by a bound byte and the
        /// curve's fields. Unbound curves throw after the code and flag have been written, so a
        /// completed record always carries a flag of 1.
        /// </summary>
        private static void WriteEdge(BinaryWriter writer, IWarpCurve warpEdge)
        {
            // Process Child Types
            if (warpEdge is WarpLine warpLine)
            {
                writer.Write(1);
                writer.Write(warpLine.IsBound ? (byte)1 : (byte)0);

                if (warpLine.IsBound)
                {
                    WriteThreeD(writer, warpLine.StartPoint);
                    WriteThreeD(writer, warpLine.EndPoint);
                }
                else
                {
                    throw new ArgumentOutOfRangeException(nameof(warpLine.IsBound), warpLine.GetType(), "Line is not Bound");
                }
            }
            else if (warpEdge is WarpArc warpArc)
            {
                writer.Write(2);
                writer.Write(warpArc.IsBound ? (byte)1 : (byte)0);
                // Arc fields follow the order center, radius, normal, then the endpoints.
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
                    throw new ArgumentOutOfRangeException(nameof(warpArc.IsBound), warpArc.GetType(), "Arc is not Bound");
                }
            }
            else if (warpEdge is WarpEllipse warpEllipse)
            {
                writer.Write(3);
                writer.Write(warpEllipse.IsBound ? (byte)1 : (byte)0);
                // Ellipse fields follow the order center, normal, X and Y directions, the two
                // radii as floats, then the endpoints.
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
                    throw new ArgumentOutOfRangeException(nameof(warpEllipse.IsBound), warpEllipse.GetType(), "Ellipse is not Bound");
                }
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(warpEdge), warpEdge.GetType(), "Unsupported Edge type");
            }
        }

        /// <summary>
        /// Instance record: the symbol id, then a 48-byte transform.
        /// </summary>
        private static void WriteInstance(BinaryWriter writer, WarpInstance warpInstance)
        {
            writer.Write(warpInstance.SymbolId);
            WriteTransform(writer, warpInstance.Transform);
        }

        /// <summary>
        /// Mesh record: Guid, material Guid, then the vertex and triangle lists.
        /// </summary>
        private static void WriteMesh(BinaryWriter writer, WarpMesh warpMesh)
        {
            writer.Write(warpMesh.Guid.ToByteArray());
            writer.Write(warpMesh.ActiveMaterialID.ToByteArray());
            WriteMeshFace(writer, warpMesh);
        }

        /// <summary>
        /// Count int, then one spatial element record each; the same writer is used from inside
        /// WriteGeometry.
        /// </summary>
        private static void WriteSpatialElements(BinaryWriter writer, List<WarpSpatialElement> warpSpatialElements)
        {
            writer.Write(warpSpatialElements.Count);
            foreach (WarpSpatialElement warpSpatialElement in warpSpatialElements)
            {
                WriteSpatialElement(writer, warpSpatialElement);
            }
        }

        /// <summary>
        /// Record: Guid, level Guid, a type code, a face count, then each face as a spatial face
        /// (no Guid or material). Planar faces with supported edges are written analytically; all
        /// others are written as code 7 plus mesh.
        /// </summary>
        private static void WriteSpatialElement(BinaryWriter writer, WarpSpatialElement warpSpatialElement)
        {
            writer.Write(warpSpatialElement.Guid.ToByteArray());
            writer.Write(warpSpatialElement.LevelGuid.ToByteArray());
            WriteSpatialElementType(writer, warpSpatialElement.Type);
            writer.Write(warpSpatialElement.Faces.Count);
            foreach (IWarpFace warpFace in warpSpatialElement.Faces)
            {
                WriteSpatialFace(writer, warpFace, false);
            }

        }

        /// <summary>
        /// Codes 1 to 4 in declaration order; any other type throws before writing.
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
        /// Returns exactly bufferSize bytes: the UTF-8 bytes of value, truncated to bufferSize − 1,
        /// and zero padding. For example, "Revit" in 256 bytes is 5 text bytes plus 251 zeros,
        /// while a 300-byte string keeps 255 bytes and a final zero. A null value makes GetBytes
        /// throw.
        /// </summary>
        private static byte[] StringToDataBuffer(string value, long bufferSize)
        {
            byte[] stringValueBytes = System.Text.Encoding.UTF8.GetBytes(value);
            byte[] byteArrayWithDefaultSize = new byte[bufferSize];

            Buffer.BlockCopy(stringValueBytes, 0, byteArrayWithDefaultSize, 0,
                stringValueBytes.Length >= bufferSize ? (int)bufferSize - 1 : stringValueBytes.Length);

            return byteArrayWithDefaultSize;
        }
        #endregion

        #region Engine Render Input
        /// <summary>
        /// Writes only the localized spatial data block; a null document throws before writing.
        /// </summary>
        public static long WriteEngineRenderInput(Stream stream, WarpDesignerDocument warpDesignerDocument)
        {
            if (warpDesignerDocument != null)
            {
                using (var writer = new BinaryWriter(stream, System.Text.Encoding.Default, leaveOpen: true))
                {
                    // Calculation Spatial Data
                    WriteLocalizedCalcSpatialData(writer, warpDesignerDocument);
                    return stream.Length;
                }
            }
            else
            {
                throw new ArgumentNullException(nameof(warpDesignerDocument));
            }
        }

        /// <summary>
        /// Writes a region count of 0 when there is no document or no faces. Otherwise it writes 1,
        /// a face count, and each face as a mesh-only calc-region face.
        /// </summary>
        private static void WriteLocalizedCalcSpatialData(BinaryWriter writer, WarpDesignerDocument warpDesignerDocument)
        {
            if (warpDesignerDocument == null || warpDesignerDocument.Faces.Count == 0)
            {
                writer.Write(0);
            }
            else
            {
                // Number of calc regions
                writer.Write(1);

                // Number of faces
                writer.Write(warpDesignerDocument.Faces.Count);

                // Calc Regions
                foreach (IWarpFace warpFace in warpDesignerDocument.Faces)
                {
                    WriteSpatialFace(writer, warpFace, true);
                }
            }
        }

        /// <summary>
        /// Spatial faces support only planar analytic faces, so cylindrical faces here always fall
        /// back to the mesh.
        /// </summary>
        private static void WriteSpatialFace(BinaryWriter writer, IWarpFace warpFace, bool isCalcRegion)
        {
            List<WarpFaceType> supportFaceTypes = [WarpFaceType.PLANAR];
            List<WarpCurveType> supportCurveTypes =
            [
                WarpCurveType.LINE,
                WarpCurveType.ARC,
                WarpCurveType.ELLIPSE
            ];
            WriteFace(writer, warpFace, supportFaceTypes, supportCurveTypes, true, isCalcRegion);
        }

        /// <summary>
        /// Vertex count plus three floats per vertex, then triangle count plus three ints per
        /// triangle. A null mesh writes two zeros so the field still has a valid shape.
        /// </summary>
        private static void WriteMeshFace(BinaryWriter writer, WarpMesh? warpMeshFace)
        {
            if (warpMeshFace != null)
            {
                // Number of Vertices
                writer.Write(warpMeshFace.Vertices.Count);

                // Array of Vertices
                foreach (WarpXYZ warpXYZ in warpMeshFace.Vertices)
                {
                    WriteThreeD(writer, warpXYZ);
                }

                // Number of Triangles
                writer.Write(warpMeshFace.Triangles.Count);

                // Array of Triangles
                foreach (WarpTriangle warpTriangle in warpMeshFace.Triangles)
                {
                    WriteTriangle(writer, warpTriangle);
                }
            }
            else
            {
                writer.Write(0);
                writer.Write(0);
            }
        }

        /// <summary>
        /// Indices are written 1-based, so a triangle (0, 1, 2) becomes 1, 2, 3. Anything other
        /// than exactly three indices throws before writing.
        /// </summary>
        private static void WriteTriangle(BinaryWriter writer, WarpTriangle warpTriangle)
        {
            if (warpTriangle.Indices.Count != 3)
            {
                throw new ArgumentOutOfRangeException(nameof(warpTriangle.Indices), warpTriangle.Indices,
                    "Triangle must have 3 indices");
            }

            writer.Write(Convert.ToInt32(warpTriangle.Indices[0]) + 1);
            writer.Write(Convert.ToInt32(warpTriangle.Indices[1]) + 1);
            writer.Write(Convert.ToInt32(warpTriangle.Indices[2]) + 1);
        }

        /// <summary>
        /// Narrows each component to float and, unless disabled, rejects NaN or infinity with
        /// OverflowException before writing anything. The float cast is where a value too large for
        /// float turns into infinity.
        /// </summary>
        internal static void WriteThreeD(BinaryWriter writer, WarpXYZ warpXYZ, bool raiseExceptionForInfinity = true)
        {
            ThreeD threeD = new ThreeD()
            {
                X = (float)warpXYZ.X,
                Y = (float)warpXYZ.Y,
                Z = (float)warpXYZ.Z
            };

            if (raiseExceptionForInfinity &&
                (float.IsNaN(threeD.X) || float.IsInfinity(threeD.X) ||
                 float.IsNaN(threeD.Y) || float.IsInfinity(threeD.Y) ||
                 float.IsNaN(threeD.Z) || float.IsInfinity(threeD.Z)))
            {
                throw new OverflowException("Overflow occurred while converting WarpXYZ to ThreeD.");
            }

            writer.Write(threeD.X);
            writer.Write(threeD.Y);
            writer.Write(threeD.Z);
        }
        #endregion

        #region Engine Render Output

        /// <summary>
        /// Layout read: a mesh count, then one quad mesh per entry. The mesh count is stored on the
        /// result as well as used for the loop.
        /// </summary>
        public static RenderingOutput ReadEngineRenderResult(Stream stream)
        {
            RenderingOutput renderingOutput = new RenderingOutput();

            // Read from the stream using BinaryReader.
            using (var reader = new BinaryReader(stream, System.Text.Encoding.Default, leaveOpen: true))
            {
                try
                {
                    renderingOutput.numQuadMesh = reader.ReadInt32();
                    for (int i = 0; i < renderingOutput.numQuadMesh; i++)
                    {
                        var quadMesh = ReadQuadMesh(reader);
                        // Entity ids are assigned 1-based by position in the stream, so the first
                        // mesh gets 1.
                        quadMesh.entityID = i + 1;
                        renderingOutput.Meshes.Add(quadMesh);
                    }
                }
                catch (EndOfStreamException)
                {
                    throw new InvalidOperationException("Stream ended unexpectedly.");
                }
            }

            return renderingOutput;
        }

        /// <summary>
        /// Mesh record: 16-byte parent UUID, 48-byte transform, reflectance float, vertex count,
        /// per vertex two coordinates and an illuminance, then a strip count with count-prefixed
        /// index lists.
        /// </summary>
        private static RenderQuadMesh ReadQuadMesh(BinaryReader reader)
        {
            RenderQuadMesh quadMesh = new RenderQuadMesh();

            // Read fixed size fields
            quadMesh.parentID = EngineInterop.MapBytesToUuid(reader.ReadBytes(16));
            quadMesh.Transform = ReadTransformationMatrix(reader);
            quadMesh.Reflectance = reader.ReadSingle();

            // Read variable size and size values.
            quadMesh.numVerts = reader.ReadInt32();
            quadMesh.Illuminances = new float[quadMesh.numVerts];
            for (int i = 0; i < quadMesh.numVerts; i++)
            {
                // Vertex coordinates and illuminance are interleaved per vertex, not stored as two
                // separate arrays.
                quadMesh.Verts.Add(ReadTwoD(reader));
                quadMesh.Illuminances[i] = reader.ReadSingle();
            }


            quadMesh.numQuadStrips = reader.ReadInt32();
            for (int i = 0; i < quadMesh.numQuadStrips; i++)
            {
                var strip = new RenderQuadStrip();
                strip.numIndices = reader.ReadInt32();
                strip.Indexs = new int[strip.numIndices];
                for (int j = 0; j < strip.numIndices; j++)
                    strip.Indexs[j] = reader.ReadInt32() - 1;
                quadMesh.Strips.Add(strip);
            }

            return quadMesh;
        }

        /// <summary>
        /// Reads four 3-float rows in order, matching the BasisX, BasisY, BasisZ, Origin order
        /// WriteTransform uses.
        /// </summary>
        private static TransformationMatrix ReadTransformationMatrix(BinaryReader reader)
        {
            TransformationMatrix transformationMatrix = new TransformationMatrix();

            transformationMatrix.M1 = ReadThreeD(reader);
            transformationMatrix.M2 = ReadThreeD(reader);
            transformationMatrix.M3 = ReadThreeD(reader);
            transformationMatrix.M4 = ReadThreeD(reader);

            return transformationMatrix;
        }

        /// <summary>
        /// Two floats in X, Y order; used for the per-vertex coordinates of render meshes.
        /// </summary>
        private static TwoD ReadTwoD(BinaryReader reader)
        {
            TwoD twoD = new TwoD();
            twoD.X = reader.ReadSingle();
            twoD.Y = reader.ReadSingle();

            return twoD;
        }
        #endregion
    }
}

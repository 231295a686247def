/*
 * Imports calculation grids and luminaires saved inside a designer document file. The file's bytes
 * become a WarpDesignerDocument whose extensible data blob holds a JSON save file listing
 * luminaire definitions, luminaire instances and calc grids. Definitions are built first and
 * cached by Id; instances then find their definition in that cache, and both instances and grids
 * are imported only when the document holds an entry with the same Guid. Grids whose document
 * entry has results get solved state and per-point total illuminance values under the active
 * scene.
 */
using Turbolift;
using Turbolift.WarpClasses;
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainLogic.Serializers;
using DomainLogic.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Scene;

namespace DomainLogic.Parsers
{
    internal class SavedGridAndLumParser : IFileParser
    {
        private readonly IProgress<ProgressData> progress;
        private readonly ProductDefinitionFactory factory;

        /// <summary>
        /// Set by the public ParseFile on every call and read when instances and grids are created,
        /// so that entry point has to run first.
        /// </summary>
        private Guid drawingId;
        private IProjectData project;

        /// <summary>
        /// Keyed by saved definition Id and never cleared, so definitions from an earlier ParseFile
        /// call on the same instance remain available.
        /// </summary>
        private Dictionary<Guid, BaseProductDefinition> productDefinitionDictionary = new Dictionary<Guid, BaseProductDefinition>();

        public SavedGridAndLumParser(IProgress<ProgressData> progress, IProjectData project)
        {
            this.progress = progress;
            this.project=project;

            factory = new ProductDefinitionFactory(project);
        }

        public EntityChange ParseFile(string sourceIdentifier, string filename, Guid drawingId)
        {
            this.drawingId = drawingId;
            return ParseFile(filename);
        }

        EntityChange ParseFile(string filename)
        {
            WarpDesignerDocument doc = WarpDesignerDocument.Deserialize(File.ReadAllBytes(filename));
            // The blob is turned into a string and read as JSON with the save file's own
            // serializer options; a null result gives an empty change.
            var gridsAndLumsExtension = JsonSerializer.Deserialize<GridAndLumSaveFile>(ByteArrayConverters.ToString(doc.ExtensibleDataBlob), GridAndLumSaveFile.SerializerOptions);

            if (gridsAndLumsExtension is null) return new EntityChange();

            return ParseGridsAndLums(gridsAndLumsExtension, doc);
        }


        EntityChange ParseGridsAndLums(GridAndLumSaveFile json, WarpDesignerDocument warpDoc)
        {
            EntityChange changes = new EntityChange()
            {
                Label = "Calc Grid and Luminaire Import",
                IsUndoable = false
            };

            List<IDrawingEntity> entityList = new List<IDrawingEntity>();

            var total = json.savedLumInsts.Count + json.savedLumDefs.Count + json.savedCalcGrids.Count;
            // Progress is reported about three times; with 10 items the interval is 3 and reports
            // come at counters 3, 6 and 9. The minimum of 1 keeps the modulo valid when there are
            // fewer than three items.
            var interval = Math.Max(1, total/3);
            int counter = 0;

            //create luminaire defs
            foreach (var lumDef in json.savedLumDefs)
            {
                // Definitions must be built before instances are parsed, since
                // ParseLuminaireInstance looks them up by SymbolGuid; definitions themselves are
                // not added to entityList.
                var defEntity = ParseLuminaireDefinition(lumDef);
                productDefinitionDictionary[lumDef.Id] = defEntity;
                counter++;
                if (counter % interval == 0)
                {
                    progress.Report(new ProgressData("Luminaire Definitions...", (float)counter / total));
                }
            }

            //create luminaire instances
            foreach (var lumInst in json.savedLumInsts)
            {
                // Saved instances without a matching document entry are skipped and do not advance
                // the progress counter.
                var doc = warpDoc.LuminaireInstances.Where(x => x.Guid == lumInst.Id).FirstOrDefault();

                if (doc is not null)
                {
                    var lumInstEntity = ParseLuminaireInstance(lumInst, doc);

                    entityList.Add(lumInstEntity);
                    counter++;
                    if (counter % interval == 0)
                    {
                        progress.Report(new ProgressData("Luminaire Instances...", (float)counter / total));
                    }
                }
            }

            //create calc grids
            foreach (var calcGrid in json.savedCalcGrids)
            {
                var doc = warpDoc.CalcGrids.Where(x => x.Guid == calcGrid.Id).FirstOrDefault();

                if (doc is not null)
                {
                    var calcGridEntity = ParseCalcGrid(calcGrid, doc);

                    entityList.Add(calcGridEntity);
                    counter++;
                    if (counter % interval == 0)
                    {
                        progress.Report(new ProgressData("Calc Grids...", (float)counter / total));
                    }
                }
            }

            // Only instances and grids are tracked, in one call after all three loops.
            changes.TrackAdded(entityList.ToArray());
            return changes;
        }

        BaseProductDefinition ParseLuminaireDefinition(SavedLumDef lumDef)
        {

            // A missing IES file throws and nothing in this class catches it, so one missing file
            // stops the whole import.
            if (File.Exists(lumDef.IESFilepath))
            {
                return (factory.CreateLuminaire(new ProductFiles(lumDef.IESFilepath), true));
            }
            else throw new Exception("IES File Not found");
        }

        ProductInsert ParseLuminaireInstance(SavedLumInst lumInst, WarpLuminaireInstance warpLumInst)
        {
            // Throws when the instance refers to a definition not built in this call or an earlier
            // one.
            if (productDefinitionDictionary.ContainsKey(lumInst.SymbolGuid))
            {
                var prodDef = productDefinitionDictionary[lumInst.SymbolGuid];

                var lumInstEntity = new ProductInsert(drawingId)
                {
                    Basepoint = lumInst.Basepoint,
                    BlockDefinition = prodDef.Symbol,
                    ProductDefinitionId = prodDef.Id,
                    OrientationMatrix = new OrientationMatrix(lumInst.OrientationI, lumInst.OrientationJ, lumInst.OrientationK)
                }.AddLuminaireProperties();

                // Visibility and the Revit instance Id come from the document entry, not from the
                // JSON.
                if(warpLumInst is not null)
                {
                    lumInstEntity.IsVisible = warpLumInst.IsVisible;
                    lumInstEntity.RevitInstanceId = warpLumInst.ID;
                }

                return lumInstEntity;
            }

            else throw new Exception("Luminaire Definition not found");
        }

        CalcGrid ParseCalcGrid(SavedCalcGrid grid, WarpCalcGrid warpGrid)
        {
            var gridEntity = new CalcGrid(grid.Verts, drawingId);
            gridEntity.Transform = new Transform(grid.Basepoint, new OrientationMatrix(grid.OrientationI, grid.OrientationJ, grid.OrientationK));
            gridEntity.ColumnSpacing = grid.ColSpacing;
            gridEntity.RowSpacing = grid.RowSpacing;
            gridEntity.DisplayPrecision = grid.DispPrecision;
            gridEntity.TextSize = grid.TextSize;

            Guid sceneId = Guid.Empty;
            // Values are stored under the active scene of the first SceneSettings entity, or under
            // Guid.Empty when there is none or no scene is active.
            var sceneSettings = project.GetEntityType<SceneSettings>().FirstOrDefault();
            if(sceneSettings is not null)
            {
                sceneId = sceneSettings.ActiveScene ?? Guid.Empty;
            }

            if (warpGrid is not null)
            {
                gridEntity.IsVisible = warpGrid.IsVisible;

                if(warpGrid.CalcStatus == CalcStatus.HasResults)
                {
                    var defVal = WarpGridPointValueDescriptionExtensions.TotalIlluminance();
                    gridEntity.State = CalcGrid.CalculationState.Solved;

                    // Points are paired by index, so the document grid must list at least as many
                    // points as the grid built from the saved vertices, in the same order; each
                    // point takes the value stored under the total illuminance description's name.
                    for (int i = 0; i < gridEntity.CalcPoints.Length; i++)
                    {
                        gridEntity.CalcPoints[i].SetValue(sceneId, warpGrid.CalcPoints[i].Value[defVal.Name] );
                    }
                }
            }

            return gridEntity;
        }

    }
}

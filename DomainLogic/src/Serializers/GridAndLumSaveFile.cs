/*
 * Copies one drawing's calculation grids, the project's calculable IES photometry and its
 * luminaire inserts into saved-record lists for JSON output.
 */
using DomainData.DrawingEntity;
using DomainData.Entity.Products;
using DomainData.Entity.Products.PhotometricData;
using DomainData.Project;
using System.Text.Json;

namespace DomainLogic.Serializers;

public class GridAndLumSaveFile
{
    public List<SavedCalcGrid> savedCalcGrids = [];
    public List<SavedLumDef> savedLumDefs = [];
    public List<SavedLumInst> savedLumInsts = [];

    /// <summary>
    /// Lets System.Text.Json construct the object when reading.
    /// </summary>
    public GridAndLumSaveFile()
    {
    }
    public GridAndLumSaveFile(IProjectData project, Guid drawingId)
    {
        foreach (var grid in project.GetDrawingEntityType<CalcGrid>(drawingId))
        {
            savedCalcGrids.Add(new(grid));
        }
        foreach (var productDef in project.GetEntityType<BaseProductDefinition>())
        {
            // Each calculable IES set yields its own saved definition.
            foreach (var ies in productDef.GetProperties<IesPhotometricData>().Where(ies=>ies.CanCalculate))
            {
                savedLumDefs.Add(new SavedLumDef(productDef, ies, productDef.LightLossFactor));
            }
        }

        // Inserts come from the whole project, not just the given drawing.
        foreach (var lumInst in project.GetEntityType<ProductInsert>())
        {
            savedLumInsts.Add(new(lumInst));
        }
    }

    /// <summary>
    /// IncludeFields is required because the lists are public fields.
    /// </summary>
    public static JsonSerializerOptions SerializerOptions = new()
    {
        IncludeFields = true,
        WriteIndented = true
    };

}

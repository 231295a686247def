/*
 * Checks single domain rules, each against a known worked number: total lumens from a candela
 * table, an outline traced from a mesh, the tone-map ramp, per-scene result state on a calculation
 * grid, and power-density unit conversion. Each test builds its object directly and asserts on the
 * result.
 */
using System.Drawing;
using DomainData.Calc;
using DomainData.ColorMath;
using DomainData.DrawingEntity;
using DomainData.Project;

namespace DomainData.Tests;

public class RuleTests
{
    [Fact]
    public void IsotropicCandelaTableGivesFourPiTimesIntensity()
    {
        // Quarter-symmetric photometry: horizontal angles 0..90, mirrored round to a full turn.
        float[] h = [0, 45, 90];
        // 37 vertical angles at 5-degree steps run from 0 to 180, the whole sphere, so a uniform
        // 100 cd integrates to 4π·100, about 1256.64 lm.
        float[] v = Enumerable.Range(0, 37).Select(i => i * 5f).ToArray();
        var candelas = new double[h.Length, v.Length];
        for (int i = 0; i < h.Length; i++)
            for (int j = 0; j < v.Length; j++)
                candelas[i, j] = 100;

        var data = new CandelaData { HorizontalAngles = h, VerticalAngles = v, Candelas = candelas };

        Assert.Equal(4 * Math.PI * 100, data.CalculateTotalLumens(), 6);
    }

    [Fact]
    public void MeshOutlineIsTracedFromTrianglesWhenItHasNoEdgeLines()
    {
        var mesh = Mesh.CreateTestMesh(Guid.Empty, [new(0, 0, 0), new(4, 0, 0), new(4, 2, 0), new(2, 3, 0), new(0, 2, 0)]);
        // With no edge lines left, GetEdgeVertices has to find the boundary from the triangles
        // alone.
        mesh.EdgeSegments.Clear();

        var outline = mesh.GetEdgeVertices();

        // Five corners plus the first repeated to close the loop. The area is a 4 x 2 rectangle
        // (8) plus a roof triangle of base 4 and height 1 (2), which makes 10, measured with the
        // closing point dropped.
        Assert.Equal(6, outline.Length);
        Assert.Equal(outline[0], outline[^1]);
        Assert.Equal(10, new Polygon(outline[..^1]).Area, 6);
    }

    [Fact]
    public void ToneMapRunsFromBlackThroughTheColourToWhite()
    {
        var colour = Color.FromArgb(200, 100, 50);
        var map = new ToneMap(colour);

        Assert.Equal(Color.FromArgb(0, 0, 0).ToArgb(), map.GetColorArray(0).ToArgb());
        var atColour = map.GetColorArray(map.ToneSlopeStart);
        // One unit of slack either way allows for rounding along the ramp.
        Assert.InRange(atColour.R, 199, 201);
        Assert.InRange(atColour.G, 99, 101);
        Assert.InRange(atColour.B, 49, 51);
        Assert.Equal(Color.FromArgb(255, 255, 255).ToArgb(), map.GetColorArray(1).ToArgb());
    }

    [Fact]
    public void GridValuesForAnotherSceneMarkThatScene()
    {
        var grid = new CalcGrid([new(0, 0), new(4, 0), new(4, 4), new(0, 4)], Guid.Empty);
        Guid shown = Guid.NewGuid(), other = Guid.NewGuid();
        grid.SetActiveScene(shown, DomainData.Calc.Point.CalcValueType.TotalIlluminance);

        // Zeros are stored for the scene that is not on show.
        grid.SetCalcPointValues(new float[grid.CalcPoints.Length], other);

        Assert.Equal(CalcGrid.CalculationState.Calculated, grid.GetSceneState(other));
        // The shown scene keeps its own state, so no results appear.
        Assert.Equal(CalcGrid.CalculationState.NotCalculated, grid.State);
        Assert.Null(grid.Results);
    }

    [Fact]
    public void SwitchingToAnUncalculatedSceneDropsTheShownResults()
    {
        var grid = new CalcGrid([new(0, 0), new(4, 0), new(4, 4), new(0, 4)], Guid.Empty);
        grid.SetActiveScene(Guid.NewGuid(), DomainData.Calc.Point.CalcValueType.TotalIlluminance);
        grid.SetCalcPointValues(new float[grid.CalcPoints.Length]);
        Assert.NotNull(grid.Results);

        // A fresh scene id has no stored values.
        grid.SetActiveScene(Guid.NewGuid(), DomainData.Calc.Point.CalcValueType.TotalIlluminance);

        Assert.Equal(CalcGrid.CalculationState.NotCalculated, grid.State);
        Assert.Null(grid.Results);
    }

    [Fact]
    public void MetricPowerDensityIsPerSquareMetre()
    {
        Units.SetLengthUnit(Units.LengthUnit.Meters);
        try
        {
            // 1 W/ft² is about 10.76 W/m², and reading 10.76 W/m² back gives about 1 W/ft².
            Assert.Equal(10.76, Units.ShowValue(1, Units.UnitKind.PowerDensity), 2);
            Assert.Equal(1, Units.ReadValue(10.7639, Units.UnitKind.PowerDensity), 3);
        }
        finally
        {
            // The length unit is global static state, and restoring feet keeps the other tests
            // unaffected.
            Units.SetLengthUnit(Units.LengthUnit.Feet);
        }
    }
}

/*
 * Feeds project drawing entities through DisplayEntityTracking.RegenDisplayEntities and inspects
 * the display entities it produces. The tests check which model list (working, aux or main) each
 * entity lands in, and how line style, thickness, colour, point style, closed polygon outlines and
 * mesh edge segments are converted. Each test builds a fresh tracking over two new id maps, so no
 * ids carry between tests. Two tests show that default text colour follows the background, light
 * on dark and dark on light. They also show that Regen uses the settings object passed to it
 * rather than the tracking's own DisplaySettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DomainData.DrawingEntity;
using UIDrawing.Controllers;
using DisplayLineStyle = Display.AttributeSystem.LineStyle;

namespace UIDrawing.Tests;

/// <summary>
/// The display list the designer draws, built from project entities by the Controllers converters
/// (through DisplayEntityTracking, as BaseDesignerViewModel uses it).
/// </summary>
public class DisplayListTests
{
    /// <summary>
    /// The two id maps are separate instances, so the tracking starts with no known entities.
    /// </summary>
    private static DisplayEntityTracking NewTracking() => new(new DisplayIdMap(), new DisplayIdMap());

    [Fact]
    public void Regen_puts_each_entity_in_its_layer_with_display_values()
    {
        var drawing = Guid.NewGuid();
        var line = new Polyline3(new List<XYZ> { new(0, 0, 0), new(10, 0, 0), new(10, 5, 0) }, drawing, System.Drawing.Color.Red)
        {
            Style = new LineStyle(2, LineStyle.DashPattern.Dashed),
        };
        var text = new RevitText("Room 101", new XYZ(1, 2, 3), drawing);

        var tracking = NewTracking();
        // Here the tracking's own settings are passed in; a later test passes a different object
        // to show which one Regen reads.
        tracking.RegenDisplayEntities(tracking.DisplaySettings, new List<IDrawingEntity> { line, text });

        Assert.True(tracking.HasAllEntities());
        // A plain polyline goes to the working model, host text to the aux model.
        var polyline = Assert.Single(tracking.GetAllWorkingEntities().OfType<Display.Entities.PolyLine>());
        // The three points keep their count and order: X runs 0, 10, 10 as in the source polyline.
        Assert.Equal(new[] { 0.0, 10.0, 10.0 }, polyline.Points.Select(p => p.X));
        Assert.Equal(DisplayLineStyle.DASHED, polyline.Attributes.Style);
        Assert.Equal(2, polyline.Attributes.Thickness);
        // Display colours are float channels from 0 to 1, so Color.Red (255, 0, 0) becomes R = 1f
        // and G = 0f.
        Assert.Equal(1f, polyline.Attributes.Color.R);
        Assert.Equal(0f, polyline.Attributes.Color.G);

        var displayText = Assert.Single(tracking.GetAllAuxEntities().OfType<Display.Entities.Text>());
        Assert.Equal("Room 101", displayText.TextString);
        // Both inputs went to the working and aux lists, so the main list must stay empty.
        Assert.Empty(tracking.GetAllMainEntities());
    }

    [Fact]
    public void Polygon_outline_is_closed_and_default_black_text_takes_the_edge_colour()
    {
        var drawing = Guid.NewGuid();
        // The four corners are given open, with no repeat of the first point.
        var polygon = new Polygon(new List<XYZ> { new(0, 0, 0), new(4, 0, 0), new(4, 3, 0), new(0, 3, 0) }, drawing);
        var label = new ScreenAlignedText("A", new XYZ(0, 0, 0), drawing);

        var tracking = NewTracking();
        // A dark background gives light edges (230, 230, 230).
        tracking.DisplaySettings.BackgroundColor = [40, 40, 40];
        tracking.RegenDisplayEntities(tracking.DisplaySettings, new List<IDrawingEntity> { polygon, label });

        var all = tracking.GetAllEntities();
        var edge = Assert.Single(all.OfType<Display.Entities.Edge>());
        // Four corners plus a copy of the first make five points, which closes the outline; the
        // next two lines check that the last point equals the first.
        Assert.Equal(5, edge.Points.Length);
        Assert.Equal(edge.Points[0].X, edge.Points[4].X);
        Assert.Equal(edge.Points[0].Y, edge.Points[4].Y);

        var text = Assert.Single(all.OfType<Display.Entities.ScreenText>());
        // 230 / 255 is about 0.902, compared to three decimals, which shows the black-by-default
        // label took the edge colour and not black.
        Assert.Equal(230 / 255f, text.Attributes.Color.R, 3);
    }

    [Fact]
    public void Point_style_O_draws_a_zero_and_Circle_a_circle()
    {
        var drawing = Guid.NewGuid();
        var o = new Point(drawing) { Location = new XYZ(0, 0, 0), Style = Point.PointStyle.O };
        var circle = new Point(drawing) { Location = new XYZ(1, 0, 0), Style = Point.PointStyle.Circle };

        var tracking = NewTracking();
        tracking.RegenDisplayEntities(tracking.DisplaySettings, new List<IDrawingEntity> { o, circle });

        // Sorting by origin X lines up the O point (X 0) before the Circle point (X 1), so the
        // expected styles can be compared in order.
        var styles = tracking.GetAllEntities().OfType<Display.Entities.Point>()
            .OrderBy(p => p.Origin.X).Select(p => p.Attributes.Style);
        Assert.Equal(new[] { Display.AttributeSystem.PointStyle.Zero, Display.AttributeSystem.PointStyle.Circle }, styles);
    }

    [Fact]
    public void Regen_uses_the_settings_it_is_given_and_draws_two_point_mesh_edges()
    {
        var drawing = Guid.NewGuid();
        var label = new ScreenAlignedText("A", new XYZ(0, 0, 0), drawing);
        var mesh = new Mesh(drawing)
        {
            Vertices = [new(0, 0, 0), new(1, 0, 0), new(0, 1, 0)],
            Normals = [new(0, 0, 1), new(0, 0, 1), new(0, 0, 1)],
            Indices = [0, 1, 2],
            EdgeSegments = [new Edge([new XYZ(0, 0, 0), new XYZ(1, 0, 0)])],
        };

        var tracking = NewTracking();
        // A light background gives dark edges (20, 20, 20).
        var settings = new DisplaySettings { BackgroundColor = [200, 200, 200] };
        tracking.RegenDisplayEntities(settings, new List<IDrawingEntity> { label, mesh });

        var all = tracking.GetAllEntities();
        var text = Assert.Single(all.OfType<Display.Entities.ScreenText>());
        // 20 / 255 is about 0.078; a dark label shows that the passed light background was used.
        Assert.Equal(20 / 255f, text.Attributes.Color.R, 3);
        // A two-point mesh edge segment stays two points, unlike the polygon outline, which gains
        // a closing point.
        Assert.Equal(2, Assert.Single(all.OfType<Display.Entities.Edge>()).Points.Length);
    }
}

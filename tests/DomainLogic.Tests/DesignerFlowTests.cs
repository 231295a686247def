/*
 * Drives the designer end to end through its command names. Each test builds a fresh Designer and
 * starts commands in one of two ways. Run takes a name, optional parameters and points, and
 * returns a result with Success and Status. The other way is step by step through Drawing, with
 * StartCommand, PointSelected, FileSelected, StepCompleted and CancelCommand. The entities are
 * then read back with All<T>. Entities that no command draws, such as faces, a luminaire at a set
 * height or an imported room, are tracked on an EntityChange and committed to Project. Products
 * come from photometric files written by WriteIes and added through AddProduct, and their Id is
 * what placement commands take as the "luminaire" parameter.
 */
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity.Products;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;

namespace DomainLogic.Tests;

public class DesignerFlowTests
{
    [Fact]
    public void A_room_a_luminaire_and_an_arrangement_are_drawn()
    {
        var d = new Designer();

        // The two points are opposite corners, so the room is 20 by 10 and its area is 200,
        // checked to three decimals.
        var room = d.Run("createroomrectangular", null, (0, 0), (20, 10));
        Assert.True(room.Success, room.Status);
        var region = Assert.Single(d.All<UserRegion>());
        Assert.Equal(200, region.Area(), 3);

        // WriteIes returns a path to a photometric file, and AddProduct turns it into a product
        // definition whose Id the placement commands below take.
        var product = d.Drawing.AddProduct(new ProductFiles(d.WriteIes()));
        Assert.Contains(d.All<BaseProductDefinition>(), p => p.Id == product.Id);

        var parameters = new Dictionary<string, object> { ["luminaire"] = product.Id };
        // PointSelected returns true when the point is taken, and cancelling the command
        // afterwards keeps the luminaire already placed, as the Single below shows.
        d.Drawing.StartCommand("placeluminaire", parameters);
        Assert.True(d.Drawing.PointSelected(Designer.At(5, 5)));
        d.Drawing.CancelCommand();
        var insert = Assert.Single(d.All<ProductInsert>());
        Assert.Equal(product.Id, insert.ProductDefinitionId);
        Assert.Equal(5, insert.Basepoint.X, 6);

        // The three points, (0,0) then (20,0) then (20,10), span a 20 by 10 area, and the
        // arrangement built on them holds nine luminaire inserts.
        var arrangement = d.Run("placearrangement", new Dictionary<string, object> { ["luminaire"] = product.Id }, (0, 0), (20, 0), (20, 10));
        Assert.True(arrangement.Success, arrangement.Status);
        var placed = Assert.Single(d.All<Arrangement>());
        Assert.Equal(9, placed.GetInstances().OfType<ProductInsert>().Count());
    }

    [Fact]
    public void A_calc_grid_gets_a_mask_that_excludes_its_points()
    {
        var d = new Designer();

        var created = d.Run("rectangularcalcgrid", null, (0, 0), (10, 10));
        Assert.True(created.Success, created.Status);
        var grid = Assert.Single(d.All<CalcGrid>());
        // The count of included points on the 10 by 10 grid is kept so the mask's effect can be
        // measured against it.
        int before = grid.CalcPoints.Count(p => p.Included);
        Assert.True(before > 0);

        d.Select(grid.Id);
        // The grid is selected, so the mask from (0,0) to (5,5) covers only part of it: the
        // included count must drop, but not to zero, since points outside the mask stay in.
        var masked = d.Run("addrectanglemask", null, (0, 0), (5, 5));
        Assert.True(masked.Success, masked.Status);
        // The grid is read again after the command instead of reusing the earlier reference.
        grid = Assert.Single(d.All<CalcGrid>());
        Assert.Single(grid.MaskingBoundaries);
        Assert.InRange(grid.CalcPoints.Count(p => p.Included), 1, before - 1);
    }

    [Fact]
    public void Move_and_copy_are_undone_and_redone()
    {
        var d = new Designer();
        d.Run("createroomrectangular", null, (0, 0), (4, 4));
        var room = Assert.Single(d.All<UserRegion>());

        d.Select(room.Id);
        // A base point of (0,0) and a target of (10,0) shift the 4 by 4 room by 10 along X, so its
        // bounding box minimum X goes from 0 to 10.
        var moved = d.Run("move", null, (0, 0), (10, 0));
        Assert.True(moved.Success, moved.Status);
        Assert.Equal(10, Assert.Single(d.All<UserRegion>()).BoundingBox().Min.X, 6);

        // The room is found again under the same Id after the move and copied 10 up along Y,
        // leaving two rooms.
        d.Select(room.Id);
        d.Run("copy", null, (0, 0), (0, 10));
        Assert.Equal(2, d.All<UserRegion>().Length);

        Assert.True(d.Drawing.CanUndo);
        // Undo steps back one command at a time: the first removes the copy, and the second puts
        // the room back at X 0. One redo then reapplies the move to X 10, with still a single
        // room.
        d.Run("undo");
        Assert.Single(d.All<UserRegion>());
        d.Run("undo");
        Assert.Equal(0, Assert.Single(d.All<UserRegion>()).BoundingBox().Min.X, 6);
        Assert.True(d.Drawing.CanRedo);
        d.Run("redo");
        Assert.Equal(10, Assert.Single(d.All<UserRegion>()).BoundingBox().Min.X, 6);
    }

    [Fact]
    public void The_lumen_method_lays_out_a_room_to_its_target()
    {
        var d = new Designer();
        d.Run("createroomrectangular", null, (0, 0), (30, 20));
        var room = Assert.Single(d.All<UserRegion>());
        var product = d.Drawing.AddProduct(new ProductFiles(d.WriteIes()));

        d.Select(room.Id);
        // No luminaire parameter is given, yet the arrangement must use the one product in the
        // drawing. Exception is appended to the message so that a failure shows its cause.
        var layout = d.Run("autolayout");
        Assert.True(layout.Success, layout.Status + layout.Exception);

        var arrangement = Assert.Single(d.All<Arrangement>());
        Assert.Equal(product.Id, arrangement.Settings.ProductDefinitionId);
        Assert.Equal(room.Id, arrangement.Settings.RoomId);
        var luminaires = arrangement.GetInstances().OfType<ProductInsert>().ToArray();
        // Every placed luminaire's base point must fall inside the room's outline in plan.
        Assert.All(luminaires, l => Assert.True(room.IsPointInside2D(l.Basepoint)));
        // The lumen method's count (5 x 3 for 30 fc), on its spacing.
        var lumen = LumenMethod.LumenMethod.Calculate(room, product, new LumenMethod.Configuration());
        Assert.Equal(lumen.layout.FixtureCount, luminaires.Length);
        // The distinct X values, rounded to six places and sorted, are the columns in order. The
        // gap between the first two must equal the lumen method's X spacing, so the layout needs
        // at least two columns.
        var xs = luminaires.Select(l => Math.Round(l.Basepoint.X, 6)).Distinct().Order().ToArray();
        Assert.Equal(lumen.layout.XFixtureOCSpacing, xs[1] - xs[0], 5);
        // A floor grid comes with the layout, for the target illuminance.
        var grid = Assert.Single(d.All<CalcGrid>());
        Assert.Equal(room.Id, grid.ParentRegionId);
    }

    [Fact]
    public async Task The_auto_layout_lays_out_the_type_its_Add_loads()
    {
        var d = new Designer();
        d.Run("createroomrectangular", null, (0, 0), (30, 20));
        var room = Assert.Single(d.All<UserRegion>());
        var first = d.Drawing.AddProduct(new ProductFiles(d.WriteIes()));
        // A second photometric file goes in a fresh temporary folder: the text T1 becomes T2 and
        // another line is rewritten, so that it loads as a separate product.
        var added = Path.Combine(Directory.CreateTempSubdirectory().FullName, "t2.ies");
        File.WriteAllText(added, Designer.Ies.Replace("T1", "T2").Replace("1 3000 1 5", "1 6000 2 5"));

        d.Select(room.Id);
        // Autolayout starts without a luminaire parameter. The add-luminaire button in its
        // properties is clicked and the file is chosen; FileSelected must accept it before
        // StepCompleted ends the step.
        d.Drawing.StartCommand("autolayout", null);
        ((AutoLayoutProps)d.Drawing.ActiveCommandProperties).AddNewLuminiare.OnClick();
        Assert.True(await d.Drawing.FileSelected(added));
        d.Drawing.StepCompleted();

        // The product that is not the first is the one the file added, and the arrangement must
        // use it rather than the product already in the drawing.
        var second = Assert.Single(d.All<BaseProductDefinition>(), p => p.Id != first.Id);
        Assert.Equal(second.Id, Assert.Single(d.All<Arrangement>()).Settings.ProductDefinitionId);
    }

    [Fact]
    public void The_auto_layout_lays_out_the_product_clicked_in_the_list()
    {
        var d = new Designer();
        d.Run("createroomrectangular", null, (0, 0), (30, 20));
        var room = Assert.Single(d.All<UserRegion>());
        var clicked = d.Drawing.AddProduct(new ProductFiles(d.WriteIes()));
        // A second product is added so that the layout has a real choice and must follow the
        // luminaire parameter.
        d.Drawing.AddProduct(new ProductFiles(d.WriteIes()));

        // The luminaires panel's click after "Auto Layout" (LuminairesViewModel.ProductSelected).
        d.Select(room.Id);
        var layout = d.Run("autolayout", new Dictionary<string, object> { ["luminaire"] = clicked.Id });
        Assert.True(layout.Success, layout.Status);
        Assert.Equal(clicked.Id, Assert.Single(d.All<Arrangement>()).Settings.ProductDefinitionId);
    }

    [Fact]
    public void Erase_removes_the_selection_and_explode_frees_an_arrangements_luminaires()
    {
        var d = new Designer();
        var product = d.Drawing.AddProduct(new ProductFiles(d.WriteIes()));
        var parameters = new Dictionary<string, object> { ["luminaire"] = product.Id };
        // The same three points as in the first test give an arrangement of nine luminaires.
        d.Run("placearrangement", parameters, (0, 0), (20, 0), (20, 10));
        var arrangement = Assert.Single(d.All<Arrangement>());

        d.Select(arrangement.Id);
        // Exploding the selected arrangement removes it and leaves its nine luminaires as separate
        // inserts, each still of the same product.
        var exploded = d.Run("explode");
        Assert.True(exploded.Success, exploded.Status);
        Assert.Empty(d.All<Arrangement>());
        var inserts = d.All<ProductInsert>();
        Assert.Equal(9, inserts.Length);
        Assert.All(inserts, i => Assert.Equal(product.Id, i.ProductDefinitionId));

        // Select takes several Ids. Erasing the two chosen inserts leaves 7, and one undo brings
        // both back, giving 9.
        d.Select(inserts[0].Id, inserts[1].Id);
        var erased = d.Run("erase");
        Assert.True(erased.Success, erased.Status);
        Assert.Equal(7, d.All<ProductInsert>().Length);
        d.Run("undo");
        Assert.Equal(9, d.All<ProductInsert>().Length);
    }

    [Fact]
    public void A_photometric_file_that_does_not_parse_adds_no_product()
    {
        var d = new Designer();
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "bad.ies");
        File.WriteAllText(path, "not photometry");

        // A file that is not photometry makes AddProduct throw, and no product definition is left
        // behind.
        Assert.ThrowsAny<Exception>(() => d.Drawing.AddProduct(new ProductFiles(path)));
        Assert.Empty(d.All<BaseProductDefinition>());
    }

    [Fact]
    public void A_luminaire_placed_in_a_room_makes_every_calculated_grid_there_stale()
    {
        var d = new Designer();
        d.Run("createroomrectangular", null, (0, 0), (20, 10));
        // The second room, from X 30 to 50, holds no grid; the grids spanning X 1 to 9 and 11 to
        // 19 both lie within the first room, which runs from 0 to 20.
        d.Run("createroomrectangular", null, (30, 0), (50, 10));
        d.Run("rectangularcalcgrid", null, (1, 1), (9, 9));
        d.Run("rectangularcalcgrid", null, (11, 1), (19, 9));
        var product = d.Drawing.AddProduct(new ProductFiles(d.WriteIes()));
        // Both grids, in the first room, hold current results.
        var calculated = new DomainData.Project.EntityChange();
        // Both grids are set to StaleClean and tracked on one change, which is committed once
        // before the check.
        foreach (var g in d.All<CalcGrid>())
        {
            g.SetAllScenesState(CalcGrid.CalculationState.StaleClean);
            calculated.TrackChanged(g);
        }
        d.Project.CommitChange(calculated);
        Assert.All(d.All<CalcGrid>(), g => Assert.Equal(CalcGrid.CalculationState.StaleClean, g.State));

        d.Drawing.StartCommand("placeluminaire", new Dictionary<string, object> { ["luminaire"] = product.Id });
        // A luminaire at (5,5), inside the first room, must turn each grid there from StaleClean
        // to StaleDirty.
        Assert.True(d.Drawing.PointSelected(Designer.At(5, 5)));
        d.Drawing.CancelCommand();

        Assert.All(d.All<CalcGrid>(), g => Assert.Equal(CalcGrid.CalculationState.StaleDirty, g.State));
    }

    [Fact]
    public void A_grid_side_edited_after_its_neighbour_moves_itself()
    {
        var d = new Designer();
        d.Run("rectangularcalcgrid", null, (0, 0), (10, 10));
        d.Select(Assert.Single(d.All<CalcGrid>()).Id);

        // The right side goes out to x = 25, then the bottom side, whose midpoint is now
        // (12.5, 0), goes down to y = -5.
        var edited = d.Run("editgrid", null, (10, 5), (25, 5), (12.5, 0), (12.5, -5));
        Assert.True(edited.Success, edited.Status);

        // Corners are read in plan, rounded to six places and sorted as tuples by X then Y, which
        // is the order of the expected list.
        var corners = Assert.Single(d.All<CalcGrid>()).Get3DVerticies(false).Select(v => (Math.Round(v.X, 6), Math.Round(v.Y, 6)));
        Assert.Equal([(0.0, -5.0), (0.0, 10.0), (25.0, -5.0), (25.0, 10.0)], corners.Order());
    }

    [Fact]
    public void An_arrangement_side_edited_after_its_neighbour_moves_itself()
    {
        var d = new Designer();
        var product = d.Drawing.AddProduct(new ProductFiles(d.WriteIes()));
        d.Run("placearrangement", new Dictionary<string, object> { ["luminaire"] = product.Id }, (0, 0), (20, 0), (20, 10));
        d.Select(Assert.Single(d.All<Arrangement>()).Id);

        // The right side goes out to x = 50, then the bottom side, whose midpoint is now
        // (25, 0), goes down to y = -5. The cursor passes each point before it is picked.
        d.Drawing.StartCommand("editarrangement", null);
        foreach (var (x, y) in new[] { (20.0, 5.0), (50.0, 5.0), (25.0, 0.0), (25.0, -5.0) })
        {
            d.Drawing.GetCurrentPreview(Designer.At(x, y));
            d.Drawing.PointSelected(Designer.At(x, y));
        }
        d.Drawing.StepCompleted();
        // Ended holds the results of finished commands, and [^1] is the latest one, here the edit
        // just completed.
        Assert.True(d.Ended[^1].Success, d.Ended[^1].Status);

        // The bottom side moved to Y -5 and the right side to X 50, so the outline's extremes show
        // that both edits took effect.
        var perimeter = Assert.Single(d.All<Arrangement>()).Perimeter;
        Assert.Equal(-5, perimeter.Min(v => v.Y), 6);
        Assert.Equal(50, perimeter.Max(v => v.X), 6);
    }

    [Fact]
    public void A_luminaire_chosen_in_the_properties_after_the_start_is_placed()
    {
        var d = new Designer();
        // The command starts with no luminaire, and the product is added only afterwards.
        d.Drawing.StartCommand("placeluminaire", null);
        var product = d.Drawing.AddProduct(new ProductFiles(d.WriteIes()));
        // The active properties are the luminaire placement type. The chosen Id is written into
        // them, and the object is set back on the drawing before any point is picked.
        var props = Assert.IsType<PlaceLuminaireProps>(d.Drawing.ActiveCommandProperties);
        props.ProductDefinitionId = product.Id;
        d.Drawing.ActiveCommandProperties = props;

        d.Drawing.PointSelected(Designer.At(5, 5));
        d.Drawing.CancelCommand();
        Assert.Equal(product.Id, Assert.Single(d.All<ProductInsert>()).ProductDefinitionId);
    }

    [Theory]
    [InlineData("placearrangement")]
    [InlineData("placearrangementarc")]
    [InlineData("placearrangementpath")]
    public void An_arrangement_of_a_luminaire_chosen_in_the_properties_after_the_start_is_placed(string command)
    {
        var d = new Designer();
        d.Drawing.StartCommand(command, null);
        var product = d.Drawing.AddProduct(new ProductFiles(d.WriteIes()));
        // Each of the three commands exposes properties that are, or derive from, the luminaire
        // placement properties, so the same choice path serves all of them.
        var props = Assert.IsAssignableFrom<PlaceLuminaireProps>(d.Drawing.ActiveCommandProperties);
        props.ProductDefinitionId = product.Id;
        d.Drawing.ActiveCommandProperties = props;

        d.Drawing.PointSelected(Designer.At(0, 0));
        d.Drawing.PointSelected(Designer.At(20, 0));
        d.Drawing.PointSelected(Designer.At(20, 10));
        // If no command has ended after the three points, StepCompleted finishes it, so that
        // commands that end on their own and those that wait are both covered.
        if (d.Ended.Count == 0) d.Drawing.StepCompleted();
        Assert.True(d.Ended[^1].Success, d.Ended[^1].Status);
        // The arrangement's Source must be an insert of the product chosen after the start.
        Assert.Equal(product.Id, Assert.IsType<ProductInsert>(Assert.Single(d.All<Arrangement>()).Source).ProductDefinitionId);
    }

    // A 20 x 20 horizontal face at height z in the designer's drawing, facing up or down.
    static Mesh Face(Designer d, double z = 0, bool up = true)
    {
        // The four corners run counter-clockwise seen from above. An up face keeps that winding
        // with normal +Z; a down face reverses each triangle's winding and takes normal -Z.
        var face = new Mesh(d.Drawing.DrawingId)
        {
            Vertices = [new(0, 0, z), new(20, 0, z), new(20, 20, z), new(0, 20, z)],
            Normals = [new(0, 0, up ? 1 : -1)],
            Indices = up ? [0, 1, 2, 0, 2, 3] : [0, 2, 1, 0, 3, 2],
        };
        var change = new EntityChange();
        change.TrackAdded(face);
        d.Project.CommitChange(change);
        return face;
    }

    /// <summary>
    /// Builds a pick straight down onto the given mesh at (x, y): the point at height 0, one 100
    /// above it, the -Z direction, and only the floor's Id.
    /// </summary>
    static RawPickData OnFloor(Mesh floor, double x, double y) =>
        new(new XYZ(x, y, 0), new XYZ(x, y, 100), new XYZ(0, 0, -1), [floor.Id], 100);

    // The placed luminaire's symbol as drawn: its polygons keep their own, opaque colours.
    static void AssertOpaque(ProductInsert placed)
    {
        var polygons = placed.BlockDefinition.Symbol.OfType<Polygon>().ToArray();
        // NotEmpty stops the colour check from passing on a symbol with no polygons; every
        // polygon's alpha must then be 255.
        Assert.NotEmpty(polygons);
        Assert.All(polygons, p => Assert.Equal(255, p.Color.A));
    }

    [Fact]
    public async Task A_luminaire_placed_on_any_surface_after_its_preview_keeps_its_symbol_colours()
    {
        var d = new Designer();
        var floor = Face(d);

        d.Drawing.StartCommand("placeluminaireonany");
        Assert.True(await d.Drawing.FileSelected(d.WriteIes()));
        // The file is chosen after the command starts, and the preview at (5,5) must already hold
        // a block insert before the same point is picked.
        Assert.Contains(d.Drawing.GetCurrentPreview(OnFloor(floor, 5, 5)).Entities, e => e is BlockInsert);
        d.Drawing.PointSelected(OnFloor(floor, 5, 5));
        d.Drawing.CancelCommand();

        AssertOpaque(Assert.Single(d.All<ProductInsert>()));
    }

    [Fact]
    public async Task A_luminaire_placed_on_a_surface_after_its_preview_keeps_its_symbol_colours()
    {
        var d = new Designer();
        var floor = Face(d);

        d.Drawing.StartCommand("placeluminaireonsurface");
        Assert.True(await d.Drawing.FileSelected(d.WriteIes()));
        // The surface command takes the file first, then the selected floor once StepCompleted
        // confirms the selection, and only then previews and picks.
        d.Select(floor.Id);
        d.Drawing.StepCompleted();
        Assert.Contains(d.Drawing.GetCurrentPreview(OnFloor(floor, 5, 5)).Entities, e => e is BlockInsert);
        d.Drawing.PointSelected(OnFloor(floor, 5, 5));
        d.Drawing.CancelCommand();

        AssertOpaque(Assert.Single(d.All<ProductInsert>()));
    }

    [Fact]
    public async Task A_luminaire_centered_after_its_preview_keeps_its_symbol_colours()
    {
        var d = new Designer();

        d.Drawing.StartCommand("placeluminairecentered");
        Assert.True(await d.Drawing.FileSelected(d.WriteIes()));
        d.Drawing.PointSelected(Designer.At(0, 0));
        // After the first pick, the preview at the second point must show the block before that
        // point is picked and the luminaire placed.
        Assert.Contains(d.Drawing.GetCurrentPreview(Designer.At(10, 0)).Entities, e => e is BlockInsert);
        d.Drawing.PointSelected(Designer.At(10, 0));

        AssertOpaque(Assert.Single(d.All<ProductInsert>()));
    }

    [Fact]
    public void A_luminaire_low_in_a_room_is_suspended_to_the_ceiling_above_it()
    {
        // A room with its floor slab from -1 to 0 and its ceiling at 9; the luminaire stands at
        // 0.5, nearer to the slab's underside than to the ceiling.
        var d = new Designer();
        Face(d, 0, up: true);
        Face(d, -1, up: false);
        Face(d, 9, up: false);
        var product = d.Drawing.AddProduct(new ProductFiles(d.WriteIes()));
        // The luminaire is committed directly with the product's symbol and Id, at Z 0.5, between
        // the floor face and the ceiling face.
        var luminaire = new ProductInsert(d.Drawing.DrawingId) { Basepoint = new XYZ(5, 5, 0.5), BlockDefinition = product.Symbol, ProductDefinitionId = product.Id };
        var change = new EntityChange();
        change.TrackAdded(luminaire);
        d.Project.CommitChange(change);

        d.Select(luminaire.Id);
        var suspended = d.Run("suspendtoceiling");

        Assert.True(suspended.Success, suspended.Status);
        // It ends at Z 9, the down-facing face above it, and not the down-facing face at -1 below
        // it.
        Assert.Equal(9, Assert.Single(d.All<ProductInsert>()).Basepoint.Z, 6);
    }

    [Fact]
    public void A_room_whose_outline_crosses_itself_is_not_reported_converted()
    {
        // An imported room 3 high whose floor outline crosses itself, which a user room cannot take.
        var d = new Designer();
        // The edges (0,0)-(10,10) and (10,0)-(0,10) cross at (5,5), so the outline is a bow-tie.
        XYZ[] outline = [new(0, 0, 0), new(10, 10, 0), new(10, 0, 0), new(0, 10, 0), new(0, 0, 0)];
        var room = new Region("Office", d.Drawing.DrawingId);
        // The lower face faces down and carries the outline as its edge; the second face is the
        // same outline raised by 3 and faces up.
        room.AddFace(new Mesh(d.Drawing.DrawingId) { Vertices = outline, Normals = [new(0, 0, -1)], EdgeSegments = [new Edge(outline)] });
        room.AddFace(new Mesh(d.Drawing.DrawingId) { Vertices = [.. outline.Select(v => v + new XYZ(0, 0, 3))], Normals = [new(0, 0, 1)] });
        var change = new EntityChange();
        change.TrackAdded(room);
        d.Project.CommitChange(change);

        d.Select(room.Id);
        var converted = d.Run("createroomexisting");

        // The conversion must fail, add no user room and leave the imported region in place.
        Assert.False(converted.Success, converted.Status);
        Assert.Empty(d.All<UserRegion>());
        Assert.Single(d.All<Region>());
    }
}

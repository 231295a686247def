/*
 * Checks how saved hotkeys merge with the defaults, how clashing and reserved keys are found, and
 * how LargestRectangleFinder splits an L-shaped outline into rectangles.
 */
using DomainData.DrawingEntity;
using DomainLogic.Services;

namespace DomainLogic.Tests;

public class RuleTests
{
    /// <summary>
    /// Builds a binding of a command to a key, without Ctrl unless it is asked for.
    /// </summary>
    static HotKey Key(string command, string key, bool ctrl = false) => new() { CommandName = command, Key = key, CtrlPressed = ctrl };

    [Fact]
    public void Saved_hotkeys_replace_the_defaults_of_their_command_and_conflicts_are_found()
    {
        var defaults = new List<HotKey> { Key("move", "m"), Key("copy", "c"), Key("erase", "Delete") };
        var saved = new List<HotKey> { Key("copy", "x"), Key("copy", "C", ctrl: true), Key("gone", "g") };

        // The defaults bind move to m, copy to c and erase to Delete, while the saved list rebinds
        // copy twice and names a command that has no default.
        var merged = HotKeySettingsService.MergeWithDefaults(saved, defaults);

        // Both saved bindings of "copy" replace its default; a command with no default is dropped.
        Assert.Equal(["m", "x", "C", "Delete"], merged.Select(h => h.Key));
        Assert.DoesNotContain(merged, h => h.CommandName == "gone");

        // Two commands on the same key (case and command name do not matter) conflict; both lose it.
        merged.Add(Key("mirror", "M"));
        // Adding mirror on M clashes with move on m, and the single conflict group lists them in
        // list order.
        var conflict = Assert.Single(HotKeySettingsService.GetConflicts(merged));
        Assert.Equal(["move", "mirror"], conflict.Select(h => h.CommandName));
        // Once conflicts are removed, no binding on m or M remains.
        Assert.DoesNotContain(HotKeySettingsService.RemoveConflicts(merged), h => h.Key.Equals("m", StringComparison.OrdinalIgnoreCase));

        // x already belongs to copy, so binding distance to it fails, while copy keeping x passes;
        // ESCAPE is reserved.
        Assert.False(HotKeySettingsService.Validate(Key("distance", "x"), merged));
        Assert.True(HotKeySettingsService.Validate(Key("copy", "x"), merged));
        Assert.True(HotKeySettingsService.IsReserved(Key("copy", "ESCAPE")));
    }

    [Fact]
    public void An_L_shaped_room_splits_into_two_rectangles_covering_it()
    {
        // 10 x 4 along X plus 4 x 6 going up from its left end: 40 + 24 = 64.
        List<XY> room = [new(0, 0), new(10, 0), new(10, 4), new(4, 4), new(4, 10), new(0, 10)];
        var finder = new LargestRectangleFinder();

        var rectangles = finder.FindLargestRectangles(room);

        Assert.Equal(64, finder.TotalArea, 6);
        Assert.Equal(finder.TotalArea, finder.CoveredArea, 6);
        Assert.Equal(2, rectangles.Count);
        // The first rectangle is the 10 by 4 part with area 40, the larger of the two pieces.
        Assert.Equal(40, rectangles[0].Width * rectangles[0].Height, 6);
        // Every corner stays within the room's 0 to 10 extents, with 1e-6 allowed for rounding.
        foreach (var corner in rectangles.SelectMany(r => r.GetWorldCorners()))
        {
            Assert.InRange(corner.X, -1e-6, 10 + 1e-6);
            Assert.InRange(corner.Y, -1e-6, 10 + 1e-6);
        }
    }
}

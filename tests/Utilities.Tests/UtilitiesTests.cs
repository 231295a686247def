/*
 * Checks helpers from Utilities. Copy must duplicate an object graph that contains a parent
 * back-reference. CompoundStringCompare must order digit runs by value and fall back to plain text
 * on ties. The alphabetic column-number conversion must work in both directions. FileHelper must
 * move a directory tree, report locked or missing files, and write IES data under a redirected
 * data folder. Each disk test works in its own temp location and deletes it in a finally block.
 */
using Utilities.IO;
using Utilities.Strings;

namespace Utilities.Tests;

public class UtilitiesTests
{
    /// <summary>
    /// Parent points back to the root, which makes the graph cyclic; the copy must handle that
    /// cycle.
    /// </summary>
    private class Node
    {
        public string Name { get; set; }
        public List<Node> Children { get; set; } = new();
        public Node Parent { get; set; }
    }

    [Fact]
    public void Copy_DuplicatesNestedObjects()
    {
        var root = new Node { Name = "root" };
        var child = new Node { Name = "child", Parent = root };
        root.Children.Add(child);

        var copy = root.Copy();
        copy.Children[0].Name = "changed";

        Assert.NotSame(root, copy);
        Assert.NotSame(child, copy.Children[0]);
        // The copied child's Parent is the copied root, not the original, so references inside the
        // graph are remapped.
        Assert.Same(copy, copy.Children[0].Parent);
        Assert.Equal("child", child.Name);
    }

    [Fact]
    public void CompoundStringCompare_SortsNumbersByValue()
    {
        var sorted = new[] { "File10", "File2", null, "2x", "File1" }.OrderBy(x => x, new CompoundStringCompare()).ToArray();

        // null first, a digit run before a letter run, then numbers by value.
        Assert.Equal(new[] { null, "2x", "File1", "File2", "File10" }, sorted);
    }

    [Fact]
    public void CompoundStringCompare_TiedRunsFallBackToText()
    {
        var compare = new CompoundStringCompare();
        // "a01" and "a1" have equal numeric runs, so a nonzero result can only come from the text
        // fallback.
        Assert.NotEqual(0, compare.Compare("a01", "a1"));
        Assert.Equal(0, compare.Compare("a1", "a1"));
    }

    [Fact]
    public void ConvertInttoAlpha_IsExtensionAndRoundTrips()
    {
        // Letters count in base 26 with no zero digit: 26 is "Z", 27 is "AA", 28 is "AB", and 0
        // gives an empty string.
        Assert.Equal("AB", 28.ConvertInttoAlpha());
        Assert.Equal("Z", 26.ConvertInttoAlpha());
        Assert.Equal("", 0.ConvertInttoAlpha());
        // Lower-case input is accepted ("ab" gives 28), and any non-letter makes the whole result
        // -1.
        Assert.Equal(28, StringUtils.ConvertFromAlpha("ab"));
        Assert.Equal(-1, StringUtils.ConvertFromAlpha("A1"));
    }

    [Fact]
    public void MoveDirectory_MovesTreeAndReplacesExistingFiles()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var source = Path.Combine(root, "src");
            var target = Path.Combine(root, "dst");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "new");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");
            Directory.CreateDirectory(target);
            // The existing "old" file in the target is there to show that a moved file replaces
            // it.
            File.WriteAllText(Path.Combine(target, "a.txt"), "old");

            FileHelper.MoveDirectory(source, target);

            Assert.False(Directory.Exists(source));
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void IsFileLocked_TrueWhileOpenedExclusively()
    {
        var file = Path.GetTempFileName();
        try
        {
            Assert.False(FileHelper.IsFileLocked(file));
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.True(FileHelper.IsFileLocked(file));
            }
            // A path that does not exist is also reported as locked.
            Assert.True(FileHelper.IsFileLocked(file + ".missing"));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void WriteIesDataToFile_DropsPathCharactersAndEndOfFileByte()
    {
        var dataHome = Directory.CreateTempSubdirectory().FullName;
        var saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The previous value is saved so the finally block can restore this process-wide variable
        // for other tests.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        try
        {
            // The slash in the name is dropped to give "CAT12.ies", and the assertion below shows
            // the last of the three bytes is not written.
            var path = FileHelper.WriteIesDataToFile(new byte[] { 65, 66, 26 }, "CAT/12");

            Assert.Equal("CAT12.ies", Path.GetFileName(path));
            Assert.StartsWith(dataHome, path);
            Assert.Equal(new byte[] { 65, 66 }, File.ReadAllBytes(path));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
            Directory.Delete(dataHome, true);
        }
    }
}

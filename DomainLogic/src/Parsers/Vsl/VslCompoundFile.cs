/*
 * Resolves slash- or backslash-separated paths inside a compound file to their stream data.
 * OpenRead builds the reader from a file name, and TryOpenStream walks from the root storage one
 * segment at a time, returning null instead of throwing when a part is missing or of the wrong
 * kind.
 */
using DomainLogic.Parsers.Vsl.Mcdf;

namespace DomainLogic.Parsers.Vsl;

internal sealed class VslCompoundFile : IDisposable
{
    private readonly CompoundFileReader reader;

    private VslCompoundFile(CompoundFileReader reader)
    {
        this.reader = reader;
    }

    public static VslCompoundFile OpenRead(string fileName)
    {
        return new(CompoundFileReader.Open(fileName));
    }

    public Stream? TryOpenStream(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        string[] segments = SplitPath(path);
        // A path made only of separators, such as "//", splits into no segments.
        if (segments.Length == 0)
        {
            return null;
        }

        DirectoryEntry? current = reader.Root;
        if (current == null)
        {
            return null;
        }

        // Every segment but the last must name a storage; for "a/b/c", a and b are walked and c
        // must be a stream.
        for (int i = 0; i < segments.Length - 1; i++)
        {
            current = reader.TryFindChild(current, segments[i]);
            if (current == null || (current.Type != CfbObjectType.Storage && current.Type != CfbObjectType.RootStorage))
            {
                return null;
            }
        }

        DirectoryEntry? target = reader.TryFindChild(current, segments[^1]);
        if (target == null || target.Type != CfbObjectType.Stream)
        {
            return null;
        }

        return reader.OpenStreamData(target);
    }

    public void Dispose()
    {
    }

    private static string[] SplitPath(string path)
    {
        // Either separator works; segments are trimmed and empty ones dropped, so "/a// b " yields
        // "a" and "b".
        return path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}

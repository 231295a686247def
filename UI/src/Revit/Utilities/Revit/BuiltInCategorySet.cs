using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Revit.Utilities.Revit;

/// <summary>
/// Project information gathered from several sources (for example a cached set and the open document's
/// Project Information); a value is read from the first source that has it.
/// </summary>
public sealed class BuiltInCategorySet : ProjectInfo
{
    private readonly List<ProjectInfo> sources = new();

    public BuiltInCategorySet(IEnumerable<ProjectInfo> sources)
    {
        this.sources.AddRange(sources.Where(s => s != null));
        Name = this.sources.Select(s => s.Name).FirstOrDefault(n => !string.IsNullOrEmpty(n)) ?? Name;
    }

    public IReadOnlyList<ProjectInfo> Sources => sources;

    /// <summary>A new set holding this set's sources followed by <paramref name="info" />.</summary>
    public BuiltInCategorySet Concat(ProjectInfo info) => new(sources.Append(info));
}

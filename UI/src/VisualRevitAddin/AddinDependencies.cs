using Microsoft.Extensions.Logging;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace VisualRevitAddin
{
    /// <summary>
    /// Keeps Visual's own dependencies apart from foreign copies of the same assemblies loaded
    /// into the shared host process.
    ///
    /// At startup the separately shipped styling assemblies are bound and every loaded copy of
    /// them is compared against Visual's folder; a copy from anywhere else is a conflict and
    /// Visual does not start. Requests for Visual's own dependencies made from Visual's folder
    /// are answered with the copy in that folder, and copies of the styling assemblies that
    /// appear later from elsewhere are logged.
    /// </summary>
    internal static class AddinDependencies
    {
        /// <summary>Only the dependencies this add-in carries and alone may bind.</summary>
        private static readonly HashSet<string> ResolvableNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "UI.SceneSelectorDropdown",
            "UI.VisualLighting",
            "Utilities",
            "VisualRevitAddin",
            "Warp.BridgeCore",
            "Warp.Export",
            "Warp.Import",
            "WPF.Styling",
            "WPF.Styling.Abstractions",
        };

        /// <summary>
        /// The styling assemblies Visual ships in its own folder. Any loaded copy of them that
        /// does not come from that folder is a conflict.
        /// </summary>
        private static readonly string[] SeparatelyShippedNames = { "WPF.Styling", "WPF.Styling.Abstractions" };

        /// <summary>Where this assembly itself was loaded from; null when it has no location.</summary>
        private static readonly string? AddinDirectory = GetAddinDirectory();

        /// <summary>
        /// The logger used once it is available; until then messages go to the startup log.
        /// </summary>
        public static ILogger? Logger { get; set; }

        /// <summary>
        /// Which copies of the separately shipped assemblies were loaded from somewhere other than
        /// the add-in's folder. An empty result is the all-clear; every conflict is logged at
        /// critical level.
        /// </summary>
        public static IReadOnlyList<DependencyConflict> FindConflicts()
        {
            if (AddinDirectory is null)
                throw new InvalidOperationException("VisualRevitAddin.dll has no file location.");

            // This checks that the files in the folder carry the expected names before anything is
            // bound. A missing or unreadable file throws from here.
            foreach (var name in SeparatelyShippedNames)
            {
                var expectedPath = Path.Combine(AddinDirectory, name + ".dll");
                // Reading identity only, never code.
                var identity = AssemblyName.GetAssemblyName(expectedPath);
                if (!string.Equals(identity.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    throw new FileLoadException(
                        $"Expected {name}, but found {identity.FullName}.",
                        expectedPath);
                }
            }

            // Bind first, so that a failure to bind can be told apart from a foreign copy being loaded.
            Exception? bindFailure = null;
            // Only the exception is kept here. Conflicts are still examined, so a bind that failed
            // because of a foreign copy gets reported as a conflict.
            try { BindSeparatelyShipped(); }
            catch (Exception ex) { bindFailure = ex; }

            var conflicts = FindConflicts(
                AddinDirectory,
                SeparatelyShippedNames,
                AppDomain.CurrentDomain.GetAssemblies().Select(LoadedCopy.From));


            // A bind failure with no foreign copy means Visual's own files are at fault, so it is
            // thrown. A bind failure alongside conflicts is attached to each conflict's log entry
            // below and not thrown.
            if (bindFailure is not null && conflicts.Count == 0)
            {
                // Not a foreign copy: Visual's own styling dependency does not bind at all.
                throw new FileLoadException(
                    $"Visual dependencies could not bind from {AddinDirectory}.", bindFailure);
            }

            foreach (var conflict in conflicts)
            {
                Log(LogLevel.Critical, bindFailure,
                    "Visual dependency conflict: a copy of {AssemblyName} that is not Visual's is loaded. Expected only {ExpectedPath} ({ExpectedVersion}). Loaded: {LoadedCopies}. Visual will not start this session",
                    conflict.Name, conflict.ExpectedPath, FileVersion(conflict.ExpectedPath),
                    string.Join("; ", conflict.Copies.Select(copy => copy.ToString())));
            }

            return conflicts;
        }

        /// <summary>
        /// For each name, all loaded copies of it when at least one of them is not the file in
        /// the add-in's folder. A copy without a file location never counts as Visual's;
        /// an empty result is the all-clear.
        /// </summary>
        internal static IReadOnlyList<DependencyConflict> FindConflicts(
            string addinDirectory, IEnumerable<string> names, IEnumerable<LoadedCopy> loaded)
        {
            // The loaded copies are materialised once, because they are scanned once per name.
            var copies = loaded.ToList();
            var conflicts = new List<DependencyConflict>();
            foreach (var name in names)
            {
                var expectedPath = Path.Combine(addinDirectory, name + ".dll");
                var sameName = copies
                    .Where(copy => string.Equals(copy.Name, name, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // A name with no loaded copy yields no conflict, because Any over an empty list is
                // false. When a name has any foreign copy, every copy is listed, including
                // Visual's own. For example, with the folder C:\Visual, copies
                // C:\Visual\WPF.Styling.dll and C:\Other\WPF.Styling.dll give one conflict holding
                // both.
                if (sameName.Any(copy => !IsFile(copy.Location, expectedPath)))
                    conflicts.Add(new DependencyConflict(name, expectedPath, sameName));
            }
            return conflicts;
        }

        /// <summary>
        /// Visual's copy of a dependency, for a request that the host cannot meet.
        ///
        /// Only for our own assemblies requested from our own folder and from our own load
        /// context. Anything else fails exactly as it would have failed without this method.
        /// A loaded copy whose location or identity disagrees with the requested file is refused.
        /// </summary>
        public static Assembly? Resolve(object? sender, ResolveEventArgs args)
        {
            AssemblyName requested;
            // Resolve must not throw for a malformed name. It returns null so the host's own
            // failure stands.
            try { requested = new AssemblyName(args.Name); }
            catch (ArgumentException) { return null; }
            catch (FileLoadException) { return null; }

            var name = requested.Name;
            if (string.IsNullOrEmpty(name) || !ResolvableNames.Contains(name) || AddinDirectory is null)
                return null;

            // Own request only.
            var requesting = args.RequestingAssembly;
            // A request with no known requesting assembly is left to the host, as is any request
            // coming from outside the add-in's folder.
            if (requesting is null || !IsInAddinDirectory(requesting!))
                return null;

            var expectedPath = Path.Combine(AddinDirectory, name + ".dll");
            // A missing file returns null, so the request fails as it would have without this
            // handler.
            if (!File.Exists(expectedPath))
                return null;

            try
            {
                // Reading identity only, never code.
                var identity = AssemblyName.GetAssemblyName(expectedPath);
                if (!MatchesIdentity(requested, identity))
                {
                    Log(LogLevel.Error, null,
                        "Visual dependency identity mismatch: {RequestedName} requested by {RequestingAssembly}, but {ExpectedPath} contains {FileIdentity}",
                        args.Name, requesting.FullName, expectedPath, identity.FullName);
                    return null;
                }

                // Load only into this add-in's own context, and only for a caller in that context.
                var context = AssemblyLoadContext.GetLoadContext(typeof(AddinDependencies).Assembly)!;
                // The caller must share this assembly's load context, so the dependency never
                // lands in a context the caller cannot see.
                if (!ReferenceEquals(AssemblyLoadContext.GetLoadContext(requesting!), context))
                    return null;

                var loaded = context.LoadFromAssemblyPath(expectedPath);
                // LoadFromAssemblyPath can hand back a copy already loaded from another path. That
                // copy is refused unless both its location and its identity match the requested
                // file.
                if (IsFile(SafeLocation(loaded), expectedPath) && MatchesIdentity(requested, loaded.GetName()))
                    return loaded;

                Log(LogLevel.Error, null,
                    "Visual dependency conflict: loading {ExpectedPath} returned the copy already loaded from {LoadedPath} ({LoadedVersion}). Refusing it for request {RequestedName} from {RequestingAssembly}",
                    expectedPath, SafeLocation(loaded), loaded.GetName().Version?.ToString(),
                    args.Name, requesting?.FullName);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, ex,
                    "Visual dependency failed to load from {ExpectedPath} for request {RequestedName} from {RequestingAssembly}",
                    expectedPath, args.Name, requesting?.FullName);
            }

            return null;
        }

        /// <summary>
        /// Called whenever anything new is loaded into the process.
        ///
        /// A copy of a separately shipped assembly that arrives after startup from anywhere but
        /// Visual's folder is only reported.
        /// </summary>
        public static void OnAssemblyLoad(object? sender, AssemblyLoadEventArgs args)
        {
            try
            {
                var assembly = args.LoadedAssembly;
                var name = assembly.GetName().Name;
                // An assembly with no name does not match any separately shipped name and is
                // ignored.
                if (AddinDirectory is null
                    || !SeparatelyShippedNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    return;
                }

                var location = SafeLocation(assembly);
                var expectedPath = Path.Combine(AddinDirectory, name + ".dll");
                if (IsFile(location, expectedPath))
                    return;

                Log(LogLevel.Warning, null,
                    "Visual dependency conflict after startup: another copy of {AssemblyName} loaded from {LoadedPath} ({LoadedVersion}). Visual's copy is {ExpectedPath}. Visual styling may fail from here on",
                    name, location.Length == 0 ? "(memory)" : location,
                    assembly.GetName().Version?.ToString(), expectedPath);
            }
            catch (Exception ex)
            {
                // Exceptions must not escape a load event. They go straight to the startup log.
                StartupLog.Write(LogLevel.Error, ex,
                    "Could not inspect an assembly loaded after Visual startup");
            }
        }

        /// <summary>
        /// Binds the separately shipped assemblies, so that a failure surfaces here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Assembly?[] BindSeparatelyShipped() =>
        [
            typeof(Wpf.Ui.Appearance.ApplicationTheme).Assembly,
            typeof(Wpf.Ui.Abstractions.NavigationException).Assembly,
        ];

        private static bool MatchesIdentity(AssemblyName requested, AssemblyName actual)
        {
            if (!string.Equals(requested.Name, actual.Name, StringComparison.OrdinalIgnoreCase))
                return false;
            // A request without a version accepts any version. With a version, it must match
            // exactly.
            if (requested.Version is not null && requested.Version != actual.Version)
                return false;

            // A missing culture counts as an empty one, and so does a missing public key token, so
            // unsigned and neutral names compare equal.
            return string.Equals(requested.CultureName ?? string.Empty,
                    actual.CultureName ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && ((requested.GetPublicKeyToken() ?? Array.Empty<byte>())
                    .AsSpan().SequenceEqual(actual.GetPublicKeyToken() ?? Array.Empty<byte>()));
        }

        /// <summary>
        /// Whether <paramref name="assembly"/> is loaded from this add-in's own folder.
        /// Case-insensitive.
        /// </summary>
        private static bool IsInAddinDirectory(Assembly assembly)
        {
            var location = SafeLocation(assembly);
            // An assembly with no location is never in the add-in's folder.
            return location.Length > 0 && IsFile(Path.GetDirectoryName(location), AddinDirectory!);
        }

        private static bool IsFile(string? path, string expectedPath)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            try
            {
                // Trailing separators are trimmed so that "C:\Visual\" and "C:\Visual" count as
                // the same path. The comparison ignores case, and a path that cannot be resolved
                // is never a match.
                return string.Equals(
                    Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar),
                    Path.GetFullPath(expectedPath).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// No file location is normal, not exceptional: any dynamic assembly, or one loaded
        /// from memory. A property that cannot be read is treated as no location.
        /// </summary>
        internal static string SafeLocation(Assembly assembly)
        {
            // For a dynamic assembly, Location is never read, because reading it there throws.
            try { return assembly.IsDynamic ? string.Empty : assembly.Location ?? string.Empty; }
            catch (Exception) { return string.Empty; }
        }

        private static string? FileVersion(string path)
        {
            // This only supplies text for a log message. It returns a note instead of throwing.
            try { return File.Exists(path) ? AssemblyName.GetAssemblyName(path).Version?.ToString() : "file missing"; }
            catch (Exception ex) { return "unreadable: " + ex.Message; }
        }

        private static string? GetAddinDirectory()
        {
            var location = SafeLocation(typeof(AddinDependencies).Assembly);
            // Null here makes FindConflicts throw, and it makes Resolve and OnAssemblyLoad do
            // nothing.
            return location.Length == 0 ? null : Path.GetDirectoryName(location);
        }

        private static void Log(LogLevel level, Exception? exception, string template, params object?[] args)
        {
            var logger = Logger;
            // Until Logger is set, messages go to the startup log.
            if (logger is null)
                StartupLog.Write(level, exception, template, args);
            else
                logger.Log(level, exception, template, args);
        }
    }

    /// <summary>A loaded copy of one of our dependencies, reduced to what identity needs.</summary>
    internal sealed class LoadedCopy
    {
        public LoadedCopy(string name, string location, string? version)
        {
            Name = name;
            // A null location is stored as empty, so ToString and IsFile treat it as "no
            // location".
            Location = location ?? string.Empty;
            Version = version;
        }

        public string Name { get; }
        public string Location { get; }
        public string? Version { get; }

        public static LoadedCopy From(Assembly assembly)
        {
            var identity = assembly.GetName();
            return new LoadedCopy(identity.Name ?? string.Empty,
                AddinDependencies.SafeLocation(assembly), identity.Version?.ToString());
        }

        /// <summary>
        /// A missing version prints as empty parentheses, for example "C:\Other\WPF.Styling.dll
        /// ()".
        /// </summary>
        public override string ToString() =>
            (Location.Length == 0 ? "(memory)" : Location) + " (" + Version + ")";
    }

    /// <summary>A Visual dependency with loaded copies from somewhere other than Visual's folder.</summary>
    internal sealed class DependencyConflict
    {
        public DependencyConflict(string name, string expectedPath, IReadOnlyList<LoadedCopy> copies)
        {
            Name = name;
            ExpectedPath = expectedPath;
            Copies = copies;
        }

        public string Name { get; }
        public string ExpectedPath { get; }
        public IReadOnlyList<LoadedCopy> Copies { get; }
    }
}

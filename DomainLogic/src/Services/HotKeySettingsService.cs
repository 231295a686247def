/*
 * Keeps lists of hotkey bindings consistent. It rejects a small set of reserved key names
 * (compared ignoring case), merges saved bindings over defaults per command, finds and removes
 * bindings that compare equal, and checks a proposed binding against existing ones. Every method
 * is static, holds no state, and works only on the lists it is given. Conflict detection and
 * validation use HotKey's own equality.
 */
using System.Linq;

namespace DomainLogic.Services;

public static class HotKeySettingsService
{
    private static readonly System.Collections.Generic.HashSet<string> ReservedKeys =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "escape",
            "enter",
            "tab",
            "lwin",
            "rwin"
        };

    public static bool IsReserved(HotKey proposed)
    {
        return ReservedKeys.Contains(proposed.Key);
    }

    public static System.Collections.Generic.List<HotKey> MergeWithDefaults(
        System.Collections.Generic.List<HotKey> saved,
        System.Collections.Generic.List<HotKey> defaults)
    {
        // Saved bindings are grouped by command name, ignoring case, so a command with several
        // saved bindings carries all of them over.
        var savedByCommand = saved
            .GroupBy(h => h.CommandName, System.StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), System.StringComparer.OrdinalIgnoreCase);

        var result = new System.Collections.Generic.List<HotKey>();
        var mergedCommands = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        foreach (var def in defaults)
        {
            // Only commands named in defaults survive, so saved commands missing from defaults are
            // dropped. Example: defaults [Save, Open] and saved [save:Ctrl+S, save:F2] gives
            // [Ctrl+S, F2, default Open].
            if (savedByCommand.TryGetValue(def.CommandName, out var matches))
            {
                // If defaults list a command twice, this set keeps its saved matches from being
                // added a second time.
                if (mergedCommands.Add(def.CommandName))
                {
                    result.AddRange(matches);
                }
            }
            else
            {
                result.Add(def);
            }
        }

        return result;
    }

    public static System.Collections.Generic.List<System.Collections.Generic.List<HotKey>> GetConflicts(
        System.Collections.Generic.List<HotKey> hotkeys)
    {
        // Grouping by the HotKey itself relies on its Equals and GetHashCode, so equal bindings
        // land in one group.
        return hotkeys
            .GroupBy(h => h)
            .Where(g => g.Count() > 1)
            .Select(g => g.ToList())
            .ToList();
    }

    public static System.Collections.Generic.List<HotKey> RemoveConflicts(
        System.Collections.Generic.List<HotKey> hotkeys)
    {
        // Every member of a conflicting group is removed, not just the extra ones.
        var conflicting = new System.Collections.Generic.HashSet<HotKey>(
            GetConflicts(hotkeys).SelectMany(g => g));

        return hotkeys.Where(h => !conflicting.Contains(h)).ToList();
    }

    public static bool Validate(HotKey proposed, System.Collections.Generic.List<HotKey> existing)
    {
        if (string.IsNullOrWhiteSpace(proposed.Key))
        {
            return false;
        }

        // An equal binding under the same command (ignoring case) is allowed, so re-saving a
        // command's own binding passes.
        return !existing.Any(h =>
            !string.Equals(h.CommandName, proposed.CommandName, System.StringComparison.OrdinalIgnoreCase) &&
            h.Equals(proposed));
    }

    public static System.Collections.Generic.List<HotKey> ResetToDefaults(
        System.Collections.Generic.List<HotKey> defaults)
    {
        // Returns a new list, so callers can change it without altering the defaults list.
        return defaults.ToList();
    }
}

using System;
using System.Collections.Generic;
using DomainLogic.DesignCommands;
using Utilities;

namespace DomainLogic.Services;

public class HotKey
{
    // The name of the command that this hotkey will invoke
    public required string CommandName { get; init; }
    // The key that must be pressed to invoke the command (e.g. "Z" or "F1")
    public required string Key { get; init; }
    // Whether the shift key must be pressed to invoke the command
    public bool ShiftPressed { get; init; } = false;
    // Whether the control key must be pressed to invoke the command
    public bool CtrlPressed { get; init; } = false;
    // Whether the alt key must be pressed to invoke the command
    public bool AltPressed { get; init; } = false;

    /// <summary>
    /// CommandName is ignored, so two bindings are equal when they share a key and modifiers even
    /// if they point to different commands. Lookup depends on this.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj is not HotKey other)
        {
            return false;
        }
        return string.Equals(other.Key, Key, StringComparison.CurrentCultureIgnoreCase) &&
               other.ShiftPressed == ShiftPressed &&
               other.CtrlPressed == CtrlPressed &&
               other.AltPressed == AltPressed;
    }
    
    public override int GetHashCode() 
    {
        int hash = 17;
        // Key is upper-cased so the hash agrees with the case-insensitive Equals, where "z" and
        // "Z" are equal. A null Key throws here.
        hash = hash * 23 + Key.ToUpper().GetHashCode();
        hash = hash * 23 + ShiftPressed.GetHashCode();
        hash = hash * 23 + CtrlPressed.GetHashCode();
        hash = hash * 23 + AltPressed.GetHashCode();
        return hash;
    }
    
    /// <summary>
    /// Modifiers appear in the fixed order Ctrl, Shift, Alt, so Ctrl+Shift+Z reads the same
    /// regardless of the flag order.
    /// </summary>
    public override string ToString()
    {
        var components = new List<string>();
        if (CtrlPressed) components.Add("Ctrl");
        if (ShiftPressed) components.Add("Shift");
        if (AltPressed) components.Add("Alt");
        components.Add(Key.ToUpper()); // Add the main key last by convention
        return string.Join("+", components); // Join with plus separator and return as a single string
    }
}

internal class HotKeyController
{
    private readonly List<HotKey> _hotkeys;

    public HotKeyController(List<IDesignerCommand> cmds)
    {
        _hotkeys = [];
        foreach (var cmd in cmds)
        {
            // Hotkeys are collected in command registration order, which sets which command wins
            // when two commands share a binding.
            _hotkeys.AddRange(cmd.HotKeys);
        }
    }

    public HotKeyController(List<HotKey> hotkeys)
    {
        // Copying the list means later changes to the caller's list do not alter the bindings.
        _hotkeys = new List<HotKey>(hotkeys);
    }

    internal string GetCommandFromHotKey(string key, bool shift, bool ctrl, bool alt)
    {
        var testHotKey = new HotKey
        {
            CommandName = string.Empty,  // Not needed for comparison
            Key = key,
            ShiftPressed = shift,
            CtrlPressed = ctrl,
            AltPressed = alt
        };
        // Find the first matching hotkey
        return _hotkeys.Find(x => x.Equals(testHotKey))?.CommandName;
    }

    /// <summary>
    /// The live list is returned, so changes a caller makes to it change lookups too.
    /// </summary>
    internal List<HotKey> GetHotKeys()
    {
        return _hotkeys;
    }
}

/// <summary>
/// Normalises a raw key string into a consistent internal representation used for hotkey matching.
/// </summary>
public static class HotKeyNormaliser
{
    /// <summary>
    /// Lower-cases the key and maps only the listed aliases. Every other key passes through in
    /// lower case, and comparison ignores case anyway. A null input throws.
    /// </summary>
    public static string NormaliseKey(string rawKey)
    {
        var key = rawKey.ToLower();
        return key switch
        {
            "oemplus" or "add"       => "+",
            "oemminus" or "subtract" => "-",
            "oemperiod"              => ">",
            "oemcomma"               => "<",
            "back"                   => "back",
            "return"                 => "enter",
            _                        => key
        };
    }
}

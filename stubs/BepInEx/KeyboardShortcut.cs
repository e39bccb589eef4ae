// Stand-in for BepInEx's KeyboardShortcut: a main key and modifier keys, written to the .cfg file as "E" or "E + LeftShift".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration;

public sealed class KeyboardShortcut
{
    public static readonly KeyboardShortcut Empty = new(default);

    private readonly KeyCode[] modifiers;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        this.modifiers = modifiers.Where(m => m != mainKey).Distinct().ToArray();
    }

    public KeyCode MainKey { get; }

    /// <summary>"" for no key; otherwise the key names joined by " + ", main key first.</summary>
    public string Serialize() =>
        MainKey == default ? "" : string.Join(" + ", modifiers.Prepend(MainKey));

    /// <summary>Reads what Serialize writes; key names ignore case. Throws FormatException for an unknown key.</summary>
    public static KeyboardShortcut Deserialize(string text)
    {
        var keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(name => Enum.TryParse<KeyCode>(name, true, out var key) ? key : throw new FormatException($"Unknown key: {name}"))
            .ToArray();
        return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys[1..]);
    }

    public override string ToString() => Serialize();

    public override bool Equals(object obj) =>
        obj is KeyboardShortcut other && other.MainKey == MainKey && other.modifiers.SequenceEqual(modifiers);

    public override int GetHashCode() => HashCode.Combine(MainKey, modifiers.Length);
}

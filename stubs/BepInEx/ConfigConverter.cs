// Stand-in for BepInEx's conversion of setting values to and from the text of a .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration;

/// <summary>
/// Handles string, bool, int, float, enums, KeyboardShortcut and Vector3 (written as {"x":0,"y":0.2,"z":-0.15}).
/// </summary>
public static class ConfigConverter
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// This stub converts only these seven kinds of type; BepInEx's converter also handles others,
    /// such as double, long and Color.
    /// </summary>
    public static bool CanConvert(Type type) =>
        type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(float) ||
        type.IsEnum || type == typeof(KeyboardShortcut) || type == typeof(Vector3);

    public static string ConvertToString(object value, Type type) => value switch
    {
        null => "",
        string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r"),
        bool b => b ? "true" : "false",
        int i => i.ToString(Invariant),
        float f => f.ToString("R", Invariant),
        Enum e => e.ToString(),
        KeyboardShortcut k => k.Serialize(),
        Vector3 v => $"{{\"x\":{v.x.ToString("R", Invariant)},\"y\":{v.y.ToString("R", Invariant)},\"z\":{v.z.ToString("R", Invariant)}}}",
        _ => throw new ArgumentException($"Type {type} can't be stored in a config file")
    };

    public static object ConvertToValue(string text, Type type)
    {
        if (type == typeof(string)) return Unescape(text);
        if (type == typeof(bool)) return bool.Parse(text);
        if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, Invariant);
        if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, Invariant);
        if (type.IsEnum) return Enum.Parse(type, text, true);
        if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
        if (type == typeof(Vector3)) return ParseVector3(text);
        throw new ArgumentException($"Type {type} can't be stored in a config file");
    }

    // Reads {"x":1,"y":2,"z":3}; a missing component is 0.
    private static Vector3 ParseVector3(string text)
    {
        var parts = text.Trim().TrimStart('{').TrimEnd('}').Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split(':'))
            .ToDictionary(p => p[0].Trim().Trim('"').ToLowerInvariant(),
                p => p.Length == 2 ? float.Parse(p[1], NumberStyles.Float, Invariant) : throw new FormatException($"Not a Vector3: {text}"));
        return new Vector3(parts.GetValueOrDefault("x"), parts.GetValueOrDefault("y"), parts.GetValueOrDefault("z"));
    }

    private static string Unescape(string text)
    {
        var result = new System.Text.StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '\\' || i + 1 == text.Length) { result.Append(text[i]); continue; }
            var next = text[++i];
            result.Append(next switch { 'n' => '\n', 'r' => '\r', _ => next });
        }
        return result.ToString();
    }
}

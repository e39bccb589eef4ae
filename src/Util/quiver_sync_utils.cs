/*
 * Defines the quiver message passed between peers and the cache of the last one built: QuiverData
 * holds scale, rotation, bone name, prefab name and player ID, with scale and rotation as plain
 * float structs that convert to and from Vector3 and Quaternion. The XPortalUI show and hide
 * postfixes hide the quiver visibility UI while that UI is open and restore it from the equipped
 * state when it closes.
 */
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using UnityEngine;

namespace BowsBeforeHoes.Util;

[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Local")]
public class QuiverData
{
    public SerializableVector3 Size { get; set; }
    public SerializableQuaternion Rotation { get; set; }
    public string BoneName { get; set; }
    public string QuiverName { get; set; }
    public long PlayerID { get; set; }
}

public struct SerializableVector3
{
    public float x, y, z;

    public SerializableVector3(float rX, float rY, float rZ)
    {
        x = rX;
        y = rY;
        z = rZ;
    }

    public override string ToString()
    {
        // Comma-joined components, so (1, 2, 3) gives "1,2,3"; the numbers are formatted with the
        // current culture.
        return $"{x},{y},{z}";
    }

    public static SerializableVector3 FromVector3(Vector3 vector) => new(vector.x, vector.y, vector.z);
    public Vector3 ToVector3() => new(x, y, z);
}

public struct SerializableQuaternion
{
    public float x, y, z, w;

    public SerializableQuaternion(float rX, float rY, float rZ, float rW)
    {
        x = rX;
        y = rY;
        z = rZ;
        w = rW;
    }

    public override string ToString()
    {
        return $"{x},{y},{z},{w}";
    }

    /// <summary>
    /// Copies all four components as stored, with no normalisation.
    /// </summary>
    public static SerializableQuaternion FromQuaternion(Quaternion quaternion) => new(quaternion.x, quaternion.y, quaternion.z, quaternion.w);

    public Quaternion ToQuaternion() => new(x, y, z, w);
}

public static class QuiverDataCache
{
    /// <summary>
    /// Null, despite the null! marker, until UpdateQuiverData is first called; SerializeQuiverData
    /// treats null as an empty QuiverData.
    /// </summary>
    public static QuiverData CurrentQuiverData { get; private set; } = null!;
    public static void UpdateQuiverData(QuiverData data)
    {
        CurrentQuiverData = data;
    }
}

// xPortal changes the UI in a way that breaks these mods UI without this fix
// Postfix methods that toggle the quiver visibility UI based on whether the player has a quiver equipped
// or the portalUI was shown or hidden.
public class XPortalCompatibility
{
    [UsedImplicitly]
    public static void XPortalUI_Show_Postfix()
    {
        if (Player.m_localPlayer != null && QuiverDisplay.Quiver.HotkeysRect != null) QuiverDisplay.Quiver.ToggleQuiverVisUI(false);
    }

    [UsedImplicitly]
    public static void XPortalUI_Hide_Postfix()
    {
        // On hide the UI comes back only if Functions.QuiverEquipped reports a quiver; both
        // postfixes do nothing without a local player or before HotkeysRect exists.
        if (Player.m_localPlayer != null && QuiverDisplay.Quiver.HotkeysRect != null) QuiverDisplay.Quiver.ToggleQuiverVisUI(Functions.QuiverEquipped());
    }
}

// Stand-in for the game's small shared pieces: integer grid positions, recipes, build pieces and the transform/name helpers.
using System;
using UnityEngine;

[Serializable]
public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;

    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(x, y);

    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);

    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);

    public override string ToString() => $"({x}, {y})";
}

public partial class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public partial class Piece
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public static partial class Utils
{
    // Depth-first search of the children below a transform, by exact name.
    public static Transform FindChild(Transform aParent, string aName)
    {
        foreach (Transform child in aParent)
        {
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName);
            if (found != null) return found;
        }

        return null;
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).TrimEnd();
    }
}

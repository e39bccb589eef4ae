// Stand-in for the ItemDataManager library that mods embed as source: typed data kept on an item, stored as text in
// ItemDrop.ItemData.m_customData under "<plug-in GUID>#<type full name>", where the GUID is that of the plug-in in the type's assembly.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;

namespace ItemDataManager;

/// <summary>
/// One kind of data on an item. Value is the stored text; Load reads the object's state from it, Save writes the
/// state into it. Item is already set while the derived constructor runs.
/// </summary>
public abstract class ItemData
{
    private static readonly ConcurrentDictionary<Assembly, string> Guids = new();
    [ThreadStatic] internal static ItemInfo Constructing;
    private string detachedValue = "";

    protected ItemData()
    {
        Info = Constructing;
        Key = KeyFor(GetType());
    }

    /// <summary>The item's data; null when the object was made by hand rather than through ItemInfo.</summary>
    public ItemInfo Info { get; }

    public ItemDrop.ItemData Item => Info?.Item ?? throw new InvalidOperationException($"{GetType().Name} isn't on an item");

    /// <summary>The key in m_customData.</summary>
    public string Key { get; }

    public string Value
    {
        get => Info == null ? detachedValue : Info.Store.GetValueOrDefault(Key, "");
        set
        {
            if (Info == null) detachedValue = value ?? "";
            else Info.Store[Key] = value ?? "";
        }
    }

    /// <summary>Writes the object's state into Value.</summary>
    public virtual void Save() { }

    /// <summary>Reads the object's state from Value.</summary>
    public virtual void Load() { }

    /// <summary>Called when the item's quality changed since the data was loaded.</summary>
    public virtual void Upgraded() { }

    internal static string KeyFor(Type type) => Guids.GetOrAdd(type.Assembly, PluginGuid) + "#" + type.FullName;

    // The GUID of the [BepInPlugin] in the assembly, or the assembly's name if it holds no plug-in.
    private static string PluginGuid(Assembly assembly)
    {
        Type[] types;
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
        return types.Select(t => t.GetCustomAttribute<BepInPlugin>()).FirstOrDefault(a => a != null)?.GUID
            ?? assembly.GetName().Name;
    }
}

/// <summary>The data on one item, one object per data type, made from m_customData on first use.</summary>
public sealed class ItemInfo
{
    private static readonly ConditionalWeakTable<ItemDrop.ItemData, ItemInfo> Infos = new();
    private readonly Dictionary<Type, ItemData> data = new();
    private int quality;

    private ItemInfo(ItemDrop.ItemData item)
    {
        Item = item;
        quality = item.m_quality;
    }

    public ItemDrop.ItemData Item { get; }

    internal Dictionary<string, string> Store => Item.m_customData ??= new Dictionary<string, string>();

    internal static ItemInfo For(ItemDrop.ItemData item)
    {
        var info = Infos.GetValue(item, i => new ItemInfo(i));
        info.CheckQuality();
        return info;
    }

    /// <summary>The item's T, loaded from its stored value; null if the item has none.</summary>
    public T Get<T>() where T : ItemData, new()
    {
        CheckQuality();
        if (!Store.ContainsKey(ItemData.KeyFor(typeof(T))))
        {
            data.Remove(typeof(T));
            return null;
        }
        if (data.TryGetValue(typeof(T), out var found)) return (T)found;
        var loaded = Create<T>();
        loaded.Load();
        return loaded;
    }

    /// <summary>The item's T; if it has none, a new one, saved at once so the item carries it.</summary>
    public T GetOrCreate<T>() where T : ItemData, new()
    {
        if (Get<T>() is { } found) return found;
        Store[ItemData.KeyFor(typeof(T))] = "";
        var created = Create<T>();
        created.Save();
        return created;
    }

    private T Create<T>() where T : ItemData, new()
    {
        var outer = ItemData.Constructing;
        ItemData.Constructing = this;
        try
        {
            var created = new T();
            data[typeof(T)] = created;
            return created;
        }
        finally
        {
            ItemData.Constructing = outer;
        }
    }

    // A quality change (an upgrade) is passed on to the loaded data once.
    private void CheckQuality()
    {
        if (Item.m_quality == quality) return;
        quality = Item.m_quality;
        foreach (var loaded in data.Values.ToList()) loaded.Upgraded();
    }
}

public static class ItemExtensions
{
    /// <summary>The item's data.</summary>
    public static ItemInfo Data(this ItemDrop.ItemData item) => ItemInfo.For(item);
}

// Stand-in for the game's registries: the item/recipe/status-effect database and the scene's prefab list.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ObjectDB
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public List<StatusEffect> m_StatusEffects = new();

    [NonSerialized] public Dictionary<int, GameObject> m_itemByHash = new();

    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null)
                m_itemByHash.TryAdd(item.name.GetStableHashCode(), item);
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;

    public StatusEffect GetStatusEffect(int nameHash) =>
        m_StatusEffects.FirstOrDefault(se => se != null && se.name.GetStableHashCode() == nameHash);

}

public partial class ZNetScene
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new();

    [NonSerialized] public Dictionary<int, GameObject> m_namedPrefabs = new();

    private void Awake()
    {
        instance = this;
        m_namedPrefabs.Clear();
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null)
                m_namedPrefabs.TryAdd(prefab.name.GetStableHashCode(), prefab);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public void Destroy(GameObject go)
    {
        // Only the view's ZDO reference is dropped here. The game also destroys the ZDO when it
        // owns it, but here no ZDO is removed anywhere.
        if (go.GetComponent<ZNetView>() is { } view) view.ResetZDO();
        UnityEngine.Object.Destroy(go);
    }
}

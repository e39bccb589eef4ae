// Stand-in for the game's start: loading its content and waking the world scene's singletons, in the
// order the game runs, then spawning the local player.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

public static class World
{
    /// <summary>The game's content: the vanilla placeholders of stubs/Game/Content.json.</summary>
    public static AssetBundle Content { get; private set; }

    /// <summary>The in-game console, which runs typed lines as commands.</summary>
    public static Terminal Console { get; private set; }

    /// <summary>Loads the content and wakes the singletons, each with its lists filled; a second call does nothing.</summary>
    public static void Start()
    {
        if (Content != null) return;
        using (Stream stream = typeof(World).Assembly.GetManifestResourceStream("Content.json")
                               ?? throw new InvalidOperationException("The Stubs assembly has no Content.json"))
            Content = AssetBundle.LoadFromStream(stream);

        GameObject[] prefabs = Content.LoadAllAssets<GameObject>();
        Create<ZNet>("ZNet", net => net.m_isServer = true);
        Create<ObjectDB>("ObjectDB", db =>
        {
            db.m_items = prefabs.Where(p => p.GetComponent<ItemDrop>() != null).ToList();
            db.m_recipes = Content.LoadAllAssets<Recipe>().ToList();
            db.m_StatusEffects = Content.LoadAllAssets<StatusEffect>().ToList();
        });
        Create<ZNetScene>("ZNetScene", scene => scene.m_prefabs = prefabs.ToList());
        Create<ZoneSystem>("ZoneSystem");
        Create<Game>("Game");
        Create<GameCamera>("GameCamera");

        // The ground the world stands on, at height 0.
        var ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(2000f, 1f, 2000f);
        ground.AddComponent<Heightmap>();

        // The screens; the hotkey bar the HUD wakes with needs the inventory window.
        var gui = new GameObject("GUI", typeof(RectTransform), typeof(GuiScaler));
        Create<InventoryGui>("InventoryGui", parent: gui.transform);
        Create<Hud>("Hud", parent: gui.transform);
        Create<Minimap>("Minimap", parent: gui.transform);
        Create<MessageHud>("MessageHud", parent: gui.transform);
        Create<Chat>("Chat", parent: gui.transform);
        Console = Create<Terminal>("Console", parent: gui.transform);
    }

    /// <summary>Spawns the player prefab at the position, makes it the local player and returns it.</summary>
    public static Player SpawnPlayer(Vector3 position)
    {
        Start();
        Player player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer();
        return player;
    }

    // A game object made inactive, given the component, filled, then woken.
    private static T Create<T>(string name, Action<T> fill = null, Transform parent = null) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        if (parent != null) go.transform.SetParent(parent, false);
        T component = go.AddComponent<T>();
        fill?.Invoke(component);
        go.SetActive(true);
        return component;
    }
}

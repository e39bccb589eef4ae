/*
 * Test harness for the special arrows. A Harmony postfix on Terminal.InitTerminal registers the
 * bbh_arrowtest command. The command spawns a training dummy and a tamed wolf near the local
 * player, fills the inventory from Kit and turns effect logging on. Spawned objects are kept in a
 * static list, so a later run or 'clear' destroys them first. Log and InRange are reporting
 * helpers for effect code.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BowsBeforeHoes.Util;

// Effect-testing kit for the special arrows. The console command throws in a dummy and a
// tamed wolf, and stocks the bag with every special arrow so effects can be tried out.
internal static class ArrowTesting
{
  /// <summary>
  /// The config toggle is read on every call, so switching Log Special Arrow Effects takes effect
  /// immediately.
  /// </summary>
  internal static bool Logging => BowsBeforeHoesPlugin.LogArrowEffects.Value == BowsBeforeHoesPlugin.Toggle.On;

  /// <summary>
  /// When enabled, this always writes to the BepInEx log. The top-left HUD message appears only
  /// when owner is the local player.
  /// </summary>
  internal static void Log(Character? owner, string message)
  {
    if (!Logging) return;

    BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogInfo($"[ArrowTest] {message}");
    if (owner != null && owner == Player.m_localPlayer)
      Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message);
  }

  /// <summary>
  /// With enemies true, this keeps characters hostile to owner and never owner itself. With false,
  /// it keeps owner (shown as "you") plus everyone not hostile. No match returns "nobody".
  /// </summary>
  internal static string InRange(Character owner, Vector3 point, float radius, bool enemies)
  {
    List<Character> characters = new();
    Character.GetCharactersInRange(point, radius, characters);
    List<string> names = characters
      .Where(c => c != null && !c.IsDead() &&
                  (enemies
                    ? c != owner && BaseAI.IsEnemy(owner, c)
                    : c == owner || !BaseAI.IsEnemy(owner, c)))
      .Select(c => c == owner ? "you" : Localization.instance.Localize(c.m_name))
      .ToList();

    return names.Count == 0 ? "nobody" : string.Join(", ", names);
  }

  private static readonly List<GameObject> Spawned = new();

  // The kit: every special arrow plus the Eitr bow, its arrows, the quivers and the infusions.
  private static readonly string[] Kit =
  {
    "SignalArrow", "SnareArrow", "MendingArrow", "PinningArrow",
    "AegisArrow", "RiftArrow", "BulwarkArrow", "RimewardArrow",
    "HarpoonArrow", "SapperArrow", "TarArrow", "GrappleArrow", "SpiritArrow",
    "BBH_Eitr_Bow", "EitrArrow", "BBH_Eitr_Quiver", "BBH_Frostbound_Quiver",
    "BBH_InfusionBlood", "BBH_InfusionStorm", "BBH_InfusionPrimal", "BBH_InfusionCleanse"
  };

  internal static void Register()
  {
    new Terminal.ConsoleCommand("bbh_arrowtest",
      "[clear] Spawns a training dummy that throws at you and a tamed wolf to buff, and hands you every special arrow. 'clear' removes them.",
      (Terminal.ConsoleEventArgs args) =>
      {
        Player player = Player.m_localPlayer;
        if (player is null || ZNetScene.instance == null) return;

        // Args[0] is the command name, so the optional word sits at index 1.
        if (args.Args.Length > 1 && args.Args[1] == "clear")
        {
          Clear();
          args.Context.AddString("Test spawns removed");
          return;
        }

        Clear(); // re-running recentres instead of piling up duplicates
        Transform t = player.transform;
        SpawnAt("TrainingDummy", t.position + t.forward * 12f, false);
        SpawnAt("Wolf", t.position + t.right * 3f, true);

        foreach (string name in Kit)
        {
          GameObject? prefab = ZNetScene.instance.GetPrefab(name);
          if (prefab == null) continue;

          // Items that stack get 20; items with a max stack of 1 get one.
          int stack = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize > 1 ? 20 : 1;
          if (!player.GetInventory().AddItem(prefab, stack))
            args.Context.AddString($"No room for {name}");
        }

        // This writes the config entry, so logging stays on after the command ends.
        BowsBeforeHoesPlugin.LogArrowEffects.Value = BowsBeforeHoesPlugin.Toggle.On;
        args.Context.AddString(
          "Dummy 12 m ahead (throws stones every few seconds), tamed wolf on your right, " +
          "arrows in your bag. Effect logging is on (Log Special Arrow Effects).");
      }, true, optionsFetcher: null);
  }

  private static void SpawnAt(string prefabName, Vector3 pos, bool tame)
  {
    GameObject? prefab = ZNetScene.instance.GetPrefab(prefabName);
    if (prefab == null) return;

    pos.y = ZoneSystem.instance.GetSolidHeight(pos);
    // Zeroing y keeps the spawn upright while it turns toward the player.
    Vector3 facing = Player.m_localPlayer.transform.position - pos;
    facing.y = 0f;
    GameObject instance = Object.Instantiate(prefab, pos, Quaternion.LookRotation(facing));
    Spawned.Add(instance);

    if (tame && instance.GetComponent<Tameable>() is { } tameable)
      tameable.Tame();
  }

  private static void Clear()
  {
    // Destroyed entries compare equal to null in Unity and are skipped. The rest go through
    // ZNetScene so the networked object is removed.
    foreach (GameObject go in Spawned.Where(go => go != null))
      ZNetScene.instance.Destroy(go);
    Spawned.Clear();
  }
}

[HarmonyLib.HarmonyPatch(typeof(Terminal), "InitTerminal")]
internal static class TerminalInitTerminalArrowTestPatch
{
  /// <summary>
  /// Runs every time the terminal initialises.
  /// </summary>
  private static void Postfix()
  {
    ArrowTesting.Register(); // after the game's own commands go in
  }
}

/*
 * The plug-in's entry point, whose shared static state the rest of the mod reads: its item lists,
 * config entries, zoom fields and the Context instance. Awake binds every setting, loads the
 * embedded item bundle and English text, then applies the assembly's Harmony patches and hooks
 * setting changes to UI and visual rebuilds. Start hooks into other mods only once they exist.
 * OnDestroy writes the settings back to the config file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using BowsBeforeHoes.Managers;
using BowsBeforeHoes.QuiverDisplay;
using BowsBeforeHoes.QuiverFunctionality;
using BowsBeforeHoes.Util;
using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes
{
  /// <summary>
  /// BepInEx reads this attribute to find the plug-in, and the GUID keys its record in
  /// Chainloader.PluginInfos.
  /// </summary>
  [BepInPlugin(ModGUID, ModName, ModVersion)]
  public class BowsBeforeHoesPlugin : BaseUnityPlugin
  {
    internal const string ModName = "BowsBeforeHoes";
    internal const string ModVersion = "2.0.2";
    internal const string Author = "BowsBeforeHoes";
    /// <summary>
    /// Author and ModName are the same string here, so the GUID is "BowsBeforeHoes.BowsBeforeHoes".
    /// </summary>
    public const string ModGUID = Author + "." + ModName;

    /// <summary>
    /// Assigned in Awake; null! only quiets nullable warnings, so reading it earlier gives null.
    /// </summary>
    public static BowsBeforeHoesPlugin Context = null!;
    /// <summary>
    /// Both PatchAll in Awake and the xPortal patches in Start go through this one Harmony
    /// instance, whose id is the GUID.
    /// </summary>
    internal readonly Harmony _harmony = new(ModGUID);
    /// <summary>
    /// A static log source made when the type initializes, separate from the Logger property that
    /// each plug-in instance gets.
    /// </summary>
    public static readonly ManualLogSource BowsBeforeHoesLogger = BepInEx.Logging.Logger.CreateLogSource(ModName);

    /// <summary>The version mismatch message shown on the connection failed panel.</summary>
    internal static string ConnectionError = "";

    /// <summary>
    /// Filled in LoadAssets with the bundle items whose names pass the custom slot name check.
    /// </summary>
    public static readonly List<GameObject> QuiverList = new();
    /// <summary>
    /// Filled in LoadAssets with the bundle items whose item type is Bow and that are not quivers.
    /// </summary>
    public static readonly List<GameObject> BowList = new();

    /// <summary>Every item of the mod's asset bundle, registered with ObjectDB and ZNetScene.</summary>
    internal static readonly List<GameObject> Items = new();

    /// <summary>Set by other mods: the worn quiver's fill then counts 100 arrows as full.</summary>
    public static bool WeightBaseSupport = false;

    // Bow zoom state
    internal static float BaseFov;
    internal static float LastZoomFov;
    internal static float NewZoomFov;
    internal static float ZoomInTimer;
    internal static float ZoomOutTimer;
    internal static float ZoomOutDelayTimer;
    internal static CurrentZoomState ZoomState = CurrentZoomState.Fixed;
    internal static bool SpeedReduction;

    public enum Toggle
    {
      /// <summary>
      /// With explicit values, Off is 0, so default(Toggle) is Off.
      /// </summary>
      On = 1,
      Off = 0
    }

    public enum CurrentZoomState
    {
      Fixed,
      ZoomingIn,
      ZoomingOut
    }

    public enum GamepadButton
    {
      /// <summary>
      /// Unset is first and therefore the enum default; the gamepad settings use it to mean that no
      /// button is set.
      /// </summary>
      Unset,
      ButtonA,
      ButtonB,
      ButtonX,
      ButtonY,
      LBumper,
      RBumper,
      LTrigger,
      RTrigger,
      LStick,
      RStick,
      Back,
      Start,
      DPadUp,
      DPadDown,
      DPadLeft,
      DPadRight
    }

    public enum ArrowVisMode
    {
      ModArrow,
      Material,
      MeshAndMaterial
    }

    /// <summary>
    /// Each entry here is assigned by Config.Bind in Awake and stays null until then.
    /// </summary>
    internal static ConfigEntry<Toggle> ConfigBowZoomEnabled = null!;
    internal static ConfigEntry<Toggle> AutomaticBowZoom = null!;
    internal static ConfigEntry<KeyboardShortcut> BowZoomKey = null!;
    internal static ConfigEntry<float> BowZoomFactor = null!;
    internal static ConfigEntry<float> BowZoomConstantTime = null!;
    internal static ConfigEntry<float> StayInZoomTime = null!;
    internal static ConfigEntry<KeyboardShortcut> BowDrawCancelKey = null!;
    internal static ConfigEntry<Toggle> BowDrawMovementSpeedReductionEnabled = null!;
    internal static ConfigEntry<Toggle> IsCrosshairVisible = null!;
    internal static ConfigEntry<Toggle> IsBowCrosshairVisible = null!;
    internal static ConfigEntry<Toggle> AutofillQuiver = null!;
    internal static ConfigEntry<Toggle> CraftDirectlyToQuiver = null!;
    internal static ConfigEntry<GamepadButton> QuiverOpenGamepadButton = null!;
    internal static ConfigEntry<GamepadButton> QuiverOpenGamepadModifier = null!;
    internal static ConfigEntry<KeyboardShortcut> configHotkeysModifier = null!;
    internal static ConfigEntry<float> configHotkeysScale = null!;
    internal static ConfigEntry<float> configHotkeysOffsetX = null!;
    internal static ConfigEntry<float> configHotkeysOffsetY = null!;
    internal static ConfigEntry<Toggle> HideOwnQuiver = null!;
    internal static ConfigEntry<string> QuiverAttachPoint = null!;
    internal static ConfigEntry<Vector3> QuiverPosition = null!;
    internal static ConfigEntry<Vector3> QuiverRotation = null!;
    internal static ConfigEntry<Vector3> QuiverScale = null!;
    internal static ConfigEntry<ArrowVisMode> QuiverArrowVisuals = null!;
    internal static ConfigEntry<float> SpawnArrowChance = null!;
    internal static ConfigEntry<Toggle> LogArrowEffects = null!;

    public void Awake()
    {
      Context = this;

      // Bind returns the value stored in the .cfg file when the key is already there, otherwise
      // the default given here.
      ConfigBowZoomEnabled = Config.Bind("2 - Bow Zoom", "Bow Zoom Enabled", Toggle.On,
        "Zooms the camera in while a bow is drawn.");
      AutomaticBowZoom = Config.Bind("2 - Bow Zoom", "Automatic Bow Zoom", Toggle.On,
        "Zooms in as soon as the bow is drawn; off, only while the zoom key is held.");
      BowZoomKey = Config.Bind("2 - Bow Zoom", "Bow Zoom Key", new KeyboardShortcut(KeyCode.Mouse1),
        "Held while drawing to zoom in.");
      BowZoomFactor = Config.Bind("2 - Bow Zoom", "Bow Zoom Factor", 2f,
        "The field of view is divided by this when fully zoomed in.");
      BowZoomConstantTime = Config.Bind("2 - Bow Zoom", "Bow Zoom Time", 1f,
        "Seconds the zoom in takes; 0 or less means 1.");
      StayInZoomTime = Config.Bind("2 - Bow Zoom", "Stay In Zoom Time", 2f,
        "Seconds the zoom stays after the bow is released while the zoom key is held.");
      BowDrawCancelKey = Config.Bind("3 - Bow Handling", "Bow Draw Cancel Key", new KeyboardShortcut(KeyCode.E),
        "While attack is held, this key cancels the draw.");
      BowDrawMovementSpeedReductionEnabled = Config.Bind("3 - Bow Handling", "Walk While Drawing", Toggle.On,
        "Drawing a bow makes the player walk.");
      IsCrosshairVisible = Config.Bind("3 - Bow Handling", "Crosshair Visible", Toggle.On,
        "Shows the crosshair.");
      IsBowCrosshairVisible = Config.Bind("3 - Bow Handling", "Bow Crosshair Visible", Toggle.On,
        "Shows the bow crosshair.");
      AutofillQuiver = Config.Bind("4 - Quiver", "Autofill Quiver", Toggle.On,
        "Picked up ammo goes into the worn quiver.");
      CraftDirectlyToQuiver = Config.Bind("4 - Quiver", "Craft Directly To Quiver", Toggle.On,
        "Crafted ammo goes into the worn quiver.");
      QuiverOpenGamepadButton = Config.Bind("4 - Quiver", "Quiver Open Gamepad Button", GamepadButton.Unset,
        "The gamepad button that opens the quiver under the cursor as a container; Unset means none.");
      QuiverOpenGamepadModifier = Config.Bind("4 - Quiver", "Quiver Open Gamepad Modifier", GamepadButton.Unset,
        "A gamepad button that has to be held with the open button; Unset means none.");
      configHotkeysModifier = Config.Bind("5 - Quiver Hotkeys", "Hotkeys Modifier", new KeyboardShortcut(KeyCode.LeftControl),
        "Held with a number key to equip that quiver slot's ammo.");
      configHotkeysScale = Config.Bind("5 - Quiver Hotkeys", "Hotkeys Scale", 100f,
        "Scale of the quiver hotkey bar, in percent.");
      configHotkeysOffsetX = Config.Bind("5 - Quiver Hotkeys", "Hotkeys Offset X", 0f,
        "Shifts the quiver hotkey bar from the bottom centre.");
      configHotkeysOffsetY = Config.Bind("5 - Quiver Hotkeys", "Hotkeys Offset Y", 150f,
        "Shifts the quiver hotkey bar from the bottom centre.");
      HideOwnQuiver = Config.Bind("6 - Quiver Visual", "Hide Own Quiver", Toggle.Off,
        "Hides the local player's own worn quiver.");
      QuiverAttachPoint = Config.Bind("6 - Quiver Visual", "Quiver Attach Point", "Spine2",
        "The joint the worn quiver hangs from.");
      QuiverPosition = Config.Bind("6 - Quiver Visual", "Quiver Position", new Vector3(0f, 0.2f, -0.15f),
        "The worn quiver's position, world-relative.");
      QuiverRotation = Config.Bind("6 - Quiver Visual", "Quiver Rotation", Vector3.zero,
        "The worn quiver's rotation, in degrees.");
      QuiverScale = Config.Bind("6 - Quiver Visual", "Quiver Scale", Vector3.one,
        "The worn quiver's scale.");
      QuiverArrowVisuals = Config.Bind("6 - Quiver Visual", "Quiver Arrow Visuals", ArrowVisMode.Material,
        "Arrows in the worn quiver keep the mod's look, take the ammo's material, or its mesh and material.");
      SpawnArrowChance = Config.Bind("7 - Arrows", "Spawn Arrow Chance", 0.5f,
        "The chance that an arrow drops where it hits.");
      LogArrowEffects = Config.Bind("7 - Arrows", "Log Special Arrow Effects", Toggle.Off,
        "Logs what each special arrow does.");

      // Assets load before patching, so Items, QuiverList and BowList are already filled when any
      // patch can first run.
      LoadAssets();
      // PatchAll applies every [HarmonyPatch] class in this assembly, such as the quiver ammo
      // patches; xPortal's methods live in another assembly and are patched by hand in Start.
      _harmony.PatchAll(Assembly.GetExecutingAssembly());

      // RecreateUI is subscribed directly, so it has the EventHandler signature; a change to any
      // of these four entries rebuilds the quiver hotkey bar.
      foreach (ConfigEntryBase entry in new ConfigEntryBase[] { configHotkeysModifier, configHotkeysScale, configHotkeysOffsetX, configHotkeysOffsetY })
        entry.SettingChanged += Functions.RecreateUI;
      // A change to any of the four placement settings rebuilds every quiver visual; the event's
      // arguments are not used.
      foreach (ConfigEntryBase entry in new ConfigEntryBase[] { QuiverAttachPoint, QuiverPosition, QuiverRotation, QuiverScale })
        entry.SettingChanged += (_, _) => QuiverVisual.RebuildAll();
      SpawnArrowChance.SettingChanged += (_, _) => Functions.UpdateArrowChances();
    }

    /// <summary>Runs once every plug-in has woken, so the mods this one works with are loaded whatever their order.</summary>
    public void Start()
    {
      EpicLootCompat.Init();
      // xPortal must already have created its plug-in instance, which is why this runs in Start
      // and not in Awake.
      PatchXPortal();
    }

    private static Stream Resource(string name)
    {
      Assembly assembly = Assembly.GetExecutingAssembly();
      // Manifest resource names carry a namespace prefix, hence the EndsWith match; Single throws
      // when no name or more than one name ends with the given one.
      return assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(n => n.EndsWith(name)))!;
    }

    /// <summary>Loads the mod's items and its English text.</summary>
    private static void LoadAssets()
    {
      AssetBundle bundle = AssetBundle.LoadFromStream(Resource("bowsbeforehoes.json"));
      // Keeps only GameObjects that have an ItemDrop component; Unity's bool conversion treats a
      // missing component as false.
      Items.AddRange(bundle.LoadAllAssets<GameObject>().Where(go => go.GetComponent<ItemDrop>()));
      // First throws if no item has that name, so every item named through Item must be in the
      // bundle.
      GameObject Item(string name) => Items.First(i => i.name == name);
      // The torch arrow shares the mist torch arrow's projectile: it takes its own copy before
      // the mist torch's shot is hung on the shared one.
      SpecialArrows.OwnProjectile(Item(SpecialArrows.Torch), "bow_projectile_" + SpecialArrows.Torch.ToLowerInvariant());
      // Each item lands in at most one branch: quiver, then bow, then special arrow; the eitr
      // arrow goes to none of them and is set up below.
      foreach (GameObject item in Items)
      {
        if (Functions.IsValidCustomSlotName(item.name)) QuiverList.Add(item);
        else if (item.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) BowList.Add(item);
        else if (item.name != EitrBow.ArrowName) SpecialArrows.Attach(item);
      }
      // Runs after the loop and pairs the eitr bow with the arrow that the loop left out.
      EitrBow.Setup(Item(EitrBow.BowName), Item(EitrBow.ArrowName));
      EitrBow.Ghost(Item(QuiverPerks.Eitr));

      // The using declaration disposes the reader when the method returns.
      using var reader = new StreamReader(Resource("English.json"));
      // Deserialize throws on malformed JSON, and a JSON null would make the foreach throw;
      // Localization.instance has to exist by the time Awake runs.
      foreach (KeyValuePair<string, string> word in System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(reader.ReadToEnd())!)
        Localization.instance.AddWord(word.Key, word.Value);
    }

    /// <summary>xPortal's UI covers the quiver bar: the bar hides while it shows.</summary>
    private void PatchXPortal()
    {
      // Returns when xPortal is not loaded or its plug-in object is null or destroyed.
      if (!Chainloader.PluginInfos.TryGetValue("xPortal", out PluginInfo xPortal) || !xPortal.Instance) return;
      // The type is looked up by name through reflection, so the mod needs no compile-time
      // reference to xPortal.
      Type? ui = xPortal.Instance.GetType().Assembly.GetType("xPortal.XPortalUI");
      if (ui == null) return;
      // The postfixes run after xPortal's Show and Hide and hide or show the quiver bar to match.
      _harmony.Patch(AccessTools.Method(ui, "Show"), postfix: new HarmonyMethod(typeof(Quiver), nameof(Quiver.XPortalUI_Show_Postfix)));
      _harmony.Patch(AccessTools.Method(ui, "Hide"), postfix: new HarmonyMethod(typeof(Quiver), nameof(Quiver.XPortalUI_Hide_Postfix)));
    }

    private void OnDestroy()
    {
      // Writes the current setting values back to the .cfg file when the plug-in is destroyed.
      Config.Save();
    }
  }

  /// <summary>
  /// With Conditional("DEBUG"), the compiler drops every call to these methods, argument evaluation
  /// included, in builds where DEBUG is not defined.
  /// </summary>
  public static class ManualLogSourceExtensions
  {
    [Conditional("DEBUG")]
    public static void LogDebugIfDebug(this ManualLogSource logger, object data) => logger.LogDebug(data);

    [Conditional("DEBUG")]
    public static void LogWarningIfDebug(this ManualLogSource logger, object data) => logger.LogWarning(data);

    [Conditional("DEBUG")]
    public static void LogErrorIfDebug(this ManualLogSource logger, object data) => logger.LogError(data);
  }
}

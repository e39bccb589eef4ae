using BowsBeforeHoes.Extensions;
using HarmonyLib;

// The quiver bar's UI is refreshed from these two inventory events.
namespace BowsBeforeHoes.QuiverDisplay
{
  // Shared Inventory.Changed is noisy, so skip the rebuild entirely when the changed inventory
  // isn't the one our bar is showing.
  [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
  public static class InventoryChangedPatch
  {
    public static void Postfix(Inventory __instance)
    {
      // With no local player the comparison is against null, so nothing is rebuilt.
      if (__instance != Player.m_localPlayer?.GetQuiverBarInventory()) return;

      Quiver.SetInventoryGridAndAddTexts();
    }
  }

  [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
  [HarmonyPriority(Priority.Last)]
  public static class InventoryGuiShowPatch
  {
    /// <summary>
    /// Priority.Last runs this after other prefixes on Show.
    /// </summary>
    public static void Prefix(InventoryGui __instance, Container container)
    {
      // Toggle the quiver's UI when the inventory isn't visible yet.
      if (!__instance.m_animator.GetBool("visible"))
        Quiver.ToggleQuiverVisUI();

      // Re-sync the quiver grid every time the inventory is shown.
      Quiver.SetInventoryGridAndAddTexts();
    }
  }
}

using BowsBeforeHoes.Util;
using HarmonyLib;

namespace BowsBeforeHoes.QuiverDisplay;

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
public static class InventoryGuiHidePatch
{
	/// <summary>
	/// As a prefix it runs before Hide, while the "visible" flag still reflects the open panel.
	/// </summary>
	[UsedImplicitly]
	public static void Prefix(InventoryGui __instance)
	{
		// Only refresh the quiver UI when the inventory panel was open
		if (__instance.m_animator.GetBool("visible"))
		{
			Quiver.ToggleQuiverVisUI(Functions.QuiverEquipped());
		}
	}
}

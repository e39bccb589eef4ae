/*
 * Cancels the vanilla hotbar action while a quiver key release is pending or the quiver shortcut
 * at slot index - 1 is pressed.
 */
using HarmonyLib;
using BowsBeforeHoes.Util;
using BowsBeforeHoes.Extensions;

namespace BowsBeforeHoes.QuiverDisplay;

[HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
public static class PlayerUseHotbarItemPatch
{
	[UsedImplicitly]
	public static bool Prefix(Player __instance, int index)
	{
		return !Quiver.IsWaitingKeyRelease && Quiver.GetQuiverHotKeyItem(__instance, index - 1) is null;
	}
}

using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes.QuiverFunctionality;

[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
public static class PlayerSetControlsPatch
{
    private static void Prefix(Player __instance, ref Vector3 movedir,
        ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool block,
        ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun)
    {
        if (BowsBeforeHoesPlugin.ConfigBowZoomEnabled.Value == BowsBeforeHoesPlugin.Toggle.Off)
        {
            return;
        }

        if (attackHold)
        {
            BepInEx.Configuration.KeyboardShortcut cancelDrawKey =
                BowsBeforeHoesPlugin.BowDrawCancelKey.Value;

            blockHold = Input.GetKey(cancelDrawKey.MainKey);
        }
        else
        {
            var item = __instance.GetLeftItem();

            //When zooming in with a bow, make sure block is not held anymore
            if (item is
                {
                    m_shared:
                    {
                        m_itemType:
                        ItemDrop.ItemData.ItemType
                            .Bow
                    }
                } &&
                BowsBeforeHoesPlugin.ZoomState == BowsBeforeHoesPlugin.CurrentZoomState.ZoomingIn)
            {
                blockHold = false;
            }
        }
    }
}

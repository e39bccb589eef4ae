using BepInEx.Bootstrap;
using HarmonyLib;

namespace BowsBeforeHoes.QuiverFunctionality;

[HarmonyPriority(Priority.Last)]
[HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
public static class PlayerUpdateCrosshairPatch
{
    static void Postfix(Hud __instance, Player player, float bowDrawPercentage)
    {
        __instance.m_crosshair.enabled =
            BowsBeforeHoesPlugin.IsCrosshairVisible.Value == BowsBeforeHoesPlugin.Toggle.On;

        __instance.m_crosshairBow.enabled =
            BowsBeforeHoesPlugin.IsBowCrosshairVisible.Value == BowsBeforeHoesPlugin.Toggle.On;

        if (BowsBeforeHoesPlugin.BowDrawMovementSpeedReductionEnabled.Value == BowsBeforeHoesPlugin.Toggle.On)
        {
            if (bowDrawPercentage > 0.1f)
            {
                player.SetWalk(true);
                BowsBeforeHoesPlugin.SpeedReduction = true;
            }
            else
            {
                if (player.GetWalk() && BowsBeforeHoesPlugin.SpeedReduction)
                {
                    BowsBeforeHoesPlugin.SpeedReduction = false;
                    player.SetWalk(false);
                }
            }
        }

        if (BowsBeforeHoesPlugin.ConfigBowZoomEnabled.Value == BowsBeforeHoesPlugin.Toggle.Off ||
            BowsBeforeHoesPlugin.BaseFov == 0d)
        {
            return;
        }

        var currentWeapon = player.GetCurrentWeapon();

        if (currentWeapon is not
            {
                m_shared:
                {
                    m_itemType:
                    ItemDrop.ItemData
                        .ItemType.Bow
                }
            })
        {
            BowsBeforeHoes.Util.Functions.ZoomOut();

            return;
        }

        float skillFactor = player.GetSkillFactor(currentWeapon.m_shared.m_skillType);
        float drawDurationMin = currentWeapon.m_shared.m_attack.m_drawDurationMin;
        bool key = UnityEngine.Input.GetKey(BowsBeforeHoesPlugin.BowZoomKey.Value.MainKey);

        if (BowsBeforeHoesPlugin.AutomaticBowZoom.Value == BowsBeforeHoesPlugin.Toggle.On &&
            bowDrawPercentage > 0.01f ||
            key &&
            bowDrawPercentage > 0.01f)
        {
            BowsBeforeHoes.Util.Functions.ZoomIn();
        }
        else if (key && bowDrawPercentage <= 0.01f)
        {
            BowsBeforeHoes.Util.Functions.ProcessZoomOutDelay();
        }
        else
        {
            BowsBeforeHoes.Util.Functions.ZoomOut();
        }
    }
}

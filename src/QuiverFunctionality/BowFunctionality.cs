/*
 * Harmony patches that add bow zoom, a key to cancel the draw, and slower movement while drawing,
 * all sharing static state on BowsBeforeHoesPlugin. The GetCameraPosition postfix records the base
 * FOV once. The Hud.UpdateCrosshair postfix runs every frame and picks zoom in, zoom out or a
 * delayed zoom out through Functions. The UpdateCamera prefix then writes NewZoomFov into the
 * camera while ZoomState is ZoomingIn or ZoomingOut. Zoom stays inactive until BaseFov has been
 * captured.
 */
using HarmonyLib;
using UnityEngine;
using BowsBeforeHoes.Util;

namespace BowsBeforeHoes.QuiverFunctionality
{
  // Stores the base FOV once.
  [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraPosition))]
  internal static class GameCameraGetCameraPositionPatch
  {
    [HarmonyPriority(100)]
    private static void Postfix(GameCamera __instance, float dt, Vector3 pos, Quaternion rot)
    {
      if (__instance == null || BowsBeforeHoesPlugin.ConfigBowZoomEnabled.Value == BowsBeforeHoesPlugin.Toggle.Off) return;
      // A BaseFov of 0 means the base FOV has not been captured yet. Once it is set, this patch
      // never overwrites it, so a zoomed m_fov is never mistaken for the base.
      if (BowsBeforeHoesPlugin.BaseFov != 0f) return;

      BowsBeforeHoesPlugin.BaseFov = __instance.m_fov;
    }
  }


  // This patch sets the camera FoV for the current frame.
  [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
  public static class PlayerGameCameraUpdateCamera
  {
    [HarmonyPriority(0)]
    public static void Prefix(GameCamera __instance)
    {
      if (BowsBeforeHoesPlugin.ConfigBowZoomEnabled.Value == BowsBeforeHoesPlugin.Toggle.Off) return;

      if (BowsBeforeHoesPlugin.ZoomState != BowsBeforeHoesPlugin.CurrentZoomState.ZoomingOut
      && BowsBeforeHoesPlugin.ZoomState != BowsBeforeHoesPlugin.CurrentZoomState.ZoomingIn) return;

      // Running as a prefix means the game's own camera update uses the zoomed FOV in the same
      // frame. In any other zoom state m_fov is left alone.
      __instance.m_fov = BowsBeforeHoesPlugin.NewZoomFov;
    }
  }


  // While a bow is being drawn, holding the draw cancel key blocks, which cancels the draw.
  // While zooming in with a bow in the left hand, blocking is suppressed.
  [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
  public static class PlayerSetControlsPatch
  {
    private static void Prefix(Player __instance,
                               ref Vector3 movedir,
    ref bool attack,
    ref bool attackHold,
    ref bool secondaryAttack,
    ref bool block,
    ref bool blockHold,
    ref bool jump,
    ref bool crouch,
    ref bool run,
    ref bool autoRun)
    {
      if (BowsBeforeHoesPlugin.ConfigBowZoomEnabled.Value == BowsBeforeHoesPlugin.Toggle.Off) return;
      if (attackHold)
      {
        // While the attack is held, blockHold follows only the cancel key and overrides the
        // player's block input. The return skips the left-hand check below.
        blockHold = Input.GetKey(BowsBeforeHoesPlugin.BowDrawCancelKey.Value.MainKey);
        return;
      }

      ItemDrop.ItemData? leftItem = __instance.GetLeftItem();
      if (leftItem != null
      && leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
      && BowsBeforeHoesPlugin.ZoomState == BowsBeforeHoesPlugin.CurrentZoomState.ZoomingIn)
        blockHold = false;
    }
  }


  // Drives crosshair visibility, movement speed reduction while a bow is being drawn, and bow zoom.
  [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
  [HarmonyPriority(0)]
  public static class PlayerUpdateCrosshairPatch
  {
    private static void Postfix(Hud __instance, Player player, float bowDrawPercentage)
    {
      __instance.m_crosshair.enabled = BowsBeforeHoesPlugin.IsCrosshairVisible.Value == BowsBeforeHoesPlugin.Toggle.On;
      __instance.m_crosshairBow.enabled = BowsBeforeHoesPlugin.IsBowCrosshairVisible.Value == BowsBeforeHoesPlugin.Toggle.On;

      if (BowsBeforeHoesPlugin.BowDrawMovementSpeedReductionEnabled.Value == BowsBeforeHoesPlugin.Toggle.On)
      {
        // A draw above 10% forces walking. SpeedReduction records that this patch turned walking
        // on, so releasing the draw only turns off walking it caused, not walking the player
        // chose.
        bool reduceWalkSpeed = bowDrawPercentage > 0.1f;

        if (reduceWalkSpeed)
        {
          player.SetWalk(true);
          BowsBeforeHoesPlugin.SpeedReduction = true;
        }
        else if (player.GetWalk() && BowsBeforeHoesPlugin.SpeedReduction)
        {
          BowsBeforeHoesPlugin.SpeedReduction = false;
          player.SetWalk(false);
        }
      }

      if (BowsBeforeHoesPlugin.ConfigBowZoomEnabled.Value == BowsBeforeHoesPlugin.Toggle.Off) return;
      if (BowsBeforeHoesPlugin.BaseFov == 0f) return;

      ItemDrop.ItemData? currentWeapon = player.GetCurrentWeapon();
      if (currentWeapon == null || currentWeapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow)
      {
        // Any weapon that is not a bow, or no weapon, zooms out right away.
        Functions.ZoomOut();

        return;
      }

      float skillFactor = player.GetSkillFactor(currentWeapon.m_shared.m_skillType);

      bool zoomKeyPressed = Input.GetKey(BowsBeforeHoesPlugin.BowZoomKey.Value.MainKey);

      // For example, a draw of 0.5 with automatic zoom on zooms in. The same draw with automatic
      // zoom off and no key held falls through to ZoomOut.
      if ((BowsBeforeHoesPlugin.AutomaticBowZoom.Value == BowsBeforeHoesPlugin.Toggle.On
      && bowDrawPercentage > 0.01f)
      || (zoomKeyPressed && bowDrawPercentage > 0.01f))
      {
        Functions.ZoomIn();

        return;
      }
      else if (zoomKeyPressed && bowDrawPercentage <= 0.01f)
      {
        // The zoom key is held but there is no draw (0.01 or less), so the zoom out goes through
        // the delay instead of happening at once.
        Functions.ProcessZoomOutDelay();

        return;
      }

      Functions.ZoomOut();
    }
  }
}

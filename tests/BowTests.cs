/*
 * Drives a player with a bow through simulated frames and checks the plug-in's draw handling:
 * field-of-view zoom and its states, the two crosshairs, forced walking while drawing, and when
 * block is let through. Every test calls Arm first and runs its returned action in finally,
 * because inputs, the five config entries and the bag are shared across tests and must be back at
 * their defaults even when an assert fails.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using static BowsBeforeHoes.BowsBeforeHoesPlugin;

public class BowTests
{
    /// <summary>
    /// The camera's current field of view; BaseFov, the unzoomed value, is 65 in these tests.
    /// </summary>
    private static float Fov => GameCamera.instance.m_fov;

    // The player holds a bow with arrows in the bag and a mace beside it; the returned action puts everything back.
    private static Action Arm(out Player player)
    {
        Player p = player = Session.Start();
        Inventory bag = p.GetInventory();
        bag.m_inventory.Clear();
        bag.AddItem(ObjectDB.instance.GetItemPrefab("ArrowWood"), 20);
        bag.AddItem(ObjectDB.instance.GetItemPrefab("BowSpineSnap"), 1);
        bag.AddItem(ObjectDB.instance.GetItemPrefab("MaceEldnerBlood"), 1);
        // With arrows, bow and mace added in that order, slot 2 holds the bow and slot 3 the mace
        // a test later switches to.
        p.UseHotbarItem(2);
        return () =>
        {
            ZInput.Release("Attack");
            ZInput.Release("Block");
            Input.SetKey(KeyCode.Mouse1, false);
            Input.SetKey(KeyCode.E, false);
            foreach (ConfigEntryBase entry in new ConfigEntryBase[] { ConfigBowZoomEnabled, AutomaticBowZoom, IsCrosshairVisible, IsBowCrosshairVisible, BowDrawMovementSpeedReductionEnabled })
                entry.BoxedValue = entry.DefaultValue;
            p.UnequipAllItems();
            bag.m_inventory.Clear();
            // Lets any zoom run back to the base view before the next test starts.
            Engine.Run(1.2f);
            p.SetWalk(false);
        };
    }

    // Lets go of the drawn bow; the arrow is taken away before it lands.
    private static void Loose()
    {
        ZInput.Release("Attack");
        // One frame lets the release fire the arrow; it is then destroyed so it never lands or
        // drops.
        Engine.Tick();
        foreach (Projectile shot in UnityEngine.Object.FindObjectsOfType<Projectile>())
            UnityEngine.Object.Destroy(shot.gameObject);
    }

    [Fact]
    public void DrawingABowZoomsInOverTheSetTimeAndLoosingZoomsBackToTheBase()
    {
        Action putBack = Arm(out Player player);
        try
        {
            Assert.Equal(65f, BaseFov);
            ZInput.Press("Attack");
            Engine.Run(0.5f);
            Assert.Equal(CurrentZoomState.ZoomingIn, ZoomState);
            Assert.InRange(Fov, 33f, 64f);
            Engine.Run(0.6f);
            // Full zoom halves the base view: 65 / 2 = 32.5 after 1.1 s of drawing.
            Assert.Equal(32.5f, Fov);

            Loose();
            Assert.Equal(19, player.GetInventory().CountItems("Wood arrow"));
            Engine.Run(0.16f);
            Assert.Equal(CurrentZoomState.ZoomingOut, ZoomState);
            Assert.InRange(Fov, 33f, 64f);
            Engine.Run(0.2f);
            // The view is back at 65 within 0.36 s of loosing, yet the state reads Fixed only some
            // time later.
            Assert.Equal(65f, Fov, 0.01f);
            Engine.Run(0.7f);
            Assert.Equal(CurrentZoomState.Fixed, ZoomState);
            Assert.Equal(65f, Fov);
        }
        finally
        {
            putBack();
        }
    }

    [Fact]
    public void TheZoomKeyZoomsWithoutAutomaticZoomHoldsForTheStayTimeAndAnotherWeaponOrZoomOffEndsIt()
    {
        Action putBack = Arm(out Player player);
        try
        {
            AutomaticBowZoom.Value = Toggle.Off;
            ZInput.Press("Attack");
            Engine.Run(0.5f);
            Assert.Equal(65f, Fov);
            Input.SetKey(KeyCode.Mouse1, true);
            // With automatic zoom off the draw alone leaves 65; holding the zoom key, the right
            // mouse button, zooms in.
            Engine.Run(1.2f);
            Assert.Equal(32.5f, Fov);

            Loose();
            // The zoom key is still held, yet the zoom lasts only its stay time: still in 1.9 s
            // after loosing, zooming out by 2.2 s.
            Engine.Run(1.9f);
            Assert.Equal(CurrentZoomState.ZoomingIn, ZoomState);
            Assert.Equal(32.5f, Fov);
            Engine.Run(0.3f);
            Assert.Equal(CurrentZoomState.ZoomingOut, ZoomState);
            Engine.Run(1f);
            Assert.Equal(CurrentZoomState.Fixed, ZoomState);
            Assert.Equal(65f, Fov);

            // Attack stays pressed from here on: switching to the mace ends the zoom, and with
            // zoom switched off the bow taken up again draws past half with no zoom.
            ZInput.Press("Attack");
            Engine.Run(0.5f);
            Assert.True(Fov < 60f);
            player.UseHotbarItem(3);
            Engine.Run(1.1f);
            Assert.Equal(CurrentZoomState.Fixed, ZoomState);
            Assert.Equal(65f, Fov);

            ConfigBowZoomEnabled.Value = Toggle.Off;
            player.UseHotbarItem(2);
            Engine.Run(1.2f);
            Assert.True(player.GetAttackDrawPercentage() > 0.5f);
            Assert.Equal(CurrentZoomState.Fixed, ZoomState);
            Assert.Equal(65f, Fov);
        }
        finally
        {
            putBack();
        }
    }

    [Fact]
    public void TheCrosshairSettingsShowOrHideTheCrosshairAndTheBowCrosshair()
    {
        Action putBack = Arm(out _);
        try
        {
            IsCrosshairVisible.Value = Toggle.Off;
            // With the main crosshair off, the bow crosshair still shows.
            Engine.Tick();
            Assert.False(Hud.instance.m_crosshair.enabled);
            Assert.True(Hud.instance.m_crosshairBow.enabled);

            IsCrosshairVisible.Value = Toggle.On;
            IsBowCrosshairVisible.Value = Toggle.Off;
            ZInput.Press("Attack");
            Engine.Run(0.3f);
            Assert.True(Hud.instance.m_crosshair.enabled);
            Assert.False(Hud.instance.m_crosshairBow.enabled);
        }
        finally
        {
            putBack();
        }
    }

    [Fact]
    public void DrawingPastATenthWalksAndLoosingReleasesOnlyTheWalkItForced()
    {
        Action putBack = Arm(out Player player);
        try
        {
            ZInput.Press("ToggleWalk");
            Engine.Run(0.2f);
            ZInput.Release("ToggleWalk");
            Assert.True(player.GetWalk());
            player.SetWalk(false);

            ZInput.Press("Attack");
            // Walk is forced once the draw passes a tenth: not yet at 0.06 s, but by 0.16 s.
            Engine.Run(0.06f);
            Assert.False(player.GetWalk());
            Engine.Run(0.1f);
            Assert.True(player.GetWalk());
            Loose();
            Engine.Tick();
            Assert.False(player.GetWalk());

            BowDrawMovementSpeedReductionEnabled.Value = Toggle.Off;
            ZInput.Press("Attack");
            Engine.Run(0.5f);
            Assert.False(player.GetWalk());
        }
        finally
        {
            putBack();
        }
    }

    [Fact]
    public void WhileDrawingOnlyTheCancelKeyBlocksAndWhileZoomingInBlockIsHeldBack()
    {
        Action putBack = Arm(out Player player);
        try
        {
            ZInput.Press("Attack");
            // Block held along with the draw is ignored; only E, the cancel key here, blocks,
            // which drops the draw to 0 without firing, so all 20 arrows stay.
            ZInput.Press("Block");
            Engine.Run(0.5f);
            Assert.False(player.m_blocking);
            Input.SetKey(KeyCode.E, true);
            Engine.Tick();
            Assert.True(player.m_blocking);
            Assert.Equal(0f, player.GetAttackDrawPercentage());
            ZInput.Release("Attack");
            Engine.Tick();
            Input.SetKey(KeyCode.E, false);
            Assert.Equal(20, player.GetInventory().CountItems("Wood arrow"));

            ZInput.Release("Block");
            Input.SetKey(KeyCode.Mouse1, true);
            // The zoom key is held, so after loosing the view is still zooming in and block stays
            // held back until the key is let go.
            ZInput.Press("Attack");
            Engine.Run(0.5f);
            Loose();
            ZInput.Press("Block");
            Engine.Tick();
            Assert.False(player.m_blocking);
            Input.SetKey(KeyCode.Mouse1, false);
            // The HUD's zoom and the player's controls may update in either order within a frame.
            Engine.Run(0.04f);
            Assert.True(player.m_blocking);
        }
        finally
        {
            putBack();
        }
    }
}

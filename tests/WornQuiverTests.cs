/*
 * Tests the quiver model worn on a character's back: how remote characters rebuild it from the
 * four values their owner writes to the ZDO, how the number and look of the arrows follow the
 * fill, ammo and arrow-visual setting, how copies are stripped of components, how the hide, attach
 * point and position settings rebuild every model, how a character without a ZDO uses its own
 * item, and how a vanity choice from the inventory mod replaces the worn quiver. Wear sets up a
 * local wearer and a remote character and hands back the clean-up that each test runs in finally.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BowsBeforeHoes;
using BowsBeforeHoes.Managers;
using BowsBeforeHoes.QuiverFunctionality;
using BowsBeforeHoes.Util;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static BowsBeforeHoes.BowsBeforeHoesPlugin;
using Object = UnityEngine.Object;

public class WornQuiverTests
{
    /// <summary>
    /// The four ZDO keys the first test copies from the local player to the remote one to stand in
    /// for what the owner syncs.
    /// </summary>
    private static readonly int[] Keys = { QuiverVisual.ZdoQuiverItem, QuiverVisual.ZdoQuiverFill, QuiverVisual.ZdoQuiverAmmo, QuiverVisual.ZdoQuiverStyle };

    // The local player wearing the quiver with the stacks in it, and a remote character owned elsewhere; the returned action puts everything back.
    private static Action Wear(string quiver, out Player player, out Player remote, params (string Name, int Amount)[] stacks)
    {
        Player p = player = Session.Start();
        p.UnequipAllItems();
        p.GetInventory().m_inventory.Clear();
        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(quiver), 1);
        // Passing true gets the quiver's stored inventory, which is where the arrows for the fill
        // go.
        Inventory stored = DummyItemDataThingy.Get(p.GetInventory().GetItemAt(0, 0), true).Inventory;
        foreach ((string name, int amount) in stacks) stored.AddItem(ObjectDB.instance.GetItemPrefab(name), amount);
        p.UseHotbarItem(1);
        Player r = remote = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(30f, 0f, 0f), Quaternion.identity).GetComponent<Player>();
        // Setting another owner on the remote's ZDO makes it a character owned elsewhere, so it
        // draws from ZDO values rather than its own inventory.
        r.m_nview.GetZDO().SetOwner(2);
        return () =>
        {
            // The settings the tests change are reset to their defaults because config entries
            // outlive the test.
            foreach (ConfigEntryBase entry in new ConfigEntryBase[] { HideOwnQuiver, QuiverAttachPoint, QuiverPosition, QuiverArrowVisuals })
                entry.BoxedValue = entry.DefaultValue;
            Object.Destroy(r.gameObject);
            p.UnequipAllItems();
            p.GetInventory().m_inventory.Clear();
            Engine.Tick();
        };
    }

    // What the remote character's owner sends: item, fill, ammo and style in its ZDO.
    private static QuiverFiller Show(Player remote, string item, int fill, string ammo = "")
    {
        ZDO zdo = remote.m_nview.GetZDO();
        zdo.Set(QuiverVisual.ZdoQuiverItem, item.GetStableHashCode());
        zdo.Set(QuiverVisual.ZdoQuiverFill, fill);
        // No ammo is written as 0 rather than the hash of an empty string.
        zdo.Set(QuiverVisual.ZdoQuiverAmmo, ammo == "" ? 0 : ammo.GetStableHashCode());
        Engine.Tick();
        return Worn(remote);
    }

    private static QuiverFiller Worn(Component character) => character.GetComponentInChildren<QuiverFiller>();

    private static GameObject[] Arrows(QuiverFiller worn) => worn.mLoadVis.Select(l => l.mGameobject).ToArray();

    private static int Shown(QuiverFiller worn) => Arrows(worn).Count(a => a.activeSelf);

    /// <summary>
    /// Mesh name and material name of the first arrow, joined by a space.
    /// </summary>
    private static string Look(QuiverFiller worn) =>
        Arrows(worn)[0].GetComponent<MeshFilter>().sharedMesh.name + " " + Arrows(worn)[0].GetComponent<MeshRenderer>().sharedMaterial.name;

    [Fact]
    public void ARemoteCharacterShowsTheQuiverItsOwnerWroteToTheZdo()
    {
        Action putBack = Wear("BBH_Leather_Quiver", out Player player, out Player remote, ("ArrowWood", 30), ("ArrowFlint", 90));
        try
        {
            // The remote has nothing to show until its ZDO carries quiver values.
            Assert.Null(Worn(remote));
            // The local quiver needs this time to write its values to its ZDO before they are
            // copied.
            Engine.Run(1.1f);
            foreach (int key in Keys) remote.m_nview.GetZDO().Set(key, player.m_nview.GetZDO().GetInt(key));
            Engine.Tick();

            QuiverFiller worn = Worn(remote);
            Assert.Equal("BBH_Leather_Quiver_Quiver", worn.name);
            Assert.Equal("Spine2", worn.transform.parent.name);
            // These expected values are the default attach bone, position and scale for a worn
            // quiver.
            Assert.Equal(new Vector3(0f, 0.2f, -0.15f), worn.transform.localPosition);
            Assert.Equal(new Vector3(0.95f, 0.95f, 0.95f), worn.transform.localScale);
            Assert.Equal(3, Shown(worn));
            Assert.Equal("BBH_QuiverArrow Plain", Look(worn));
        }
        finally
        {
            putBack();
        }
    }

    [Fact]
    public void TheArrowsFollowTheFillAndTakeTheLookOfAKnownAmmoAsSetAndTheCopyIsStripped()
    {
        Action putBack = Wear("BBH_Runed_Quiver", out _, out Player remote);
        Transform attach = ObjectDB.instance.GetItemPrefab("BBH_Ranger_Quiver").transform.Find("attach");
        Component[] added = new[] { typeof(ZNetView), typeof(LODGroup), typeof(Light), typeof(BoxCollider) }.Select(attach.gameObject.AddComponent).ToArray();
        try
        {
            // With no ammo written, no arrows are shown whatever the fill; the expected counts
            // elsewhere fit one arrow per started ten of fill, so 100 gives 10, 11 gives 2, 10
            // gives 1 and 50 gives 5.
            Assert.Equal(0, Shown(Show(remote, "BBH_Runed_Quiver", 100)));
            QuiverFiller worn = Show(remote, "BBH_Runed_Quiver", 100, "ArrowSilver");
            Assert.Equal(10, Shown(worn));
            Assert.Equal("BBH_QuiverArrow BBH_Placeholder", Look(worn));
            Assert.Equal(2, Shown(Show(remote, "BBH_Runed_Quiver", 11, "ArrowWood")));
            // The filler found earlier is still used, so the test expects the same model to be
            // kept and only its arrows changed while the quiver item stays the same.
            Assert.Equal("BBH_QuiverArrow Plain", Look(worn));

            QuiverArrowVisuals.Value = ArrowVisMode.MeshAndMaterial;
            Assert.Equal(1, Shown(Show(remote, "BBH_Runed_Quiver", 10, "ArrowObsidian")));
            Assert.Equal("ArrowMesh Plain", Look(worn));
            QuiverArrowVisuals.Value = ArrowVisMode.ModArrow;
            Show(remote, "BBH_Runed_Quiver", 10, "ArrowFlint");
            Assert.Equal("BBH_QuiverArrow BBH_Placeholder", Look(worn));

            worn = Show(remote, "BBH_Ranger_Quiver", 50, "ArrowFlint");
            Assert.Equal(5, Shown(worn));
            // The components added to the prefab's attach object above must be gone from the worn
            // copy, and its collider must be present but disabled.
            Assert.Empty(worn.GetComponentsInChildren<ZNetView>(true).Concat<Component>(worn.GetComponentsInChildren<LODGroup>(true)).Concat(worn.GetComponentsInChildren<Light>(true)));
            Assert.False(worn.GetComponentInChildren<BoxCollider>(true).enabled);
        }
        finally
        {
            // DestroyImmediate removes the added components at once, so the shared prefab is back
            // to its own components before any later test copies it.
            foreach (Component component in added) Object.DestroyImmediate(component);
            putBack();
        }
    }

    [Fact]
    public void HidingOwnQuiverHidesOnlyTheLocalOneAndChangingTheSettingsRebuildsEveryModel()
    {
        Action putBack = Wear("BBH_Seeker_Quiver", out Player player, out Player remote);
        try
        {
            Show(remote, "BBH_Seeker_Quiver", 0);
            // Hiding applies only to the local player's quiver; the remote one stays.
            HideOwnQuiver.Value = Toggle.On;
            Engine.Tick();
            Assert.Null(Worn(player));
            Assert.NotNull(Worn(remote));
            HideOwnQuiver.Value = Toggle.Off;
            Engine.Tick();
            Assert.NotNull(Worn(player));

            QuiverPosition.Value = new Vector3(0f, 0.5f, 0f);
            QuiverAttachPoint.Value = "Hips";
            Engine.Tick();
            foreach (Player character in new[] { player, remote })
            {
                Assert.Equal("Hips", Worn(character).transform.parent.name);
                Assert.Equal(new Vector3(0f, 0.5f, 0f), Worn(character).transform.localPosition);
            }

            // The test expects no quiver model on the local player for this attach point.
            QuiverAttachPoint.Value = "Tail";
            Engine.Tick();
            Assert.Null(Worn(player));
        }
        finally
        {
            putBack();
        }
    }

    [Fact]
    public void ACharacterWithoutAZdoDrawsItsOwnValues()
    {
        Session.Start();
        // Forcing ZNetView init off makes the spawned player have no ZDO; it is switched back
        // straight after so other spawns are normal.
        ZNetView.m_forceDisableInit = true;
        Player preview = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(0f, 0f, 30f), Quaternion.identity).GetComponent<Player>();
        ZNetView.m_forceDisableInit = false;
        try
        {
            preview.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BBH_Runed_Quiver"), 1);
            ItemDrop.ItemData quiver = preview.GetInventory().GetItemAt(0, 0);
            DummyItemDataThingy.Get(quiver, true).Inventory.AddItem(ObjectDB.instance.GetItemPrefab("ArrowWood"), 40);
            preview.EquipItem(quiver);
            Engine.Run(1.1f);
            // With no ZDO the character draws from its own equipped quiver, so 40 wood arrows give
            // 4 arrows.
            Assert.Equal(4, Shown(Worn(preview)));
        }
        finally
        {
            Object.Destroy(preview.gameObject);
        }
    }

    [Fact]
    public void WithTheInventoryModAVanityQuiverChosenForTheSlotIsShownInsteadOfTheWornOne()
    {
        Action putBack = Wear("BBH_Runed_Quiver", out Player player, out _);
        var info = Assert.Single(Chainloader.LoadPlugin(typeof(AzuEPI.API).Assembly));
        try
        {
            // Running ZNetScene's Awake again once the inventory mod is loaded lets the quivers be
            // registered with its API, one vanity entry for each quiver in QuiverList.
            AccessTools.Method(typeof(ZNetScene), "Awake").Invoke(ZNetScene.instance, null);
            string slot = Localization.instance.Localize("$bbh_slot_quiver");
            Assert.Equal(QuiverList.Count, AzuEPI.API.SlotVanity[slot].Count);

            AzuEPI.API.ChosenVanity[(player.m_visEquipment, slot)] = "BBH_Yagluth_Quiver";
            Engine.Tick();
            Assert.Equal("BBH_Yagluth_Quiver_Quiver", Worn(player).name);
            // Choosing an item that is not a quiver falls back to the quiver actually worn.
            AzuEPI.API.ChosenVanity[(player.m_visEquipment, slot)] = "ArrowWood";
            Engine.Tick();
            Assert.Equal("BBH_Runed_Quiver_Quiver", Worn(player).name);
        }
        finally
        {
            // The mod's API holds its choices and slots in static collections, and its plugin
            // entry stays registered, so all of them are cleared here.
            AzuEPI.API.ChosenVanity.Clear();
            AzuEPI.API.Slots.Clear();
            Chainloader.PluginInfos.Remove(info.Metadata.GUID);
            Object.Destroy(info.Instance);
            putBack();
        }
    }
}

using System.Linq;
using UnityEngine;
using Xunit;

public class DeepNorthArrowTests
{
    [Fact]
    public void FrostfireArrowsAreCraftedWithTheOrbAndHitWithTheFrostOrbsStaffsBite()
    {
        Player player = Shooting.Ready();
        Inventory bag = player.GetInventory();
        Shooting.Give(player, "FlametalNew", equip: false);
        Shooting.Give(player, "OrbFrostFire", equip: false);
        InventoryGui.instance.m_craftRecipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "FrostfireArrow");
        InventoryGui.instance.DoCrafting(player);
        ItemDrop.ItemData arrows = Assert.Single(bag.GetAllItems());
        Assert.Equal(("FrostfireArrow", 20), (arrows.m_dropPrefab.name, arrows.m_stack));

        player.EquipItem(arrows);
        Shooting.Give(player, "BowSpineSnap");
        Character dummy = Shooting.Dummy(8f);
        Projectile shot = Shooting.Loose(1.1f);
        Assert.Equal("bow_projectile_frostfirearrow(Clone)", shot.name);
        Assert.NotNull(shot.m_visual.transform.Find("effect_visual"));
        Engine.Run(1f);

        Assert.Equal(1000f - 65f - 25f - 25f, dummy.GetHealth());
        Assert.Equal(1, Shooting.Clear("vfx_FrostOrbs(Clone)"));
        Shooting.Clear("TrainingDummy(Clone)", "FrostfireArrow(Clone)");
        InventoryGui.instance.m_craftRecipe = null;
        Shooting.Ready();
    }

    [Fact]
    public void ThunderbloodArrowsCarryLightningAndBothArrowsComeBackWhenObjectDBCopiesAnother()
    {
        Session.Start();
        var menu = new GameObject("Menu");
        menu.SetActive(false);
        ObjectDB vanilla = menu.AddComponent<ObjectDB>(), copy = menu.AddComponent<ObjectDB>();
        vanilla.m_items = World.Content.LoadAllAssets<GameObject>().Where(p => p.GetComponent<ItemDrop>()).ToList();
        vanilla.m_recipes = World.Content.LoadAllAssets<Recipe>().ToList();
        copy.CopyOtherDB(vanilla);

        var thunder = copy.GetItemPrefab("ThunderbloodArrow").GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal((65f, 0f, 0f, 50f), (thunder.m_damages.m_pierce, thunder.m_damages.m_fire, thunder.m_damages.m_frost, thunder.m_damages.m_lightning));
        var projectile = thunder.m_attack.m_attackProjectile.GetComponent<Projectile>();
        var staff = copy.GetItemPrefab("StaffThunderBlood").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile.GetComponent<Projectile>();
        Assert.Same(staff.m_hitEffects, projectile.m_hitEffects);
        Assert.NotNull(projectile.m_visual.transform.Find("effect_visual"));
        Assert.Same(ZNetScene.instance.GetPrefab("bow_projectile_thunderbloodarrow"), projectile.gameObject);
        Assert.Equal("ArrowBloodGold_projectile", copy.GetItemPrefab("ArrowBloodGold").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile.name);

        Assert.NotNull(copy.GetItemPrefab("FrostfireArrow"));
        Recipe recipe = copy.m_recipes.Single(r => r.name == "Recipe_ThunderbloodArrow");
        Assert.Equal(20, recipe.m_amount);
        Assert.Equal(new[] { "FlametalNew", "OrbThunderBlood" }, recipe.m_resources.Select(r => r.m_resItem.name));
        Assert.Contains(copy.m_recipes, r => r.name == "Recipe_FrostfireArrow");
        Object.Destroy(menu);
    }
}

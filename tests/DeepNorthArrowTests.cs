/*
 * Checks frostfire arrows from crafting to their hit, and that thunderblood arrows keep their
 * damage, projectile and recipe in an ObjectDB filled by CopyOtherDB.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Shooting;

public class DeepNorthArrowTests
{
    [Fact]
    public void FrostfireArrowsAreCraftedWithTheOrbAndBiteLikeTheStaff()
    {
        Player player = Ready();
        Give(player, "FlametalNew", equip: false);
        Give(player, "OrbFrostFire", equip: false);
        // Crafts the frostfire recipe once; the bag then holds a single stack of 20 arrows and
        // nothing else, so the flametal and orb were used up.
        InventoryGui.instance.m_craftRecipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "FrostfireArrow");
        InventoryGui.instance.DoCrafting(player);
        ItemDrop.ItemData arrows = Assert.Single(player.GetInventory().GetAllItems());
        Assert.Equal(("FrostfireArrow", 20), (arrows.m_dropPrefab.name, arrows.m_stack));

        player.EquipItem(arrows);
        Give(player, "BowSpineSnap");
        Character dummy = Dummy();
        dummy.m_health = 1000f;
        dummy.SetHealth(1000f);
        Assert.NotNull(Loose(1.1f).m_visual.transform.Find("effect_visual"));
        Engine.Run(1f);
        // The arrow's 65 and then two more hits of 25 leave the dummy at 885.
        Assert.Equal(1000f - 65f - 25f - 25f, dummy.GetHealth());
        Assert.Equal(1, Clear("vfx_FrostOrbs(Clone)"));

        Clear("TrainingDummy(Clone)", "FrostfireArrow(Clone)");
        InventoryGui.instance.m_craftRecipe = null;
        Ready();
    }

    [Fact]
    public void ThunderbloodArrowsStrikeWithLightningAndReturnInACopiedObjectDB()
    {
        Session.Start();
        var menu = new GameObject("Menu");
        // Inactive, so Unity wakes neither ObjectDB added to it; the test fills and copies them by
        // hand.
        menu.SetActive(false);
        ObjectDB vanilla = menu.AddComponent<ObjectDB>(), copy = menu.AddComponent<ObjectDB>();
        vanilla.m_items = World.Content.LoadAllAssets<GameObject>().Where(p => p.GetComponent<ItemDrop>()).ToList();
        vanilla.m_recipes = World.Content.LoadAllAssets<Recipe>().ToList();
        copy.CopyOtherDB(vanilla);

        Attack Attack(string item) => copy.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
        var damage = copy.GetItemPrefab("ThunderbloodArrow").GetComponent<ItemDrop>().m_itemData.m_shared.m_damages;
        Assert.Equal((65f, 0f, 0f, 50f), (damage.m_pierce, damage.m_fire, damage.m_frost, damage.m_lightning));
        Assert.Same(ZNetScene.instance.GetPrefab("bow_projectile_thunderbloodarrow"), Attack("ThunderbloodArrow").m_attackProjectile);
        // ArrowBloodGold, by contrast, keeps its own projectile.
        Assert.Equal("ArrowBloodGold_projectile", Attack("ArrowBloodGold").m_attackProjectile.name);
        Recipe recipe = copy.m_recipes.Single(r => r.name == "Recipe_ThunderbloodArrow");
        Assert.Equal(20, recipe.m_amount);
        Assert.Equal(new[] { "FlametalNew", "OrbThunderBlood" }, recipe.m_resources.Select(r => r.m_resItem.name));
        Object.Destroy(menu);
    }
}

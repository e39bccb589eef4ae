// Readies the player, hands out items, shoots with the attack button and clears what shots leave.
using System.Linq;
using HarmonyLib;
using UnityEngine;

internal static class Shooting
{
    // The player at the origin facing along z, pitched down, unarmed, with no items and no eitr; no shots in the air.
    internal static Player Ready(float pitch = 0f)
    {
        Player player = Session.Start();
        foreach (Projectile shot in Object.FindObjectsOfType<Projectile>()) Object.Destroy(shot.gameObject);
        SetEitr(player, 0f);
        player.UnequipAllItems();
        player.GetInventory().m_inventory.Clear();
        player.transform.position = Vector3.zero;
        player.transform.rotation = Quaternion.Euler(pitch, 0f, 0f);
        return player;
    }

    // The eitr the player's food gives.
    internal static void SetEitr(Player player, float eitr) => AccessTools.Field(typeof(Character), "m_eitr").SetValue(player, eitr);

    internal static ItemDrop.ItemData Give(Player player, string name, int amount = 1, bool equip = true)
    {
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(name), amount);
        ItemDrop.ItemData item = player.GetInventory().GetAllItems().Last(i => i.m_dropPrefab.name == name);
        if (equip) player.EquipItem(item);
        return item;
    }

    // Draws for the seconds, lets go and returns the projectile that flew, if any.
    internal static Projectile Loose(float draw)
    {
        ZInput.Press("Attack");
        Engine.Run(draw);
        ZInput.Release("Attack");
        var before = Object.FindObjectsOfType<Projectile>();
        Engine.Tick();
        return Object.FindObjectsOfType<Projectile>().Except(before).FirstOrDefault();
    }

    // Destroys the objects of those names and counts them.
    internal static int Clear(params string[] names)
    {
        var found = Object.FindObjectsOfType<Transform>().Where(t => names.Contains(t.name)).ToArray();
        foreach (Transform t in found) Object.Destroy(t.gameObject);
        return found.Length;
    }

    internal static Character Dummy() =>
        Object.Instantiate(ZNetScene.instance.GetPrefab("TrainingDummy"), Vector3.forward * 8f, Quaternion.identity).GetComponent<Character>();
}

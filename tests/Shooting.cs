// Readies the local player, hands out and equips items, draws and looses the bow with the attack
// button, and clears what the shots left in the world.
using System.Linq;
using UnityEngine;

internal static class Shooting
{
    /// <summary>The player at the origin, facing along z and pitched down by the degrees, unarmed, with an empty bag.</summary>
    internal static Player Ready(float pitch = 0f)
    {
        Player player = Session.Start();
        player.UnequipAllItems();
        player.GetInventory().m_inventory.Clear();
        player.transform.position = Vector3.zero;
        player.transform.rotation = Quaternion.Euler(pitch, 0f, 0f);
        return player;
    }

    /// <summary>Puts the items in the bag and equips the stack they went to.</summary>
    internal static ItemDrop.ItemData Give(Player player, string name, int amount = 1, bool equip = true)
    {
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(name), amount);
        ItemDrop.ItemData item = player.GetInventory().GetAllItems().Last(i => i.m_dropPrefab.name == name);
        if (equip) player.EquipItem(item);
        return item;
    }

    /// <summary>Holds attack for the seconds, lets go, and returns the projectile that flew off, if any.</summary>
    internal static Projectile Loose(float draw)
    {
        ZInput.Press("Attack");
        Engine.Run(draw);
        ZInput.Release("Attack");
        var before = Object.FindObjectsOfType<Projectile>().ToHashSet();
        Engine.Tick();
        return Object.FindObjectsOfType<Projectile>().FirstOrDefault(p => !before.Contains(p));
    }

    /// <summary>Destroys the spawned objects of those names and returns how many there were.</summary>
    internal static int Clear(params string[] names)
    {
        GameObject[] found = Object.FindObjectsOfType<Transform>().Select(t => t.gameObject)
            .Where(go => names.Contains(go.name)).ToArray();
        foreach (GameObject go in found) Object.Destroy(go);
        return found.Length;
    }

    /// <summary>A training dummy standing that far ahead, with plenty of health.</summary>
    internal static Character Dummy(float distance)
    {
        var dummy = Object.Instantiate(ZNetScene.instance.GetPrefab("TrainingDummy"), new Vector3(0f, 0f, distance), Quaternion.identity)
            .GetComponent<Character>();
        dummy.m_health = 1000f;
        dummy.SetHealth(1000f);
        return dummy;
    }
}

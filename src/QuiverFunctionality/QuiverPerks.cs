/*
 * Quiver perks keyed by the prefab name of the equipped quiver, with values that step up at
 * qualities 2 and 4, applied only for the local player. The FireProjectileBurst prefix sets the
 * shared firing field so Projectile.Setup knows which attack spawned each projectile. SpawnOnHit
 * settles whether an arrow drops and records it in Dropped, which OnHit reads and clears to decide
 * Bonecrest refunds. The dodge patch stores lastDodge for the draw-percentage patch. Player.Update
 * refreshes tracked minimap pins and the Poise effect, and the tooltip patch prints perk text,
 * scaled values and slot counts.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BowsBeforeHoes.Managers;
using BowsBeforeHoes.Util;
using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes.QuiverFunctionality;

// Quiver perks, keyed by the prefab name of the equipped quiver.
internal static class QuiverPerks
{
	internal const string Runed = "BBH_Runed_Quiver", Leather = "BBH_Leather_Quiver", BlackForest = "BBH_BlackForest_Quiver", Bonecrest = "BBH_Bonecrest_Quiver",
		Ranger = "BBH_Ranger_Quiver", PlainsLox = "BBH_PlainsLox_Quiver", Yagluth = "BBH_Yagluth_Quiver", Seeker = "BBH_Seeker_Quiver", OdinPlus = "BBH_OdinPlus_Quiver", Eitr = "BBH_Eitr_Quiver", Frostbound = "BBH_Frostbound_Quiver";

	/// <summary>
	/// Fraction of maximum eitr the player must hold before Eitr Fletching pays.
	/// </summary>
	internal const float EitrFloor = 0.5f;

	// Localization keys ($bbh_perk_<key>, $bbh_perk_<key>_description), rendered by the tooltip.
	internal static readonly Dictionary<string, string> Perks = new()
	{
		[Runed] = "fletcher", [Leather] = "hush", [BlackForest] = "tracker", [Bonecrest] = "harvest", [Ranger] = "quicknock",
		[PlainsLox] = "stampede", [Yagluth] = "kingsvolley", [Seeker] = "hive", [OdinPlus] = "poise", [Eitr] = "eitrfletching", [Frostbound] = "rimefletching"
	};

	// Per-perk value at levels 0-2 (see Level) and the suffix it is shown with. Value() reads it and the tooltip prints it.
	internal static readonly Dictionary<string, (float[] Values, string Suffix)> Scaling = new()
	{
		[Runed] = (new[] { 0f, 15f, 30f }, "%"), [Leather] = (new[] { 0f, 25f, 50f }, "%"), [BlackForest] = (new[] { 45f, 70f, 90f }, " s"),
		[Bonecrest] = (new[] { 0f, 10f, 20f }, "%"), [Ranger] = (new[] { 1.5f, 2f, 2.5f }, " s"), [PlainsLox] = (new[] { 60f, 80f, 100f }, ""),
		[Seeker] = (new[] { 12f, 16f, 20f }, "°"), [Eitr] = (new[] { 8f, 6.5f, 5f }, " eitr"), [OdinPlus] = (new[] { 3f, 2.5f, 2f }, " m/s"), [Frostbound] = (new[] { 100f, 95f, 90f }, "%")
	};

	/// <summary>
	/// Status effect hash given to Frostbound arrows that carry no effect of their own.
	/// </summary>
	internal static readonly int FrostHash = "Frost".GetStableHashCode();

	/// <summary>
	/// Quality 1 gives level 0, qualities 2 and 3 give level 1, and quality 4 or more gives level
	/// 2.
	/// </summary>
	internal static int Level(int quality) => (quality >= 2 ? 1 : 0) + (quality >= 4 ? 1 : 0);

	internal static float Value(string quiver, Character? character)
	{
		float[] values = Scaling[quiver].Values;
		// The quiver must be a key of Scaling, or the indexer throws. Level 0 is used when the
		// character is not a humanoid or has no quiver equipped.
		return values[character is Humanoid humanoid && humanoid.GetEquippedQuiver() is { } quiverItem ? Level(quiverItem.m_quality) : 0];
	}

	// Eitr Fletching: arrows are paid for with eitr instead of being consumed, as long as the player has the cost
	// and at least half of the eitr pool. Arrows in SpecialArrows.SpentOnHit are never paid for. Returns whether it paid.
	internal static bool PayWithEitr(Humanoid character, ItemDrop.ItemData? ammo)
	{
		if (ammo is null || character is not Player player || !Has(player, Eitr) || ammo.m_shared.m_ammoType != "$ammo_arrows" ||
		    ammo.m_dropPrefab is { } prefab && SpecialArrows.SpentOnHit.Contains(prefab.name))
		{
			return false;
		}
		float pay = Value(Eitr, player);
		// The player needs the larger of the cost and half the pool: at level 0 with 100 maximum
		// eitr they need 50; with 10 maximum eitr they need 8.
		if (player.GetEitr() < Mathf.Max(pay, player.GetMaxEitr() * EitrFloor))
		{
			return false;
		}
		player.UseEitr(pay);
		return true;
	}

	// Tints the prefab's renderers using copies of their materials, so the original materials stay unchanged.
	internal static void Tint(GameObject prefab, Color color, Color emission)
	{
		// Maps each original material to its tinted copy, so a material shared by several
		// renderers is copied once.
		Dictionary<UnityEngine.Material, UnityEngine.Material> done = new();
		foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
		{
			if (renderer is ParticleSystemRenderer)
			{
				continue;
			}
			renderer.sharedMaterials = renderer.sharedMaterials.Select(m =>
			{
				if (m == null)
				{
					return m;
				}
				if (!done.TryGetValue(m, out UnityEngine.Material tinted))
				{
					tinted = new UnityEngine.Material(m) { name = m.name + " (Frostbound)" };
					if (tinted.HasProperty("_Color"))
					{
						// Multiplies the existing base color rather than replacing it.
						tinted.color = tinted.color * color;
					}
					if (tinted.HasProperty("_EmissionColor"))
					{
						tinted.EnableKeyword("_EMISSION");
						tinted.SetColor("_EmissionColor", emission);
					}
					done[m] = tinted;
				}
				return tinted;
			}).ToArray();
		}
	}

	// The quiver perk key for a character's effect item, or null.
	internal static string? Equipped(Character character)
	{
		if (character is not Humanoid humanoid || humanoid.GetEquippedQuiver()?.m_dropPrefab is not { } prefab)
		{
			return null;
		}
		return prefab.name;
	}

	/// <summary>
	/// Only the local player ever has a perk.
	/// </summary>
	internal static bool Has(Character? character, string quiver) => character != null && character == Player.m_localPlayer && Equipped(character) == quiver;

	internal static bool IsLocalBowShot(Attack attack) => attack.m_bowDraw && attack.m_character == Player.m_localPlayer;

	// The local bow attack currently firing its burst, set around FireProjectileBurst so the projectiles it sets up get the perks.
	internal static Attack? firing;

	// Yagluth's volley: every 5th local bow shot fires a second burst.
	internal const int VolleyEvery = 5;
	/// <summary>
	/// Counts local bow bursts fired with the Yagluth quiver; volleying stops the extra burst from
	/// triggering another.
	/// </summary>
	internal static int volleyCount;
	internal static bool volleying;

	// Ranger's Quick Nock: a loose right after a dodge lands as a full-power shot.
	internal static float lastDodge = -100f;

	// Black Forest tracker: enemies hit keep a minimap pin until their time runs out.
	private static readonly Dictionary<Character, (Minimap.PinData Pin, float End)> Tracked = new();

	// Tracked pins follow their targets every 0.25 s.
	private static float nextPinUpdate;

	internal static void Track(Character target)
	{
		if (Minimap.instance == null || target.IsPlayer())
		{
			return;
		}
		// The pin's end time is now plus the perk's seconds, so level 0 gives 45 s.
		float end = Time.time + Value(BlackForest, Player.m_localPlayer);
		// Hitting an already tracked target only extends its time and keeps its pin.
		if (Tracked.TryGetValue(target, out (Minimap.PinData Pin, float End) tracked))
		{
			Tracked[target] = (tracked.Pin, end);
			return;
		}
		Minimap minimap = Minimap.instance;
		Minimap.PinData pin = new()
		{
			m_type = Minimap.PinType.Icon3,
			m_name = Localization.instance.Localize(target.m_name),
			m_pos = target.transform.position,
			m_icon = minimap.GetSprite(Minimap.PinType.Icon3)
		};
		pin.m_NamePinData = new Minimap.PinNameData(pin);
		minimap.m_pins.Add(pin);
		minimap.m_pinUpdateRequired = true;
		Tracked[target] = (pin, end);
	}

	internal static void UpdateTracked()
	{
		if (Tracked.Count == 0 || Time.time < nextPinUpdate || Minimap.instance == null)
		{
			return;
		}
		// Throttles pin updates to four per second.
		nextPinUpdate = Time.time + 0.25f;
		// ToList takes a snapshot because entries are removed while iterating.
		foreach (Character character in Tracked.Keys.ToList())
		{
			(Minimap.PinData pin, float end) = Tracked[character];
			// Pins are removed once the character is destroyed, dead or past its end time.
			if (character == null || character.GetHealth() <= 0f || Time.time > end)
			{
				Minimap.instance.RemovePin(pin);
				Tracked.Remove(character);
			}
			else
			{
				pin.m_pos = character.transform.position;
			}
		}
	}

	// Bonecrest Harvest: an arrow that did not drop comes back if the target died, otherwise with the given chance.
	internal static IEnumerator RefundIfKilled(Player player, Character target, ItemDrop.ItemData ammo, float hitChance)
	{
		// Waits 0.6 s, then refunds if the target is gone or dead. Otherwise it refunds only when
		// Random.value falls below hitChance, so 0.2 gives a 20% chance.
		yield return new WaitForSeconds(0.6f);
		if (target != null && target.GetHealth() > 0f && UnityEngine.Random.value >= hitChance)
		{
			yield break;
		}
		if (player == null || ammo.m_dropPrefab == null)
		{
			yield break;
		}
		ItemDrop.ItemData refund = ammo.Clone();
		refund.m_stack = 1;
		// When the inventory is full, the refund drops just above the player.
		if (!player.GetInventory().AddItem(refund))
		{
			ItemDrop.DropItem(refund, 1, player.transform.position + Vector3.up, Quaternion.identity);
		}
	}
}

[HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
internal static class AttackFireProjectileBurstPerkPatch
{
	private static void Prefix(Attack __instance)
	{
		if (QuiverPerks.IsLocalBowShot(__instance))
		{
			QuiverPerks.firing = __instance;
		}
	}

	private static void Postfix(Attack __instance)
	{
		// The extra burst below goes through this patch again, so its prefix sets firing once
		// more; its postfix clears firing and returns at the volleying check.
		QuiverPerks.firing = null;
		if (!QuiverPerks.IsLocalBowShot(__instance))
		{
			return;
		}
		// Any local shot ends the Quick Nock window, so one dodge grants at most one full-power
		// loose.
		QuiverPerks.lastDodge = -100f;
		if (QuiverPerks.volleying || !QuiverPerks.Has(__instance.m_character, QuiverPerks.Yagluth))
		{
			return;
		}
		// The extra burst fires on the 5th, 10th and 15th shots, and so on.
		if (++QuiverPerks.volleyCount % QuiverPerks.VolleyEvery != 0)
		{
			return;
		}
		QuiverPerks.volleying = true;
		try
		{
			__instance.FireProjectileBurst();
		}
		finally
		{
			QuiverPerks.volleying = false;
		}
	}
}

[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
internal static class ProjectileSetupPerkPatch
{
	private static void Postfix(Projectile __instance, Character owner)
	{
		Attack? attack = QuiverPerks.firing;
		// Perks only touch projectiles spawned while a local bow burst is firing.
		if (attack == null || owner != Player.m_localPlayer)
		{
			return;
		}
		switch (QuiverPerks.Equipped(owner))
		{
			case QuiverPerks.Leather:
				__instance.m_hitNoise = 0f;
				if (owner.IsCrouching())
				{
					// Crouched shots multiply the backstab bonus; 50 at level 2 gives ×1.5.
					__instance.m_backstabBonus *= 1f + QuiverPerks.Value(QuiverPerks.Leather, owner) / 100f;
				}
				break;
			case QuiverPerks.PlainsLox:
				// Only shots at full draw gain the extra force.
				if (attack.m_attackDrawPercentage >= 0.99f)
				{
					__instance.m_attackForce += QuiverPerks.Value(QuiverPerks.PlainsLox, owner);
				}
				break;
			case QuiverPerks.Seeker:
				(__instance.GetComponent<HiveHoming>() ?? __instance.gameObject.AddComponent<HiveHoming>()).m_cone = QuiverPerks.Value(QuiverPerks.Seeker, owner);
				break;
			case QuiverPerks.Frostbound:
				// Level 0 needs a full draw (0.999 after the tolerance) and level 2 needs 0.899;
				// arrows that already carry a status effect keep it.
				if (attack.m_attackDrawPercentage >= QuiverPerks.Value(QuiverPerks.Frostbound, owner) / 100f - 0.001f && __instance.m_statusEffectHash == 0)
				{
					__instance.m_statusEffectHash = QuiverPerks.FrostHash;
				}
				break;
		}
	}
}

[HarmonyPatch(typeof(Projectile), nameof(Projectile.SpawnOnHit))]
internal static class ProjectileSpawnOnHitPerkPatch
{
	internal static Projectile? Dropped;

	private static void Prefix(Projectile __instance, GameObject go, Collider collider)
	{
		// Only projectiles whose spawn-on-hit is an item drop are handled.
		if (__instance.m_spawnOnHit == null || __instance.m_spawnOnHit.GetComponent<ItemDrop>() == null)
		{
			return;
		}
		// Arrows the archery target registers as stuck never spawn a drop.
		if (collider != null && collider.GetComponent<ArcheryTarget>() is { } target && target.FindAmmoIndex(__instance) >= 0)
		{
			__instance.m_spawnOnHitChance = 0f;
			return;
		}
		if (SpecialArrows.SpentOnHit.Contains(__instance.m_spawnOnHit.name))
		{
			return;
		}
		if (QuiverPerks.Has(__instance.m_owner, QuiverPerks.Runed))
		{
			// Runed arrows add to their drop chance on hitting a character, capped at 1, and
			// always drop on any other hit.
			__instance.m_spawnOnHitChance = go != null && go.GetComponent<Character>() != null
				? Mathf.Min(1f, __instance.m_spawnOnHitChance + QuiverPerks.Value(QuiverPerks.Runed, __instance.m_owner) / 100f)
				: 1f;
		}
		// The roll is settled here and the chance forced to 1 or 0, so the game's own spawn agrees
		// with Dropped; a chance of 0.3 drops on 30% of hits.
		bool dropped = __instance.m_spawnOnHitChance >= 1f || UnityEngine.Random.value < __instance.m_spawnOnHitChance;
		__instance.m_spawnOnHitChance = dropped ? 1f : 0f;
		if (dropped)
		{
			Dropped = __instance;
		}
	}
}

[HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
internal static class ProjectileOnHitPerkPatch
{
	private static void Postfix(Projectile __instance, Collider collider)
	{
		// Dropped is read and cleared on every hit, so it never carries over to another
		// projectile.
		bool dropped = ProjectileSpawnOnHitPerkPatch.Dropped == __instance;
		ProjectileSpawnOnHitPerkPatch.Dropped = null;
		if (collider == null || !__instance.m_didHit || __instance.m_owner is not Player player || player != Player.m_localPlayer)
		{
			return;
		}
		string? quiver = QuiverPerks.Equipped(player);
		if (quiver is not (QuiverPerks.BlackForest or QuiverPerks.Bonecrest))
		{
			return;
		}
		Character? target = Projectile.FindHitObject(collider)?.GetComponent<Character>();
		if (target == null || !BaseAI.IsEnemy(player, target))
		{
			return;
		}
		if (quiver == QuiverPerks.BlackForest)
		{
			QuiverPerks.Track(target);
			return;
		}
		// Only arrows that did not drop and are not in SpentOnHit can be refunded.
		if (!dropped && __instance.m_ammo?.m_dropPrefab is { } prefab && !SpecialArrows.SpentOnHit.Contains(prefab.name))
		{
			player.StartCoroutine(QuiverPerks.RefundIfKilled(player, target, __instance.m_ammo, QuiverPerks.Value(QuiverPerks.Bonecrest, player) / 100f));
		}
	}
}

[HarmonyPatch(typeof(Player), nameof(Player.UpdateDodge))]
internal static class PlayerUpdateDodgePerkPatch
{
	private static void Postfix(Player __instance)
	{
		if (__instance.m_inDodge && QuiverPerks.Has(__instance, QuiverPerks.Ranger))
		{
			QuiverPerks.lastDodge = Time.time;
		}
	}
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackDrawPercentage))]
internal static class HumanoidGetAttackDrawPercentagePerkPatch
{
	private static void Postfix(Humanoid __instance, ref float __result)
	{
		// Only partial draws are raised; a full or zero draw is left as it is.
		if (__result <= 0f || __result >= 1f || !QuiverPerks.Has(__instance, QuiverPerks.Ranger))
		{
			return;
		}
		// Within the perk's seconds after a dodge, the draw counts as full: 1.5 s at level 0.
		if (Time.time - QuiverPerks.lastDodge <= QuiverPerks.Value(QuiverPerks.Ranger, __instance))
		{
			__result = 1f;
		}
	}
}

[HarmonyPatch(typeof(Player), nameof(Player.Update))]
internal static class PlayerUpdatePerkPatch
{
	private static void Postfix(Player __instance)
	{
		if (__instance != Player.m_localPlayer)
		{
			return;
		}
		QuiverPerks.UpdateTracked();
		// Poise applies only while the player is airborne and drawing with the OdinPlus quiver,
		// and it is refreshed every frame under those conditions.
		if (__instance.IsOnGround() || __instance.GetAttackDrawPercentage() <= 0f || !QuiverPerks.Has(__instance, QuiverPerks.OdinPlus))
		{
			return;
		}
		SEMan seMan = __instance.GetSEMan();
		StatusEffect? poise = seMan.GetStatusEffect(SpecialArrows.PoiseHash);
		if (poise != null)
		{
			poise.ResetTime();
		}
		else
		{
			poise = seMan.AddStatusEffect(SpecialArrows.PoiseHash, false, 0, 0f, -1);
		}
		if (poise is SE_Stats stats)
		{
			// Caps fall speed at the perk's value, e.g. 3 m/s at level 0.
			stats.m_maxMaxFallSpeed = QuiverPerks.Value(QuiverPerks.OdinPlus, __instance);
		}
	}
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
internal static class ItemDataGetTooltipPerkPatch
{
	private static void Postfix(ItemDrop.ItemData item, int qualityLevel, ref string __result)
	{
		if (item?.m_dropPrefab == null || !QuiverPerks.Perks.TryGetValue(item.m_dropPrefab.name, out string perk))
		{
			return;
		}
		string quiver = item.m_dropPrefab.name;
		// Uses the requested quality when it is positive, otherwise the item's own quality, and
		// never less than 1.
		int quality = Mathf.Max(1, qualityLevel > 0 ? qualityLevel : item.m_quality);
		StringBuilder text = new();
		text.Append("\n\n<color=orange>$bbh_perk_" + perk + "</color>\n$bbh_perk_" + perk + "_description");
		if (QuiverPerks.Scaling.TryGetValue(quiver, out (float[] Values, string Suffix) scaling))
		{
			float value = scaling.Values[QuiverPerks.Level(quality)];
			text.Append($"\n$bbh_perk_{perk}_stat: <color=yellow>{value:0.#}{scaling.Suffix}</color>");
			// Adds the level-2 value as a hint until quality 4 is reached.
			if (quality < 4 && item.m_shared.m_maxQuality > 1)
			{
				text.Append($"  <color=#999999>($bbh_quiver_atmax {scaling.Values[2]:0.#}{scaling.Suffix})</color>");
			}
		}
		int slots = DummyItemDataThingy.Columns(quiver, quality);
		text.Append($"\n$bbh_quiver_slots: <color=yellow>{slots}</color>");
		// Below quality 3, shows the slot count the quiver would have at quality 3.
		if (quality < 3 && item.m_shared.m_maxQuality >= 3)
		{
			text.Append($"  <color=#999999>($bbh_quiver_slotsat3 {DummyItemDataThingy.Columns(quiver, 3)})</color>");
		}
		// Variant 0 adds no style line, and neither does any variant past the end of
		// QuiverStyles.Names.
		if (item.m_variant > 0 && item.m_variant < QuiverStyles.Names.Length)
		{
			text.Append("\n$bbh_quiver_style: <color=yellow>$bbh_style_" + QuiverStyles.Names[item.m_variant] + "</color>");
		}
		__result += text.ToString();
	}
}

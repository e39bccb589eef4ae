/*
 * Defines what special arrows do when they land, as components on the projectile. ArrowEffect
 * hooks the projectile's hit event in Awake and forwards hits to each subclass's Trigger. The
 * subclasses spawn pings, bursts and prefabs taken from SpecialArrows, lay proximity snares, blink
 * the shooter, or raise a shield dome whose end BulwarkDomeLife manages. A postfix on
 * Projectile.Setup zeroes damage and force for effects marked Harmless, so those hits carry only
 * the effect. Snare slots, the blink cooldown and the one-dome-per-owner map are static, shared by
 * every instance on this client.
 */
using System.Collections.Generic;
using System.Linq;
using BowsBeforeHoes.Util;
using BepInEx;
using HarmonyLib;
using JetBrains.Annotations;
using ServerSync;
using UnityEngine;

namespace BowsBeforeHoes.Managers
{
    // Base for everything that hangs off a special arrow when it lands: only the
    // shooter's own client triggers it.
    public abstract class ArrowEffect : MonoBehaviour
    {
        /// <summary>
        /// Cached in Awake, so this component must sit on an object that has a Projectile.
        /// </summary>
        protected Projectile projectile;
        protected abstract void Trigger(Player owner, Collider collider, Vector3 point, bool water);

        protected virtual void Awake()
        {
            projectile = GetComponent<Projectile>();
            // The projectile's hit event is the only route into Trigger.
            projectile.m_onHit += OnHit;
        }

        private void OnHit(Collider collider, Vector3 hitPoint, bool water)
        {
            // Hits from projectiles owned by a creature, or by any player other than the local
            // one, stop here.
            if (projectile.m_owner is not Player owner || owner != Player.m_localPlayer)
                return;

            Trigger(owner, collider, hitPoint, water);
        }

        // The damage-less ones: their damage is zeroed after Projectile.Setup.
        public virtual bool Harmless => false;

        /// <summary>
        /// Maps the collider to its hit object and that object's Character. Returns null for a null
        /// collider or a target that is not a character.
        /// </summary>
        [CanBeNull]
        protected static Character HitCharacter(Collider collider)
        {
            if (collider == null)
                return null;

            return Projectile.FindHitObject(collider)?.GetComponent<Character>();
        }
    }

    // Ping + map reveal around the landing spot, plus a flare.
    public class SignalShot : ArrowEffect
    {
        /// <summary>
        /// In metres, passed to the minimap as the explore radius.
        /// </summary>
        private const float RevealRadius = 40f;

        protected override void Trigger(Player owner, Collider collider, Vector3 point, bool water)
        {
            // The null-conditional calls skip the ping or the reveal when chat or the minimap is
            // absent.
            Chat.instance?.SendPing(point);
            Minimap.instance?.Explore(point, RevealRadius);

            // A missing flare still leaves the ping and reveal in place, and the log line reports
            // MISSING.
            if (SpecialArrows.SignalFlare != null)
                Object.Instantiate(SpecialArrows.SignalFlare, point, Quaternion.identity);

            ArrowTesting.Log(owner,
                $"Signal: pinged and revealed {RevealRadius:0} m around a spot {Vector3.Distance(owner.transform.position, point):0} m away, flare {(SpecialArrows.SignalFlare != null ? "lit" : "MISSING")}");
        }
    }

    /// <summary>
    /// Harmless, so the arrow hits for nothing and only the burst spawned at the landing point
    /// acts.
    /// </summary>
    public class MendingShot : ArrowEffect
    {
        public override bool Harmless => true;

        protected override void Trigger(Player owner, Collider collider, Vector3 point, bool water)
        {
            SpecialArrows.Burst(SpecialArrows.MendingBurst, owner, point);
        }
    }

    public class AegisShot : ArrowEffect
    {
        public override bool Harmless => true;

        protected override void Trigger(Player owner, Collider collider, Vector3 point, bool water)
        {
            SpecialArrows.Burst(SpecialArrows.AegisBurst, owner, point, true);
        }
    }

    public class RimeShot : ArrowEffect
    {
        public override bool Harmless => true;

        protected override void Trigger(Player owner, Collider collider, Vector3 point, bool water)
        {
            SpecialArrows.Burst(SpecialArrows.RimeBurst, owner, point);
        }
    }

    /// <summary>
    /// Not Harmless, so the arrow keeps its own damage and the blast comes on top of it.
    /// </summary>
    public class SapperShot : ArrowEffect
    {
        protected override void Trigger(Player owner, Collider collider, Vector3 point, bool water)
        {
            SpecialArrows.Burst(SpecialArrows.SapperBlast, owner, point);
        }
    }

    // Lights only on a character or on something with a rigidbody.
    public class MistTorchShot : ArrowEffect
    {
        protected override void Trigger(Player owner, Collider collider, Vector3 point, bool water)
        {
            // Water, a missing prefab, no collider, or static scenery all skip the flare.
            if (water || SpecialArrows.MistFlare == null || collider == null
                || (HitCharacter(collider) == null && collider.attachedRigidbody == null))
                return;

            Object.Instantiate(SpecialArrows.MistFlare, point, Quaternion.identity);
            ArrowTesting.Log(owner, $"Mist torch flare lit for {SpecialArrows.MistFlareLifetime:0} s");
        }
    }

    public class TarShot : ArrowEffect
    {
        protected override void Trigger(Player owner, Collider collider, Vector3 point, bool water)
        {
            SpecialArrows.Spawn(SpecialArrows.TarSplash, owner, point, Quaternion.identity);
            ArrowTesting.Log(owner, $"Tar splash: {ArrowTesting.InRange(owner, point, 4f, true)}");
        }
    }

    // Hooks only into something solid that isn't a character or a moving body.
    public class GrappleShot : ArrowEffect
    {
        public override bool Harmless => true;

        protected override void Trigger(Player owner, Collider collider, Vector3 point, bool water)
        {
            // This is the reverse of the mist torch filter: only static surfaces that are not
            // characters pass.
            if (water || collider == null || HitCharacter(collider) != null || collider.attachedRigidbody != null)
            {
                ArrowTesting.Log(owner, "Grapple: needs something solid that isn't moving");
                return;
            }

            // Surface point pulled back a touch along the flight path.
            GameObject spawned = SpecialArrows.Spawn(
                SpecialArrows.GrapplePoint, owner, point - projectile.m_vel.normalized * 0.5f, transform.rotation);

            // A null spawn or a prefab without GrapplingPoint ends quietly, with nothing
            // activated.
            GrapplingPoint grapplingPoint = spawned?.GetComponent<GrapplingPoint>();
            if (grapplingPoint == null)
                return;

            // A rejected point is removed through ZNetScene.Destroy rather than Object.Destroy,
            // because it was spawned as a networked object.
            if (!grapplingPoint.CanAttach(Projectile.FindHitObject(collider)))
            {
                ZNetScene.instance.Destroy(spawned);
                ArrowTesting.Log(owner, "Grapple: that surface has a GrapplingBlocker");
                return;
            }

            grapplingPoint.Activate(owner);
            ArrowTesting.Log(owner, $"Grapple: hooked {Vector3.Distance(owner.transform.position, point):0} m out");
        }
    }

    public class SpiritShot : ArrowEffect
    {
        public override bool Harmless => true;

        protected override void Trigger(Player owner, Collider collider, Vector3 point, bool water)
        {
            SpecialArrows.Spawn(SpecialArrows.SpiritCall, owner, point, Quaternion.identity);
            ArrowTesting.Log(owner, SpecialArrows.SpiritCall != null
                ? $"Spirit call at Bows {owner.GetSkillLevel(Skills.SkillType.Bows):0}"
                : "Spirit call: prefab missing");
        }
    }

    // Sticks where it lands, arms after a moment and goes off when an enemy comes close.
    public class SnareShot : ArrowEffect
    {
        /// <summary>
        /// Timings are in seconds and the radius in metres. MaxLive caps how many stuck snares this
        /// client keeps at once.
        /// </summary>
        private const float ArmDelay = 1f;
        private const float TriggerRadius = 2.5f;
        private const float Lifetime = 120f;
        private const int MaxLive = 3;

        /// <summary>
        /// Set only by Trigger. Update does nothing while it is null, so an arrow still in flight
        /// never scans.
        /// </summary>
        [CanBeNull] private Player owner;
        /// <summary>
        /// -1 means unarmed or spent. Blast and eviction both reset it so that Update stops
        /// scanning.
        /// </summary>
        private float armedAt = -1f;
        /// <summary>
        /// Throttles scanning to one check every 0.2 s.
        /// </summary>
        private float nextScan;

        protected override void Trigger(Player owner, Collider collider, Vector3 point, bool water)
        {
            this.owner = owner;

            // In the water or on a body it goes off at once.
            if (water || HitCharacter(collider) != null || (collider != null && collider.attachedRigidbody != null))
            {
                Blast(point);
                projectile.m_stayTTL = 0.05f;
                return;
            }

            projectile.m_stayTTL = Lifetime;
            armedAt = Time.time + ArmDelay;

            // Newest three only: the fourth placement clears the oldest.
            Live.RemoveAll(s => s == null);
            Live.Add(this);
            // With A, B and C live, D landing makes four: A, the oldest at index 0, is removed,
            // disarmed and given 0.05 s to remain.
            while (Live.Count > MaxLive)
            {
                SnareShot evicted = Live[0];
                Live.RemoveAt(0);
                evicted.armedAt = -1f;
                evicted.projectile.SetStayTTL(0.05f);
            }

            ArrowTesting.Log(owner, $"Snare stuck, arming in {ArmDelay:0} s, watching {TriggerRadius} m for {Lifetime:0} s");
        }

        private void Update()
        {
            // The cheap field and time checks run first.
            if (armedAt < 0f || owner == null || Time.time < armedAt || Time.time < nextScan)
                return;

            // Only the client that owns the arrow's network object scans and destroys it.
            if (!projectile.m_nview.IsValid() || !projectile.m_nview.IsOwner())
                return;

            nextScan = Time.time + 0.2f;

            Nearby.Clear();
            // Nearby is one static buffer shared by every snare, so it is cleared before each
            // fill.
            Character.GetCharactersInRange(transform.position, TriggerRadius, Nearby);

            // The first living enemy of the owner within 2.5 m trips the snare; allies and the
            // dead are ignored.
            Character trigger = Nearby.FirstOrDefault(c => c != null && !c.IsDead() && BaseAI.IsEnemy(owner, c));
            if (trigger == null)
                return;

            ArrowTesting.Log(owner, $"Snare tripped by {Localization.instance.Localize(trigger.m_name)}");
            Blast(transform.position);

            ZNetScene.instance.Destroy(gameObject);
        }

        private void Blast(Vector3 point)
        {
            // Disarmed before the owner check, so a snare with no owner still stops scanning.
            armedAt = -1f;
            if (owner == null)
                return;

            // The blast is raised 0.3 m above the point.
            SpecialArrows.Burst(SpecialArrows.SnareBlast, owner, point + Vector3.up * 0.3f);
        }

        private static readonly List<Character> Nearby = new();
        private static readonly List<SnareShot> Live = new();
    }

    public class RiftShot : ArrowEffect
    {
        /// <summary>
        /// Eitr per blink, the furthest hit point in metres from the player, and the cooldown in
        /// seconds.
        /// </summary>
        private const float EitrCost = 20f;
        private const float MaxRange = 40f;
        private const float Cooldown = 3f;

        /// <summary>
        /// Built on the first FindSpot; 0 means it has not been built yet.
        /// </summary>
        private static int solidMask;
        /// <summary>
        /// Starts at -100, so the first blink always clears the cooldown: Time.time plus 100
        /// exceeds 3.
        /// </summary>
        private static float lastBlink = -100f;

        protected override void Trigger(Player owner, Collider collider, Vector3 point, bool water)
        {
            // These states end the blink without a message or a log line.
            if (owner.IsDead() || owner.IsTeleporting() || owner.InCutscene() || owner.IsAttached())
                return;

            if (!CanBlink(owner, point, out Vector3 spot))
                return;

            // Eitr and the cooldown are charged only after CanBlink succeeds, so a fizzle costs
            // neither.
            owner.UseEitr(EitrCost);
            lastBlink = Time.time;

            Vector3 from = owner.transform.position;
            ArrowTesting.Log(owner, $"Rift: blinked {Vector3.Distance(from, spot):0} m for {EitrCost:0} eitr");

            // Vanilla's despawn flash at both ends.
            GameObject flash = ZNetScene.instance.GetPrefab("vfx_odin_despawn");
            if (flash != null)
                Object.Instantiate(flash, from, Quaternion.identity);

            // The transform and the rigidbody are both moved and the velocity is cleared. The max
            // air altitude is reset to the new height, so height gained before the blink is not
            // carried over.
            owner.transform.position = spot;
            owner.m_body.position = spot;
            owner.m_body.linearVelocity = Vector3.zero;
            owner.m_maxAirAltitude = spot.y;

            if (flash != null)
                Object.Instantiate(flash, spot, Quaternion.identity);
        }

        private bool CanBlink(Player owner, Vector3 point, out Vector3 spot)
        {
            spot = point;
            float range = Vector3.Distance(owner.transform.position, point);

            // Silent under the cooldown. Everything else speaks, because a dud shot
            // is otherwise just an arrow the player paid for.
            if (Time.time - lastBlink < Cooldown)
                return Fizzle(owner, null, $"cooling down ({Cooldown - (Time.time - lastBlink):0.0} s)");

            // Either condition fizzles with the interior message.
            if (owner.InInterior() || point.y > 3000f)
                return Fizzle(owner, "$msg_bbh_rift_interior", "interior");

            if (range > MaxRange)
                return Fizzle(owner, "$msg_bbh_rift_toofar", $"{range:0} m is past {MaxRange:0} m");

            // Vanilla's own rule: whatever portals won't take, this won't either.
            if (!owner.IsTeleportable(false))
                return Fizzle(owner, "$msg_noteleport", "carrying something portals won't take");

            if (owner.IsEncumbered())
                return Fizzle(owner, "$msg_bbh_rift_encumbered", "encumbered");

            if (!owner.HaveEitr(EitrCost))
            {
                Hud.instance?.EitrBarEmptyFlash();
                return Fizzle(owner, "$msg_bbh_rift_noeitr", $"{owner.GetEitr():0} eitr, needs {EitrCost:0}");
            }

            // Searches back along the flight path. Because of ||, Fizzle runs only when FindSpot
            // finds no room.
            return FindSpot(point, -projectile.m_vel.normalized, out spot) ||
                   Fizzle(owner, "$msg_bbh_rift_blocked", "no room for a player at the landing spot");
        }

        /// <summary>
        /// Always returns false, so callers can return it directly. A null message logs without
        /// showing a centre message.
        /// </summary>
        private static bool Fizzle(Player owner, [CanBeNull] string message, string why)
        {
            if (message != null)
                owner.Message(MessageHud.MessageType.Center, message);

            ArrowTesting.Log(owner, "Rift fizzled: " + why);
            return false;
        }

        // Capsule of a player's height, walked back from the hit towards the
        // shooter until there's room.
        private static bool FindSpot(Vector3 point, Vector3 back, out Vector3 spot)
        {
            if (solidMask == 0)
                solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

            // A zero velocity normalizes to zero, so straight up is used to keep the candidates
            // apart.
            if (back == Vector3.zero)
                back = Vector3.up;

            // Five candidates, at 0.5, 1.1, 1.7, 2.3 and 2.9 m back from the hit.
            for (int step = 0; step < 5; step++)
            {
                Vector3 candidate = point + back * (0.5f + step * 0.6f);

                // Ground under the candidate, if there is any close below.
                spot = Physics.Raycast(candidate + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 2.5f, solidMask)
                    ? hit.point
                    : candidate;

                // A 0.35 m capsule spans 0.45 to 1.6 m above the ground spot, ignoring triggers.
                // The first candidate with free space wins.
                if (!Physics.CheckCapsule(spot + Vector3.up * 0.45f, spot + Vector3.up * 1.6f, 0.35f, solidMask, QueryTriggerInteraction.Ignore))
                    return true;
            }

            // When no candidate fits, spot falls back to the hit point and the result is false.
            spot = point;
            return false;
        }
    }

    // Puts up a shield dome where the arrow lands, or on the character it hit.
    public class BulwarkShot : ArrowEffect
    {
        // One dome per owner: a new one replaces the old.
        private static readonly Dictionary<Player, GameObject> Active = new();

        protected override void Trigger(Player owner, Collider collider, Vector3 point, bool water)
        {
            if (SpecialArrows.BulwarkDome == null)
            {
                ArrowTesting.Log(owner, "Bulwark: no dome prefab (no vanilla ShieldGenerator at load)");
                return;
            }

            // Checked before the old dome is touched, so a recharging owner keeps the existing
            // dome.
            if (owner.GetSEMan().HaveStatusEffect(SpecialArrows.BulwarkSpentHash))
            {
                owner.Message(MessageHud.MessageType.Center, "$msg_bbh_bulwark_recharging");
                ArrowTesting.Log(owner, "Bulwark fizzled: still recharging");
                return;
            }

            // A dome that is already destroyed reads as null and is skipped; Kill also ignores
            // repeat calls.
            if (Active.TryGetValue(owner, out GameObject live) && live != null)
            {
                var lifeOld = live.GetComponent<BulwarkDomeLife>();
                if (lifeOld != null)
                    lifeOld.Kill();
            }

            Character hitChar = HitCharacter(collider);
            // A character hit centres the dome on the character, not on the arrow's point.
            Vector3 spot = hitChar != null ? hitChar.transform.position : point;

            // Overwrites the owner's previous entry, which leaves at most one tracked dome per
            // player.
            Active[owner] = Object.Instantiate(SpecialArrows.BulwarkDome, spot, Quaternion.identity);

            // The re-cast gate, same as Aegis and Mending.
            owner.GetSEMan().AddStatusEffect(SpecialArrows.BulwarkSpentHash);

            ArrowTesting.Log(owner,
                $"Bulwark: dome up for {BulwarkDomeLife.Lifetime:0} s or {BulwarkDomeLife.AbsorbDamage:0} projectile damage");
        }
    }

    // Owns the dome's expiry: it goes after its lifetime, or once the generator's
    // fuel has run dry.
    public class BulwarkDomeLife : MonoBehaviour
    {
        /// <summary>
        /// Lifetime is in seconds. AbsorbDamage appears here only in log text.
        /// </summary>
        internal const float Lifetime = 30f;
        internal const float AbsorbDamage = 400f;

        private ZNetView nview;
        private ShieldGenerator generator;
        private float spawned;
        /// <summary>
        /// Set by Kill. The owner's next Update destroys the object, so removal happens one frame
        /// after Kill.
        /// </summary>
        private bool dying;

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            generator = GetComponent<ShieldGenerator>();
            spawned = Time.time;
        }

        private void Update()
        {
            // Only the network owner expires or destroys the dome.
            if (!nview.IsValid() || !nview.IsOwner())
                return;

            if (dying)
            {
                ZNetScene.instance.Destroy(gameObject);
                return;
            }

            float age = Time.time - spawned;

            // Fuel is ignored during the first second. For example, age 12 s with fuel 0 counts as
            // broken, and age 30 s counts as expired.
            if (age >= Lifetime || (age >= 1f && generator.GetFuel() <= 0f))
            {
                // The generator's stop effect plays only on timeout; a broken dome logs without
                // it.
                if (age >= Lifetime)
                    generator.m_shieldStop.Create(transform.position, Quaternion.identity);

                ArrowTesting.Log(Player.m_localPlayer,
                    age >= Lifetime ? "Bulwark: dome expired" : $"Bulwark: dome broke after {age:0} s");
                Kill();
            }
        }

        // Takes the generator off the instance list and the dome effect. Once only.
        internal void Kill()
        {
            if (dying)
                return;

            dying = true;
            // Pending invokes are cancelled and the generator is disabled before it leaves the
            // instance list.
            generator.CancelInvoke();
            generator.enabled = false;

            // The change counter is bumped only when the generator was actually on the list.
            if (ShieldGenerator.m_instances.Remove(generator))
                ShieldGenerator.m_instanceChangeID++;

            ShieldGenerator.m_shieldDomeEffect?.RemoveShield(generator);
        }
    }

    // Runs on every projectile, so it only touches the ones that are ours.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    internal static class ProjectileSetupHarmlessPatch
    {
        /// <summary>
        /// Runs after Setup, so these zeroes override what Setup assigned. The is-not pattern also
        /// lets through projectiles that have no ArrowEffect.
        /// </summary>
        private static void Postfix(Projectile __instance)
        {
            if (__instance.GetComponent<ArrowEffect>() is not { Harmless: true })
                return;

            __instance.m_damage = default;
            __instance.m_attackForce = 0f;
        }
    }
}

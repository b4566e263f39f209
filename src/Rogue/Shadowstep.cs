using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace JalveVio.Rogue
{
    /// <summary>
    /// Shadowstep: the daggers' secondary attack. The Rogue steps behind the enemy nearest
    /// to where he looks, within range and line of sight, turns to face it, and the attack's
    /// trigger deals it a multiple of the daggers' damage directly.
    /// </summary>
    internal static class Shadowstep
    {
        /// <summary>
        /// Degrees either side of the flattened look direction that a target may lie within.
        /// </summary>
        private const float AimAngle = 50f;
        /// <summary>
        /// Added to the target's radius. With a radius of 0.5, the strike still lands at 3.5 m.
        /// </summary>
        private const float StrikeReach = 3f;
        /// <summary>
        /// Seconds after the step within which the trigger must fire for the strike to land.
        /// </summary>
        private const float StrikeTimeout = 3f;
        /// <summary>
        /// Metres of height allowed between the landing spot and the target's feet.
        /// </summary>
        private const float MaxHeightDifference = 2.5f;

        private const string SmokeEffect = "vfx_odin_despawn";
        private const string StrikeEffect = "fx_backstab";

        /// <summary>
        /// Private fields of Attack, read by reflection. If either lookup fails, OnTrigger gets
        /// null and deals no strike.
        /// </summary>
        private static readonly FieldInfo s_attackCharacter = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo s_attackWeapon = AccessTools.Field(typeof(Attack), "m_weapon");

        /// <summary>
        /// Filled on first use by EnsureMasks. A non-zero s_solidMask marks them as set.
        /// </summary>
        private static int s_sightMask, s_solidMask, s_groundMask;
        /// <summary>
        /// Reused for every search to avoid allocating, and cleared before each one.
        /// </summary>
        private static readonly List<Character> s_nearby = new List<Character>();
        private static readonly Dictionary<string, GameObject> s_effects = new Dictionary<string, GameObject>();

        /// <summary>
        /// Set by the StartAttack prefix and consumed by its postfix. s_target stays armed from the
        /// step until the next matching trigger.
        /// </summary>
        private static Character s_pendingTarget;
        private static Vector3 s_pendingDestination;
        private static Character s_target;
        private static float s_targetUntil;

        /// <summary>
        /// Replaces the item's secondary attack with a clone that spawns nothing and costs the
        /// given stamina. Returns false when the item has no animated secondary attack.
        /// </summary>
        internal static bool MakeSecondary(ItemDrop.ItemData.SharedData shared, float stamina)
        {
            Attack secondary = shared.m_secondaryAttack;
            if (secondary == null || string.IsNullOrEmpty(secondary.m_attackAnimation))
                return false;

            // The changes go onto a clone that is then assigned back, so the previous Attack
            // instance is left unchanged.
            Attack attack = secondary.Clone();
            // Type None, with no projectile and no spawn, makes the attack itself do nothing; the
            // damage comes from OnTrigger. IsShadowstep also relies on this type.
            attack.m_attackType = Attack.AttackType.None;
            attack.m_attackStamina = stamina;
            attack.m_attackProjectile = null;
            attack.m_spawnOnTrigger = null;
            shared.m_secondaryAttack = attack;
            return true;
        }

        internal static float StaminaOf(ItemDrop.ItemData item)
        {
            // Returns 0 when the item has no secondary attack.
            return item.m_shared.m_secondaryAttack?.m_attackStamina ?? 0f;
        }

        private static bool IsShadowstep(Attack attack, ItemDrop.ItemData weapon)
        {
            // An attack counts as a Shadowstep only if it has type None, comes from a dagger, and
            // uses the same animation as the dagger's secondary attack.
            return weapon != null
                   && attack != null
                   && attack.m_attackType == Attack.AttackType.None
                   && RogueItems.IsDagger(weapon)
                   && attack.m_attackAnimation == weapon.m_shared.m_secondaryAttack?.m_attackAnimation;
        }

        /// <summary>
        /// Before a local player's dagger secondary attack starts: finds the target and the
        /// spot behind it while the Rogue is still where the attack was pressed. With no
        /// target the Rogue is told so and the attack is refused. Returns true to skip the
        /// original.
        /// </summary>
        internal static bool BeforeStartAttack(Humanoid humanoid, bool secondaryAttack)
        {
            // Cleared first, so a refused or unrelated attack never leaves a stale target for the
            // postfix.
            s_pendingTarget = null;
            if (!secondaryAttack
                || !(humanoid is Player player) || player != Player.m_localPlayer
                || !RogueItems.IsDagger(player.GetCurrentWeapon())
                || player.InAttack())
                return false;

            EnsureMasks();
            Character target = FindTarget(player, out Vector3 destination);
            if (target == null)
            {
                RogueClass.Refuse(player, "No enemy in reach to Shadowstep behind.");
                // True makes the Harmony prefix skip StartAttack, which then reports false.
                return true;
            }
            s_pendingTarget = target;
            s_pendingDestination = destination;
            return false;
        }

        /// <summary>
        /// After the stance attack has started: moves the Rogue to the spot behind the target,
        /// facing it, with smoke at both ends, and arms the strike for the next trigger.
        /// </summary>
        internal static void AfterStartAttack(Humanoid humanoid, bool started)
        {
            Character target = s_pendingTarget;
            // Consumed at once, because this postfix runs after every StartAttack on any humanoid.
            s_pendingTarget = null;
            if (!started || target == null
                || !(humanoid is Player player) || player != Player.m_localPlayer)
            {
                return;
            }

            SpawnEffect(SmokeEffect, player.transform.position, Quaternion.identity);

            Vector3 destination = s_pendingDestination;
            Vector3 aim = target.transform.position - destination;
            aim.y = 0f;
            // Keeps the current rotation when the target stands on the destination itself (squared
            // distance of 0.001, about 3 cm).
            Quaternion rotation = aim.sqrMagnitude > 0.001f
                ? Quaternion.LookRotation(aim)
                : player.transform.rotation;
            Rigidbody body = player.GetComponent<Rigidbody>();
            // The transform and the Rigidbody are both moved, and the velocity is zeroed, so the
            // next physics step starts at the new spot without the old momentum.
            player.transform.SetPositionAndRotation(destination, rotation);
            if (body != null)
            {
                body.position = destination;
                body.rotation = rotation;
                body.linearVelocity = Vector3.zero;
            }
            // A blend time of 0 faces the target at once.
            player.SetLookDir(rotation * Vector3.forward, 0f);
            player.SetMouseLookForward(false);

            SpawnEffect(SmokeEffect, destination, Quaternion.identity);
            s_target = target;
            s_targetUntil = Time.time + StrikeTimeout;
        }

        /// <summary>
        /// Every attack trigger: when the local player's Shadowstep fires within the time
        /// limit and the target is still in reach, the strike is dealt directly.
        /// </summary>
        internal static void OnTrigger(Attack attack)
        {
            // A cheap exit for every attack while no strike is armed.
            if (s_target == null)
                return;

            Character character = s_attackCharacter?.GetValue(attack) as Character;
            ItemDrop.ItemData weapon = s_attackWeapon?.GetValue(attack) as ItemDrop.ItemData;
            if (character == null || character != Player.m_localPlayer || !IsShadowstep(attack, weapon))
                return;

            Character target = s_target;
            // Cleared before the checks, so a single trigger uses up the armed strike even when it
            // misses.
            s_target = null;
            if (target == null || target.IsDead() || Time.time > s_targetUntil
                || Vector3.Distance(character.transform.position, target.transform.position)
                > target.GetRadius() + StrikeReach)
            {
                return;
            }

            Vector3 toward = target.transform.position - character.transform.position;
            toward.y = 0f;
            // A backstab bonus of 1 keeps this hit out of CharacterDamage's sneak bonus, which
            // only applies above 1. The hit cannot be blocked but can be dodged.
            HitData hit = new HitData
            {
                m_damage = weapon.GetDamage(),
                m_point = target.GetCenterPoint(),
                m_dir = toward.sqrMagnitude > 0.001f ? toward.normalized : character.transform.forward,
                m_pushForce = weapon.m_shared.m_attackForce,
                m_backstabBonus = 1f,
                m_staggerMultiplier = 1f,
                m_dodgeable = true,
                m_blockable = false,
                m_skill = Skills.SkillType.Knives,
                m_skillRaiseAmount = 1f,
                m_toolTier = (short)weapon.m_shared.m_toolTier,
                m_hitType = HitData.HitType.PlayerHit
            };
            // For example, 20 damage × 2.5 × a skill factor of 0.9 gives 45, before status effects
            // modify it.
            hit.m_damage.Modify(Settings.ShadowstepDamage * character.GetRandomSkillFactor(Skills.SkillType.Knives));
            hit.SetAttacker(character);
            character.GetSEMan().ModifyAttack(Skills.SkillType.Knives, ref hit);
            target.Damage(hit);
            SpawnEffect(StrikeEffect, hit.m_point, Quaternion.identity);
            character.RaiseSkill(Skills.SkillType.Knives, 1f);
        }

        /// <summary>
        /// The enemy the Rogue most likely means: within range and line of sight, within the
        /// aim angle, scored by its angle from the look direction plus twice its distance, and
        /// only if there is a spot behind it to step to.
        /// </summary>
        private static Character FindTarget(Player player, out Vector3 destination)
        {
            destination = Vector3.zero;
            Vector3 eye = player.m_eye.position;
            // The camera's forward direction, flattened. It falls back to the player's facing when
            // there is no camera or the view points straight up or down.
            Vector3 aim = GameCamera.instance != null ? GameCamera.instance.transform.forward : player.transform.forward;
            aim.y = 0f;
            if (aim.sqrMagnitude < 0.001f)
                aim = player.transform.forward;

            s_nearby.Clear();
            Character.GetCharactersInRange(player.transform.position, Settings.ShadowstepRange, s_nearby);
            Character best = null;
            float bestScore = float.MaxValue;
            foreach (Character candidate in s_nearby)
            {
                // Skips the player, dead characters, and anything BaseAI does not count as an
                // enemy.
                if (candidate == null || candidate == player || candidate.IsDead() || !BaseAI.IsEnemy(player, candidate))
                    continue;

                Vector3 to = candidate.GetCenterPoint();
                Vector3 toward = to - eye;
                toward.y = 0f;
                float angle = Vector3.Angle(aim, toward);
                // A clear line is needed from the eye to the candidate's centre, through walls,
                // terrain and building pieces.
                if (angle > AimAngle || Physics.Linecast(eye, to, s_sightMask))
                    continue;

                // For example, 20° at 5 m scores 30 and 5° at 15 m scores 35, so the nearer one
                // wins. The spot search only runs for a candidate that would improve the score.
                float score = angle + toward.magnitude * 2f;
                if (score < bestScore && TryFindSpotBehind(candidate, out Vector3 spot))
                {
                    best = candidate;
                    bestScore = score;
                    destination = spot;
                }
            }
            return best;
        }

        /// <summary>
        /// Where the Rogue may stand for the strike: behind the target, or turned up to 80
        /// degrees aside. The first spot that is on the ground, within the height limit of the
        /// target, open, and in sight of the target's middle is the one.
        /// </summary>
        private static bool TryFindSpotBehind(Character target, out Vector3 spot)
        {
            Vector3 from = target.transform.position;
            // Behind means opposite the target's facing. For a target facing straight up or down,
            // the world's back direction is used.
            Vector3 behind = -target.transform.forward;
            behind.y = 0f;
            behind = behind.sqrMagnitude > 0.001f ? behind.normalized : Vector3.back;
            // 0.9 m beyond the target's radius.
            float distance = target.GetRadius() + 0.9f;
            Vector3 center = target.GetCenterPoint();

            // Tried in order: straight behind first, then widening to either side.
            float[] bearings = { 0f, 40f, -40f, 80f, -80f };
            for (int i = 0; i < bearings.Length; ++i)
            {
                spot = from + Quaternion.Euler(0f, bearings[i], 0f) * behind * distance;
                // Casts from 3 m above the spot down 6 m, so ground within 3 m above or below is
                // found.
                if (Physics.Raycast(spot + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 6f, s_groundMask))
                {
                    spot.y = hit.point.y;
                    // Needs a 0.4 m capsule clear between 0.6 and 1.5 m above the ground, and a
                    // line from the target's centre to 1 m above the spot.
                    if (Mathf.Abs(spot.y - from.y) <= MaxHeightDifference
                        && !Physics.CheckCapsule(spot + Vector3.up * 0.6f, spot + Vector3.up * 1.5f, 0.4f, s_solidMask)
                        && !Physics.Linecast(center, spot + Vector3.up * 1f, s_sightMask))
                    {
                        return true;
                    }
                }
            }

            spot = Vector3.zero;
            return false;
        }

        private static void EnsureMasks()
        {
            if (s_solidMask != 0)
                return;
            s_sightMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
            s_groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
        }

        private static void SpawnEffect(string name, Vector3 position, Quaternion rotation)
        {
            // A null result is cached as well, so later calls for that name neither look it up nor
            // warn again.
            if (!s_effects.TryGetValue(name, out GameObject prefab))
            {
                prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                s_effects[name] = prefab;
                if (prefab == null)
                    RogueItems.Warn("effect " + name, "Effect " + name + " is missing from this game version; Shadowstep plays without it.");
            }
            if (prefab != null)
                Object.Instantiate(prefab, position, rotation);
        }
    }
}

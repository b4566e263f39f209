using System.Collections.Generic;
using JalveVio.Mage.Patches;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JalveVio.Mage
{
    /// <summary>Ice burst on a frost staff's secondary attack, and a mana shield for everything else.</summary>
    internal static class MageSpells
    {
        /// <summary>Push force of each Frost Nova hit.</summary>
        private const float NovaPushForce = 40f;

        /// <summary>
        /// These read private fields of Attack. The names must match the game's field names, or
        /// building the accessor fails.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> s_caster =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> s_weapon =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

        /// <summary>
        /// A shared buffer for Frost Nova's targets. It is cleared before and after each cast.
        /// </summary>
        private static readonly List<Character> s_inRange = new List<Character>();
        private static readonly Dictionary<string, GameObject> s_effects = new Dictionary<string, GameObject>();

        /// <summary>
        /// Cast templates built once from the vanilla staffs. SpellOf also uses their animations to
        /// recognise a mage cast.
        /// </summary>
        private static Attack s_novaCast;
        private static Attack s_shieldCast;

        /// <summary>The Mana Shield status effect; null until the first staff's secondary attack is built.</summary>
        internal static SE_ManaShield ManaShieldEffect { get; private set; }

        /// <summary>Which spell a staff's secondary attack casts: frost staffs cast Frost Nova, every other
        /// school Mana Shield.</summary>
        internal static Spell For(MageItemDef def)
        {
            return def.School == MageContent.Frost ? Spell.FrostNova : Spell.ManaShield;
        }

        /// <summary>A staff tooltip's secondary-attack line.</summary>
        internal static string Describe(MageItemDef def)
        {
            return For(def) == Spell.FrostNova
                ? "Frost Nova, a burst of ice that damages and slows every enemy around you. "
                    + "While sneaking: Mana Shield, which makes damage drain your mana instead of your health."
                : "Mana Shield, which for a while makes damage drain your mana instead of your health.";
        }

        /// <summary>Fills in m_secondaryAttack on a freshly cloned staff; false if the vanilla staff the cast is
        /// copied from is missing.</summary>
        internal static bool AddSecondary(MageItemDef def, ItemDrop.ItemData.SharedData shared,
            System.Func<string, GameObject> find)
        {
            // Built the first time any staff needs one. If the vanilla staff is missing, the
            // template stays null and the next call tries again.
            if (s_novaCast == null)
            {
                ItemDrop ignored;
                s_novaCast = CastOf(find, "StaffFrostOrbs", out ignored);
            }

            if (s_shieldCast == null)
            {
                ItemDrop staff;
                s_shieldCast = CastOf(find, "StaffShield", out staff);

                // The shield effect is created only alongside the first shield cast. staff is
                // non-null here because CastOf only returns a cast when it found the staff. A
                // missing or non-SE_Shield status effect reaches CreateManaShield as null.
                if (s_shieldCast != null && ManaShieldEffect == null)
                {
                    ManaShieldEffect = CreateManaShield(staff.m_itemData.m_shared.m_attackStatusEffect as SE_Shield);
                }
            }

            // If the needed template could not be built, the staff gets no secondary attack and
            // the caller is told false.
            Attack chosen = For(def) == Spell.FrostNova ? s_novaCast : s_shieldCast;
            if (chosen == null)
            {
                return false;
            }

            shared.m_secondaryAttack = chosen.Clone();
            return true;
        }

        /// <summary>A cast attack cloned from a vanilla staff: its animation and effects, but no projectile, no
        /// spawned object, no reload, no loop and no eitr cost of its own.</summary>
        private static Attack CastOf(System.Func<string, GameObject> find, string staffName, out ItemDrop staff)
        {
            GameObject found = find(staffName);
            staff = found != null ? found.GetComponent<ItemDrop>() : null;
            Attack vanilla = staff?.m_itemData?.m_shared?.m_attack;
            // Casts are later recognised only by their animation name, so a vanilla attack without
            // an animation can't serve as a template.
            if (vanilla == null || string.IsNullOrEmpty(vanilla.m_attackAnimation))
            {
                return null;
            }

            Attack cast = vanilla.Clone();
            // AttackType.None is the marker SpellOf looks for. The eitr cost is left at zero
            // because the real cost comes from the GetAttackEitr patch.
            cast.m_attackType = Attack.AttackType.None;
            cast.m_attackProjectile = null;
            cast.m_spawnOnTrigger = null;
            cast.m_requiresReload = false;
            cast.m_loopingAttack = false;
            cast.m_attackEitr = 0f;
            return cast;
        }

        /// <summary>Which mage cast an attack is, or null when it isn't one.</summary>
        private static Spell? SpellOf(Attack attack)
        {
            // Only None-type attacks count, so a normal attack that happens to share an animation
            // is never taken for a spell. If both templates share an animation, Frost Nova wins
            // because it is checked first.
            if (attack == null || attack.m_attackType != Attack.AttackType.None)
            {
                return null;
            }

            if (s_novaCast != null && attack.m_attackAnimation == s_novaCast.m_attackAnimation)
            {
                return Spell.FrostNova;
            }

            if (s_shieldCast != null && attack.m_attackAnimation == s_shieldCast.m_attackAnimation)
            {
                return Spell.ManaShield;
            }

            return null;
        }

        /// <summary>The mana a spell needs: the shield's cost scaled by the staff's tier, or for a nova a multiple
        /// of the staff's primary cast cost.</summary>
        internal static float ManaCost(Spell spell, MageItemDef def, ItemDrop.ItemData.SharedData staff)
        {
            if (spell == Spell.ManaShield)
            {
                // The shield cost is ShieldCost × the tier's cost factor × ManaCostMultiplier. For
                // example, with a factor of 1 and both settings at default, it costs 30.
                return Settings.ShieldCost * MageContent.TierManaCost[def.Tier] * Settings.ManaCostMultiplier;
            }

            Attack primary = staff.m_attack;
            if (primary == null)
            {
                return 0f;
            }

            // Using the larger of the two covers staffs that drain eitr while reloading instead of
            // per cast. For example, a primary cast of 5 eitr at the default ×8 makes the nova
            // cost 40.
            float primaryCost = Mathf.Max(primary.m_attackEitr, primary.m_reloadEitrDrain);
            return primaryCost * Settings.NovaManaMultiplier;
        }

        /// <summary>How much damage each point of mana soaks up while a staff's shield lasts.</summary>
        internal static float ShieldDamagePerMana(MageItemDef def)
        {
            // At the default 2, tier 0 gives 2 damage per mana, tier 3 about 3.71, and tier 7
            // gives 6, three times the base. 2f × Tier is a float, so the division is not an
            // integer division.
            return Settings.ShieldEfficiency * (1f + 2f * def.Tier / 7f);
        }

        /// <summary>
        /// Only the template's duration changes here. Shields already running keep the duration
        /// they were given when cast.
        /// </summary>
        internal static void ApplySettings()
        {
            if (ManaShieldEffect != null)
            {
                ManaShieldEffect.m_ttl = Settings.ShieldDuration;
            }
        }

        /// <summary>A sneaking player's secondary attack with a frost staff casts Mana Shield instead of Frost Nova:
        /// the staff's secondary attack is swapped for the shield cast until the attack has started.</summary>
        internal static void BeforeStartAttack(Humanoid attacker, bool secondaryAttack)
        {
            // This only applies to a sneaking player's secondary attack, and only once a shield
            // template exists.
            if (!secondaryAttack || s_shieldCast == null || !(attacker is Player crouchingPlayer) || !crouchingPlayer.IsCrouching())
            {
                return;
            }

            ItemDrop.ItemData weapon = attacker.GetCurrentWeapon();
            MageItemDef def = MageItems.StaffDef(weapon);
            // A staff that already casts Mana Shield, or a weapon that isn't a mage staff, is left
            // untouched.
            if (def == null || For(def) == Spell.ManaShield)
            {
                return;
            }

            // SharedData is the item type's shared data, so the swap applies to that whole staff
            // type until AfterStartAttack puts the original back. The template itself is assigned
            // here, not a clone.
            s_swappedStaff = weapon.m_shared;
            s_swappedAttack = weapon.m_shared.m_secondaryAttack;
            weapon.m_shared.m_secondaryAttack = s_shieldCast;
        }

        private static ItemDrop.ItemData.SharedData s_swappedStaff;
        private static Attack s_swappedAttack;

        /// <summary>
        /// This does nothing when no swap happened. It clears the saved values so a later call
        /// can't restore a stale attack.
        /// </summary>
        internal static void AfterStartAttack()
        {
            if (s_swappedStaff != null)
            {
                s_swappedStaff.m_secondaryAttack = s_swappedAttack;
                s_swappedStaff = null;
                s_swappedAttack = null;
            }
        }

        /// <summary>The eitr a mage spell costs: its mana cost, lowered by up to a third with the caster's skill in
        /// the staff's weapon type. False when the attack is not a mage spell cast with a mage staff.</summary>
        internal static bool TryGetEitrCost(Attack attack, Character caster, ItemDrop.ItemData weapon, out float cost)
        {
            cost = 0f;
            Spell? spell = SpellOf(attack);
            MageItemDef def = MageItems.StaffDef(weapon);
            if (spell == null || def == null || caster == null)
            {
                return false;
            }

            float baseCost = ManaCost(spell.Value, def, weapon.m_shared);
            // A zero or negative base cost still returns true, with cost 0. The spell is then free
            // rather than falling back to the vanilla cost.
            if (baseCost <= 0f)
            {
                return true;
            }

            // For example, a base cost of 40 with skill factor 0.5 costs 40 − 40×0.33×0.5 = 33.4,
            // and at factor 1 it costs 26.8.
            cost = baseCost - (baseCost * 0.33f * caster.GetSkillFactor(weapon.m_shared.m_skillType));
            return true;
        }

        /// <summary>One spell: the nova bursts around its caster, the shield goes on the caster.</summary>
        internal static void OnTrigger(Attack attack)
        {
            // Only a player casts, and a staggering player casts nothing.
            if (!(SpellOf(attack) is Spell spell) || !(s_caster(attack) is Player player) || player.IsStaggering())
            {
                return;
            }

            ItemDrop.ItemData weapon = s_weapon(attack);
            MageItemDef def = MageItems.StaffDef(weapon);
            if (def == null)
            {
                return;
            }

            if (spell == Spell.FrostNova)
            {
                CastFrostNova(player, weapon);
                return;
            }

            CastManaShield(player, def);
        }

        private static void CastFrostNova(Player player, ItemDrop.ItemData weapon)
        {
            Vector3 origin = player.transform.position;
            Skills.SkillType skill = weapon.m_shared.m_skillType;

            bool hitAny = false;
            s_inRange.Clear();
            Character.GetCharactersInRange(origin, Settings.NovaRadius, s_inRange);
            foreach (Character target in s_inRange)
            {
                // The caster, dead characters and anyone who isn't an enemy of the caster are
                // never hit.
                if (target == null || target == player || target.IsDead() || !BaseAI.IsEnemy(player, target))
                {
                    continue;
                }

                Vector3 center = target.GetCenterPoint();
                Vector3 direction = center - origin;
                // Flattening keeps the push horizontal. A target within 0.1 m horizontally
                // (sqrMagnitude ≤ 0.01) is pushed along the caster's facing instead, which avoids
                // normalising a near-zero vector.
                direction.y = 0f;
                direction = direction.sqrMagnitude > 0.01f ? direction.normalized : player.transform.forward;

                // This hit can be dodged but never blocked.
                HitData hit = new HitData
                {
                    m_damage = weapon.GetDamage(),
                    m_point = center,
                    m_dir = direction,
                    m_pushForce = NovaPushForce,
                    m_dodgeable = true,
                    m_blockable = false,
                    m_skill = skill,
                    m_skillLevel = player.GetSkillLevel(skill),
                    m_itemLevel = (short)weapon.m_quality,
                    m_toolTier = (short)weapon.m_shared.m_toolTier,
                    m_hitType = HitData.HitType.PlayerHit
                };
                // For example, with the default 4 and a random skill factor of 0.8, the staff's
                // damage is scaled by 3.2 before the caster's status effects adjust it.
                hit.m_damage.Modify(Settings.NovaDamageMultiplier * player.GetRandomSkillFactor(skill));
                hit.SetAttacker(player);
                player.GetSEMan().ModifyAttack(skill, ref hit);

                target.Damage(hit);
                SpawnEffect("fx_iceshard_hit", center);
                hitAny = true;
            }

            // Clearing here stops the static buffer from keeping references to characters after
            // the cast.
            s_inRange.Clear();
            if (hitAny)
            {
                // The skill rises once per cast that hits anything, however many targets were hit.
                player.RaiseSkill(skill, 1f);
            }
        }

        private static void CastManaShield(Player player, MageItemDef def)
        {
            if (ManaShieldEffect == null)
            {
                return;
            }

            SEMan sem = player.GetSEMan();
            // The effect is added with its timer reset. The lines below then set this cast's
            // values on whichever instance is active.
            sem.AddStatusEffect(ManaShieldEffect, true);

            // AddStatusEffect reuses a running instance of the same effect instead of adding a new one, so the
            // duration and efficiency of this cast are set on whichever instance is actually there.
            if (sem.GetStatusEffect(ManaShieldEffect.NameHash()) is SE_ManaShield running)
            {
                running.m_ttl = Settings.ShieldDuration;
                running.DamagePerMana = ShieldDamagePerMana(def);
            }
        }

        /// <summary>The Mana Shield status effect, made once and kept loaded; it borrows the icon and effects of
        /// the vanilla shield staff's status effect when there is one.</summary>
        private static SE_ManaShield CreateManaShield(SE_Shield vanilla)
        {
            SE_ManaShield shield = ScriptableObject.CreateInstance<SE_ManaShield>();
            shield.name = "FrostMage_ManaShield";
            // This keeps Unity's unused-asset unloading from destroying the one shared instance
            // between loads.
            shield.hideFlags |= HideFlags.DontUnloadUnusedAsset;

            shield.m_name = "Mana Shield";
            shield.m_tooltip = "Damage drains your mana instead of your health.";
            shield.m_ttl = Settings.ShieldDuration;

            // Without a vanilla shield effect, the shield has no icon and empty effect lists.
            if (vanilla != null)
            {
                shield.m_icon = vanilla.m_icon;
                shield.m_startEffects = vanilla.m_startEffects;
                shield.m_hitEffects = vanilla.m_hitEffects;
                shield.m_breakEffects = vanilla.m_breakEffects;
            }

            return shield;
        }

        private static void SpawnEffect(string name, Vector3 position)
        {
            // A cached null entry is looked up again, so an effect that wasn't found before
            // ZNetScene existed can still be found later.
            if (!s_effects.TryGetValue(name, out GameObject prefab) || prefab == null)
            {
                prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                s_effects[name] = prefab;
            }

            if (prefab != null)
            {
                Object.Instantiate(prefab, position, Quaternion.identity);
            }
        }
    }

    /// <summary>
    /// The mage staffs' mana shield: for a while every hit drains the caster's mana instead of falling on their
    /// health. Damage the mana covers costs mana; whatever is left gets through normally, and the shield falls
    /// once the pool is empty (or on the normal timer).
    /// </summary>
    public sealed class SE_ManaShield : StatusEffect
    {
        /// <summary>Damage one point of mana soaks up; set from the staff's tier each time it is cast.</summary>
        public float DamagePerMana = 2f;

        /// <summary>Played on a hit the mana absorbs completely.</summary>
        public EffectList m_hitEffects = new EffectList();

        /// <summary>Played once, centred on the caster, when the mana runs out.</summary>
        public EffectList m_breakEffects = new EffectList();

        /// <summary>
        /// ResetTime clears this flag, so recasting revives a shield that broke.
        /// </summary>
        private bool m_broken;

        public override void ResetTime()
        {
            base.ResetTime();
            m_broken = false;
        }

        /// <summary>A broken shield ends like a timed-out one.</summary>
        public override bool IsDone()
        {
            return m_broken || base.IsDone();
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            // Only players are shielded. A DamagePerMana of zero or less is skipped because it
            // would divide by zero below.
            if (m_broken || !(m_character is Player player) || DamagePerMana <= 0f)
            {
                return;
            }

            float total = hit.GetTotalDamage();
            if (total <= 0f)
            {
                return;
            }

            float mana = player.GetEitr();
            // For example, with 20 mana at 2 per mana the shield can take 40 damage. A 30-damage
            // hit costs 15 mana and is cancelled. A 60-damage hit uses all 20 mana and is scaled
            // by 1 − 40/60, so 20 damage gets through and the shield breaks.
            float absorbable = mana * DamagePerMana;

            if (absorbable >= total)
            {
                player.UseEitr(total / DamagePerMana);
                hit.ApplyModifier(0f);

                // LookRotation needs a non-zero direction, so a hit with no direction uses the
                // identity rotation.
                Quaternion rotation = hit.m_dir.sqrMagnitude > 0f ? Quaternion.LookRotation(-hit.m_dir) : Quaternion.identity;
                m_hitEffects.Create(hit.m_point, rotation, m_character.transform);
            }
            else
            {
                player.UseEitr(mana);
                hit.ApplyModifier(1f - absorbable / total);

                m_broken = true;
                m_breakEffects.Create(m_character.GetCenterPoint(), m_character.transform.rotation,
                    m_character.transform, m_character.GetRadius() * 2f);
                player.Message(MessageHud.MessageType.TopLeft, "Your Mana Shield shattered");
            }

            // The skill rises on every hit the shield takes, including the one that breaks it.
            player.RaiseSkill(Skills.SkillType.ElementalMagic, 0.5f);
        }

        /// <summary>The status tooltip, with how much damage each point of mana absorbs.</summary>
        public override string GetTooltipString()
        {
            return base.GetTooltipString()
                + string.Format("\nEach point of mana absorbs <color=orange>{0:0.#}</color> damage.", DamagePerMana);
        }
    }
}

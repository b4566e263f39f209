/*
 * Takes over the regeneration tick for companions registered with Track and leaves every other
 * BaseAI to the vanilla code. Harmony field references and a method delegate reach BaseAI's
 * private timer, character, network view and world-time members. For a tracked companion, every
 * two seconds of accumulated time drains some pending food from its ZDO. When out of combat, it
 * also heals its share of full regeneration over the elapsed world time. Feed checks and consumes
 * a food and hands the amount to the companion's brain, while HoverNote reports the pending food.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JalveVio.Creatures
{
    /// <summary>
    /// Recovery for tamed companions, which replaces the vanilla regeneration
    /// tick. After a delay out of combat, a companion heals over its full regen
    /// time. Food the player feeds it mends it faster.
    /// </summary>
    internal static class CompanionHealing
    {
        /// <summary>
        /// Companions are held by reference in a set, so tracking one twice keeps a single entry.
        /// </summary>
        private static readonly HashSet<BaseAI> s_companions = new HashSet<BaseAI>();

        /// <summary>
        /// FieldRefAccess gives by-ref access, so Regenerate can read and reset m_regenTimer in
        /// place.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, float> s_timeSinceHurt
            = AccessTools.FieldRefAccess<BaseAI, float>("m_timeSinceHurt");
        private static readonly AccessTools.FieldRef<BaseAI, float> s_regenTimer
            = AccessTools.FieldRefAccess<BaseAI, float>("m_regenTimer");
        private static readonly AccessTools.FieldRef<BaseAI, Character> s_character
            = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> s_nview
            = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
        private static readonly System.Func<BaseAI, float> s_worldTimeDelta
            = AccessTools.MethodDelegate<System.Func<BaseAI, float>>(
                AccessTools.Method(typeof(BaseAI), "GetWorldTimeDelta"));

        /// <summary>
        /// Seconds between heal steps; it also scales each food portion.
        /// </summary>
        private const float Tick = 2f;
        /// <summary>
        /// AddFood spreads pending food over this many seconds.
        /// </summary>
        private const float FoodHealSeconds = 10f;
        /// <summary>
        /// These keys hold the pending food health and its per-second rate on the companion's ZDO.
        /// </summary>
        private const string FoodLeftKey = "ValneToCompanions_foodHeal";
        private const string FoodRateKey = "ValneToCompanions_foodHealRate";

        internal static void Track(BaseAI ai)
        {
            // Null is ignored.
            if (ai != null) s_companions.Add(ai);
        }

        internal static void Untrack(BaseAI ai)
        {
            s_companions.Remove(ai);
        }

        /// <summary>True, and replaces the vanilla tick, only for our companions.</summary>
        internal static bool Regenerate(BaseAI ai, float dt)
        {
            // Returning false lets the caller run the vanilla tick for creatures that were never
            // tracked.
            if (!s_companions.Contains(ai)) return false;

            ref float regenTimer = ref s_regenTimer(ai);
            regenTimer += dt;
            // With 0.5 s frames the timer reaches 2.0 after four frames, which is not above Tick.
            // The fifth frame, at 2.5, heals, and resetting to 0 drops the extra 0.5.
            if (regenTimer <= Tick) return true;
            regenTimer = 0f;

            float worldTimeDelta = s_worldTimeDelta(ai);
            Character character = s_character(ai);
            // A dead or missing character still returns true, so vanilla regeneration stays off
            // for it.
            if (character == null || character.IsDead()) return true;

            // Food heals whether or not the companion is in combat, unlike the regeneration below.
            HealFromFood(s_nview(ai), character);

            if (worldTimeDelta > 0f && OutOfCombat(ai))
            {
                // Heals full health over m_regenAllHPTime, scaled by world time: 400 max health,
                // 200 s and a 2 s delta give 4 health.
                character.Heal(character.GetMaxHealth() / character.m_regenAllHPTime * worldTimeDelta, false);
            }
            return true;
        }

        internal static bool OutOfCombat(BaseAI ai)
        {
            // All three must hold: not hurt within the configured delay, no target, and not
            // alerted.
            return s_timeSinceHurt(ai) >= Settings.HealDelaySeconds
                && ai.GetTargetCreature() == null
                && !ai.IsAlerted();
        }

        /// <summary>
        /// Eaten food mends over about ten seconds, at least one health a second.
        /// What is left travels in the companion's ZDO, so its hover note can say
        /// so while it's still healing.
        /// </summary>
        private static void HealFromFood(ZNetView nview, Character character)
        {
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // No valid view or no stored value counts as nothing left.
            float left = zdo != null ? zdo.GetFloat(FoodLeftKey, 0f) : 0f;
            if (left <= 0f) return;

            // The portion is the stored rate, at least 1 a second, times Tick, capped at what is
            // left. 30 pending at rate 3 heals 6 a tick, over five ticks. 5 pending at rate 0.5
            // hits the floor and heals 2, 2, then 1.
            float portion = Mathf.Min(left, Mathf.Max(1f, zdo.GetFloat(FoodRateKey, 0f)) * Tick);
            zdo.Set(FoodLeftKey, left - portion);
            character.Heal(portion);
        }

        internal static void AddFood(ZNetView nview, float amount)
        {
            // Only the ZDO owner writes, and zero or negative amounts are ignored.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || amount <= 0f) return;
            ZDO zdo = nview.GetZDO();
            float left = zdo.GetFloat(FoodLeftKey, 0f) + amount;
            zdo.Set(FoodLeftKey, left);
            // The rate is recomputed from the whole remainder, so new food restarts the ten-second
            // spread: 6 left plus 30 fed gives 36 at 3.6 a second.
            zdo.Set(FoodRateKey, left / FoodHealSeconds);
        }

        private static float FoodLeft(Component companion)
        {
            var nview = companion.GetComponent<ZNetView>();
            return nview != null && nview.IsValid() ? nview.GetZDO().GetFloat(FoodLeftKey, 0f) : 0f;
        }

        internal static bool IsFood(ItemDrop.ItemData item)
        {
            // Only a consumable with a positive food value counts.
            return item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && item.m_shared.m_food > 0f;
        }

        /// <summary>
        /// The player uses a food on an injured companion. It eats the food and
        /// mends by the food's value times the configured multiplier.
        /// </summary>
        internal static bool Feed(Tameable tameable, Humanoid user, ItemDrop.ItemData item)
        {
            var brain = tameable.GetComponent<CreatureBrain>();
            var character = tameable.GetComponent<Character>();
            // Any failed check returns false before anything is taken or shown. A zero FriendId
            // also rejects the food.
            if (brain == null || !brain.IsCompanion || brain.FriendId == 0L
                || character == null || character.IsDead()
                || Settings.FoodHealMultiplier <= 0f
                || !IsFood(item) || user == null) return false;

            string name = brain.Describe(tameable);
            // Pending food counts toward health, so a companion already fed enough is refused. The
            // 0.5 slack treats 399.6 of 400 as full. The refusal returns true but takes no item.
            if (character.GetHealth() + FoodLeft(tameable) >= character.GetMaxHealth() - 0.5f)
            {
                user.Message(MessageHud.MessageType.Center,
                    name + " isn't hungry: it isn't hurt, or has eaten enough to heal.");
                return true;
            }

            // The food's name is read before the item is removed.
            string food = Localization.instance.Localize(item.m_shared.m_name);
            user.GetInventory().RemoveOneItem(item);
            // The amount is the food value times the multiplier, e.g. 20 × 1.5 = 30.
            brain.Feed(item.m_shared.m_food * Settings.FoodHealMultiplier);
            // The soothe effect is used when it has any effects; otherwise the pet effect is used.
            // A null list plays nothing.
            EffectList effects = tameable.m_sootheEffect != null && tameable.m_sootheEffect.HasEffects()
                ? tameable.m_sootheEffect : tameable.m_petEffect;
            effects?.Create(character.GetCenterPoint(), Quaternion.identity);
            user.Message(MessageHud.MessageType.Center, name + " eats the " + food + ".");
            return true;
        }

        internal static string HoverNote(Character character)
        {
            // Uses the same 0.5 slack as Feed, so a nearly full companion shows no note.
            if (character == null || character.IsDead()
                || character.GetHealth() >= character.GetMaxHealth() - 0.5f) return "";
            // CeilToInt rounds up, so 123.2 of 400 shows as 124/400.
            string status = string.Format("\nHealth: {0}/{1}",
                Mathf.CeilToInt(character.GetHealth()), Mathf.CeilToInt(character.GetMaxHealth()));
            if (FoodLeft(character) > 0f) return status + " (healing from food)";
            // The feeding hint shows only while the multiplier is above zero.
            return Settings.FoodHealMultiplier > 0f
                ? status + " (use a food from your hotbar on it to heal it)" : status;
        }
    }
}

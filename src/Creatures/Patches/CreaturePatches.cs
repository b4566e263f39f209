/*
 * Harmony hooks that connect the game's own methods to the creature code. One group registers
 * prefabs and attacks and adds the spawn list. Another changes combat: combos on attack start,
 * animation speed and level-one tint. Companion hooks handle befriending, hover text, bond from
 * petting, feeding and kills, healing, and bond-scaled health and damage. Travel hooks cover
 * portals and seated companions, and one hook keeps companions from damaging buildings. The work
 * of each hook runs inside try/catch so an error stays out of the game's method, and every bool
 * prefix returns true from its catch, which lets the original run.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JalveVio.Creatures.Patches
{
    // Add the new prefabs to every scene.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneAwake
    {
        private static void Postfix(ZNetScene __instance)
        {
            // Runs after the scene's Awake. If this fails, the creatures are missing for the rest
            // of the session, so the error is logged rather than warned.
            try { CreatureFactory.RegisterInScene(__instance); }
            catch (Exception e) { CreaturesModule.Log.LogError("Adding the new creatures failed; they are unavailable this session. " + e); }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBAwake
    {
        private static void Postfix(ObjectDB __instance)
        {
            try { CreatureFactory.RegisterInObjectDB(__instance); }
            catch (Exception e) { CreaturesModule.Log.LogError("Registering the creatures' attacks failed. " + e); }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class ObjectDBCopyOtherDB
    {
        private static void Postfix(ObjectDB __instance)
        {
            // Runs the same registration as after Awake on the ObjectDB that receives a copy, so
            // both paths end with the attacks registered.
            try { CreatureFactory.RegisterInObjectDB(__instance); }
            catch (Exception e) { CreaturesModule.Log.LogError("Registering the creatures' attacks failed. " + e); }
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "Awake")]
    internal static class SpawnSystemAwake
    {
        private static void Postfix(SpawnSystem __instance)
        {
            // AddTo attaches the shared list at most once per SpawnSystem.
            try { CreatureSpawns.AddTo(__instance); }
            catch (Exception e) { CreatureFactory.Warn("spawns", "Could not add the new creatures to the spawn tables: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class HumanoidStartAttack
    {
        private static void Postfix(Humanoid __instance, bool __result)
        {
            // A false result means no attack started, so no combo step is counted; players are
            // excluded.
            if (!__result || __instance.IsPlayer()) return;
            try { __instance.GetComponent<CreatureBrain>()?.OnAttackStarted(); }
            catch (Exception e) { CreatureFactory.Warn("combo", "A creature combo failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
    internal static class CharacterAnimEventSpeed
    {
        /// <summary>
        /// The field reference reads the private m_character field without a reflection lookup on
        /// each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> s_character =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");

        private static void Prefix(CharacterAnimEvent __instance, ref float speedScale)
        {
            try
            {
                Character character = s_character(__instance);
                if (character == null || character.IsPlayer()) return;
                CreatureBrain brain = character.GetComponent<CreatureBrain>();
                // ScaleClipSpeed receives the animation's speed scale and returns the one to use;
                // characters without a CreatureBrain keep theirs.
                if (brain != null) speedScale = brain.ScaleClipSpeed(speedScale);
            }
            catch (Exception e) { CreatureFactory.Warn("tempo", "A creature's attack speed could not be changed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(LevelEffects), nameof(LevelEffects.GetColorChanges))]
    internal static class LevelEffectsGetColorChanges
    {
        private static readonly AccessTools.FieldRef<LevelEffects, Character> s_character =
            AccessTools.FieldRefAccess<LevelEffects, Character>("m_character");

        private static void Postfix(LevelEffects __instance, ref float hue, ref float saturation, ref float value)
        {
            try
            {
                Character character = s_character(__instance);
                // Creatures above level 1 keep the game's star colouring. Only a level-1 character
                // whose prefab name is a known definition id gets that definition's hue,
                // saturation and value.
                if (character == null || character.GetLevel() > 1) return;
                if (!CreatureContent.ById.TryGetValue(Utils.GetPrefabName(character.gameObject), out CreatureDef def)) return;
                hue = def.Hue;
                saturation = def.Saturation;
                value = def.Value;
            }
            catch (Exception e) { CreatureFactory.Warn("tint", "A creature's colour could not be passed to its ragdoll: " + e.Message); }
        }
    }

    // Interacting with a wild companion befriends it for its Offering.
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
    internal static class TameableInteract
    {
        /// <summary>
        /// Returning true lets the game's Interact run afterward; returning false skips it and
        /// hands back __result as set here.
        /// </summary>
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            try
            {
                CreatureBrain brain = __instance.GetComponent<CreatureBrain>();
                // Non-companions, hold interactions and companions that already have a friend
                // (FriendId not 0) all go straight to the game's handling.
                if (brain == null || !brain.IsCompanion || hold || brain.FriendId != 0) return true;
                __result = true;
                // The alt interaction is consumed and reported as handled, but does nothing on a
                // wild companion.
                if (alt) return false;
                // Only the local player can pay; any other user is swallowed without effect.
                if (!(user is Player player) || player != Player.m_localPlayer) return false;
                // The offering is read from Settings on each interaction, so a changed config
                // applies without reloading.
                List<KeyValuePair<ItemDrop, int>> cost = Costs.Parse(Settings.Offering(brain.Def));
                string label = brain.Describe(__instance);
                if (!Costs.Has(player, cost))
                {
                    player.Message(MessageHud.MessageType.Center, label + " wants " + Costs.Describe(cost) + ".", 0, null);
                    return false;
                }
                // When Confirm returns false, nothing is taken and the game's Interact is skipped.
                if (!CompanionLimit.Confirm(player, __instance.GetInstanceID(), label)) return false;
                // The cost is taken before MakeRoom and Bind. MakeRoom's returned text is appended
                // to the join message.
                Costs.Take(player, cost);
                string freed = CompanionLimit.MakeRoom(player);
                brain.Bind(player);
                player.Message(MessageHud.MessageType.Center, label + " joins you!" + freed, 0, null);
                // Vanilla Interact then runs on the tame companion: it is petted and follows its friend.
                return true;
            }
            catch (Exception e)
            {
                CreatureFactory.Warn("befriend", "Befriending a companion failed: " + e.Message);
                return true;
            }
        }
    }

    // While a companion is wild, the hover reads as an invitation to befriend it.
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    internal static class TameableGetHoverText
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            try
            {
                CreatureBrain brain = __instance.GetComponent<CreatureBrain>();
                if (brain == null || !brain.IsCompanion) return;
                string name = brain.Describe(__instance);
                // A FriendId of 0 marks a wild companion, which shows the befriend prompt and its
                // price in place of the game's hover text.
                if (brain.FriendId == 0)
                {
                    string offer = Costs.Describe(Costs.Parse(Settings.Offering(brain.Def)));
                    __result = Localization.instance.Localize(name + " (wandering)\n[<color=yellow><b>$KEY_Use</b></color>] Befriend: offer " +
                                                              offer + CompanionLimit.Note(Player.m_localPlayer));
                    return;
                }
                string bond = "";
                CompanionBond companionBond = __instance.GetComponent<CompanionBond>();
                // The bond line is shown only while bonding is enabled, matching the setting's "no
                // effect" when off.
                if (companionBond != null && Settings.BondEnabled) bond = "\nBond: " + BondRanks.Describe(companionBond.Bond);
                string healing = CompanionHealing.HoverNote(__instance.GetComponent<Character>());
                // The companion lines are placed before the game's own hover text.
                __result = name + ", companion of " + brain.FriendName + bond + healing + "\n" + __result;
            }
            catch (Exception e) { CreatureFactory.Warn("companion hover", "A companion's description failed: " + e.Message); }
        }
    }

    // Petting a companion counts toward its bond.
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
    internal static class TameableInteractBond
    {
        private static void Postfix(Tameable __instance, Humanoid user, bool hold, bool alt, bool __result)
        {
            try
            {
                // Only a successful plain use by the local player counts. Harmony runs this
                // postfix even when TameableInteract skipped the original, so __result may be the
                // value that prefix set.
                if (!__result || hold || alt || !(user is Player player) || player != Player.m_localPlayer) return;
                CreatureBrain brain = __instance.GetComponent<CreatureBrain>();
                // Bond is given only when the player petting is the companion's own friend.
                if (brain == null || !brain.IsCompanion || brain.FriendId != player.GetPlayerID()) return;
                CompanionBond.Give(__instance.GetComponent<Character>(), CompanionBond.PetBond, "pet");
            }
            catch (Exception e) { CreatureFactory.Warn("bond pet", "Petting a companion did not count toward its bond: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(BaseAI), "UpdateRegeneration")]
    internal static class BaseAIUpdateRegeneration
    {
        private static bool Prefix(BaseAI __instance, float dt)
        {
            // Regenerate returns true when it handled this companion's healing, and the inverted
            // result then skips the game's regeneration.
            try { return !CompanionHealing.Regenerate(__instance, dt); }
            catch (Exception e)
            {
                CreatureFactory.Warn("companion healing", "A companion's healing failed; it heals the vanilla way: " + e.Message);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
    internal static class TameableUseItem
    {
        private static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                // When Feed returns false, the item was not used as companion food and the game's
                // UseItem runs.
                if (!CompanionHealing.Feed(__instance, user, item)) return true;
                __result = true;
                return false;
            }
            catch (Exception e)
            {
                CreatureFactory.Warn("companion feeding", "Feeding a companion failed: " + e.Message);
                return true;
            }
        }
    }

    // Feeding a hungry companion counts toward its bond.
    [HarmonyPatch(typeof(Tameable), "OnConsumedItem")]
    internal static class TameableOnConsumedItem
    {
        /// <summary>
        /// Null when the private IsHungry method cannot be found, in which case feeding never gives
        /// bond.
        /// </summary>
        private static readonly Func<Tameable, bool> s_isHungry =
            AccessTools.MethodDelegate<Func<Tameable, bool>>(AccessTools.Method(typeof(Tameable), "IsHungry"));

        private static void Prefix(Tameable __instance, out bool __state)
        {
            __state = false;
            try
            {
                // Hunger is read before the original runs and passed to Postfix through __state,
                // so bond depends on whether the companion was hungry at that moment.
                __state = s_isHungry != null && __instance.GetComponent<CompanionBond>() != null && s_isHungry(__instance);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The Prefix's empty catch leaves __state false, which makes this method do nothing.
        /// </summary>
        private static void Postfix(Tameable __instance, bool __state)
        {
            if (!__state) return;
            try
            {
                CompanionBond.Give(__instance.GetComponent<Character>(), CompanionBond.FeedBond, "feed");
            }
            catch (Exception e) { CreatureFactory.Warn("bond feed", "Feeding a companion did not count toward its bond: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class CharacterOnDeath
    {
        private static readonly AccessTools.FieldRef<Character, HitData> s_lastHit =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        private static void Prefix(Character __instance)
        {
            try
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Only the owner of the dying character's network object reports the kill.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                // The last hit or its attacker may be null; in that case OnKill receives a null
                // attacker.
                CompanionBond.OnKill(__instance, s_lastHit(__instance)?.GetAttacker());
            }
            catch (Exception e) { CreatureFactory.Warn("bond kill", "A kill did not count toward a companion's bond: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
    internal static class CharacterSetupMaxHealth
    {
        private static readonly Action<Character, float> s_setMaxHealth =
            AccessTools.MethodDelegate<Action<Character, float>>(AccessTools.Method(typeof(Character), nameof(Character.SetMaxHealth)));

        private static void Postfix(Character __instance)
        {
            try
            {
                CompanionBond bond = __instance.GetComponent<CompanionBond>();
                // The network view is fetched only for bonded characters, so the null check below
                // also returns early for characters without a CompanionBond.
                ZNetView view = bond != null ? __instance.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                float factor = BondRanks.HealthFactor(CompanionBond.RankOf(bond));
                // A factor of 1 or less leaves the game's maximum health untouched; above 1, the
                // health already set is multiplied by it.
                if (factor <= 1f) return;
                s_setMaxHealth(__instance, __instance.GetMaxHealth() * factor);
            }
            catch (Exception e) { CreatureFactory.Warn("bond health", "A companion's bond could not raise its health: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Attack), "GetLevelDamageFactor")]
    internal static class AttackGetLevelDamageFactor
    {
        private static readonly AccessTools.FieldRef<Attack, Humanoid> s_character =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

        private static void Postfix(Attack __instance, ref float __result)
        {
            try
            {
                Humanoid attacker = s_character(__instance);
                // Players and attackers without a CompanionBond keep the game's level damage
                // factor.
                CompanionBond bond = attacker != null && !attacker.IsPlayer() ? attacker.GetComponent<CompanionBond>() : null;
                if (bond == null) return;
                // The bond factor is multiplied onto the level factor the game computed, so the
                // two bonuses stack.
                __result *= BondRanks.DamageFactor(CompanionBond.RankOf(bond));
            }
            catch (Exception e) { CreatureFactory.Warn("bond damage", "A companion's bond could not raise its damage: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    internal static class PlayerTeleportTo
    {
        private static void Postfix(Player __instance, Vector3 pos, Quaternion rot, bool __result)
        {
            // Companions follow only after a successful teleport of the local player.
            if (!__result || __instance != Player.m_localPlayer) return;
            try { CompanionTravel.OnTeleport(__instance, pos, rot); }
            catch (Exception e) { CreatureFactory.Warn("portal", "Companions could not follow you through the portal: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class CharacterUpdateMotion
    {
        private static bool Prefix(Character __instance)
        {
            // Players always run the game's motion update. For other characters, a true result
            // from SkipMotion skips it.
            try { return __instance.IsPlayer() || !CompanionTravel.SkipMotion(__instance); }
            catch (Exception e) { CreatureFactory.Warn("seated motion", "A seated companion could not be kept still: " + e.Message); return true; }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetRelativePosition))]
    internal static class HumanoidGetRelativePosition
    {
        private static bool Prefix(Humanoid __instance, ref ZDOID parent, ref string attachJoint,
            ref Vector3 relativePos, ref Quaternion relativeRot, ref Vector3 relativeVel, ref bool __result)
        {
            try
            {
                // A character this does not apply to reports its position the game's way.
                if (__instance.IsPlayer() || !CompanionTravel.TryGetRelativePosition(__instance, out ZDOID zdoid, out Vector3 pos, out Quaternion rot)) return true;
                parent = zdoid;
                // Sets an empty joint name, so the position is relative to the parent object as a
                // whole.
                attachJoint = "";
                relativePos = pos;
                relativeRot = rot;
                // Velocity is reported as zero because the companion moves with its parent rather
                // than on its own.
                relativeVel = Vector3.zero;
                __result = true;
                return false;
            }
            catch (Exception e) { CreatureFactory.Warn("seated sync", "A seated companion's position could not be shared: " + e.Message); return true; }
        }
    }

    // Companions do not damage buildings.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    internal static class WearNTearDamage
    {
        private static bool Prefix(HitData hit)
        {
            try
            {
                // A null hit or a missing attacker leaves the damage allowed.
                Character attacker = hit?.GetAttacker();
                CreatureBrain brain = attacker != null ? attacker.GetComponent<CreatureBrain>() : null;
                // Returning false skips the building's Damage method completely when the attacker
                // is a companion.
                return brain == null || !brain.IsCompanion;
            }
            catch (Exception) { return true; }
        }
    }
}

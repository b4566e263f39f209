/*
 * Harmony patches that connect the Rogue class to the game. They add its items when the item
 * database or network scene is built, gate the Shadowstone and dagger recipes, and run Shadowstep
 * at attack start and attack trigger. They also raise a Rogue's knife sneak attacks. Every body
 * catches its own exceptions and logs them, so a failure in module code does not propagate into
 * the patched game method. On an exception, the prefixes return true, so the game's own method
 * runs as if unpatched.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace JalveVio.Rogue.Patches
{
    /// <summary>
    /// Adds the rogue items when the game's item database is built.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBAwake
    {
        private static void Postfix(ObjectDB __instance)
        {
            try
            {
                // A failure here only logs. The game's database keeps whatever it had, and the
                // session continues.
                RogueItems.RegisterInObjectDB(__instance);
            }
            catch (Exception e)
            {
                RogueModule.Log.LogError("Adding the rogue items failed; they are unavailable this session. " + e);
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDBCopyOtherDB
    {
        /// <summary>
        /// CopyOtherDB is a second way the database gets filled, so registration runs after it as
        /// well as after Awake.
        /// </summary>
        private static void Postfix(ObjectDB __instance)
        {
            try
            {
                RogueItems.RegisterInObjectDB(__instance);
            }
            catch (Exception e)
            {
                RogueModule.Log.LogError("Adding the rogue items failed; they are unavailable this session. " + e);
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneAwake
    {
        private static void Postfix(ZNetScene __instance)
        {
            try
            {
                // Registers the rogue item prefabs with the network scene, separately from the
                // item database.
                RogueItems.RegisterInScene(__instance);
            }
            catch (Exception e)
            {
                RogueModule.Log.LogError("Registering the rogue items with the world failed. " + e);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "ConsumeItem")]
    internal static class PlayerConsumeItem
    {
        /// <summary>
        /// Returning false skips the game's consume, and __result false reports that nothing was
        /// consumed.
        /// </summary>
        private static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                if (RogueClass.RefuseTome(__instance, item))
                {
                    __result = false;
                    return false;
                }
            }
            catch (Exception e)
            {
                RogueModule.Log.LogWarning("Shadowstone check failed: " + e.Message);
            }
            return true;
        }

        /// <summary>
        /// Harmony runs this even when the prefix skipped the original. The __result check then
        /// keeps a refused Shadowstone from making the player a Rogue.
        /// </summary>
        private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!__result)
                return;
            try
            {
                RogueClass.OnConsumed(__instance, item);
            }
            catch (Exception e)
            {
                RogueModule.Log.LogError("Becoming a Rogue failed: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "HaveRequirements", new[]
    {
        typeof(Recipe), typeof(bool), typeof(int), typeof(int)
    })]
    internal static class PlayerHaveRequirementsRecipe
    {
        // Targets the four-parameter overload given by the type array. A forced false makes a
        // Rogue-only recipe count as unaffordable for a non-Rogue.
        private static bool Prefix(Player __instance, Recipe recipe, ref bool __result)
        {
            try
            {
                if (RogueClass.DaggersLocked(__instance) && RogueItems.IsRogueOnlyRecipe(recipe))
                {
                    __result = false;
                    return false;
                }
            }
            catch (Exception e)
            {
                RogueModule.Log.LogWarning("Dagger recipe check failed: " + e.Message);
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
    internal static class PlayerGetAvailableRecipes
    {
        /// <summary>
        /// The game's finished list is filtered, so locked dagger recipes do not appear in crafting
        /// at all. The HaveRequirements prefix covers the other check.
        /// </summary>
        private static void Postfix(Player __instance, ref List<Recipe> available)
        {
            try
            {
                if (available != null && RogueClass.DaggersLocked(__instance))
                    available.RemoveAll(RogueItems.IsRogueOnlyRecipe);
            }
            catch (Exception e)
            {
                RogueModule.Log.LogWarning("Dagger recipe list check failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Before an attack starts: the class's dagger gate, then Shadowstep's target search;
    /// either may refuse the attack. After it has started, Shadowstep moves the Rogue.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class HumanoidStartAttack
    {
        /// <summary>
        /// The class gate runs first. When it refuses, BeforeStartAttack is never called for that
        /// attack.
        /// </summary>
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            try
            {
                if (__instance is Player player && RogueClass.RefuseDagger(player))
                {
                    __result = false;
                    return false;
                }
                if (Shadowstep.BeforeStartAttack(__instance, secondaryAttack))
                {
                    __result = false;
                    return false;
                }
            }
            catch (Exception e)
            {
                RogueModule.Log.LogWarning("Dagger attack check failed: " + e.Message);
            }
            return true;
        }

        private static void Postfix(Humanoid __instance, bool __result)
        {
            try
            {
                // Passing __result lets Shadowstep move the player only when the attack actually
                // started. A refused attack arrives here with false.
                Shadowstep.AfterStartAttack(__instance, __result);
            }
            catch (Exception e)
            {
                RogueModule.Log.LogError("Shadowstep failed: " + e);
            }
        }
    }

    /// <summary>
    /// The stance's strike: when the attack's trigger fires, Shadowstep deals its hit.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class AttackOnAttackTrigger
    {
        private static void Postfix(Attack __instance)
        {
            try
            {
                Shadowstep.OnTrigger(__instance);
            }
            catch (Exception e)
            {
                RogueModule.Log.LogError("Shadowstep strike failed: " + e);
            }
        }
    }

    /// <summary>
    /// A local Rogue's knife sneak attacks get the configured extra sneak attack bonus.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class CharacterDamage
    {
        /// <summary>
        /// Only knife hits whose sneak attack multiplier is above the neutral 1 are raised.
        /// Example: 3 with a bonus of 0.5 becomes 4.5. Shadowstep's own hit sets the multiplier to
        /// 1 and is left alone.
        /// </summary>
        private static void Prefix(HitData hit)
        {
            try
            {
                if (hit == null || hit.m_skill != Skills.SkillType.Knives || hit.m_backstabBonus <= 1f)
                    return;
                if (hit.GetAttacker() is Player attacker && attacker == Player.m_localPlayer && RogueClass.IsRogue(attacker))
                    hit.m_backstabBonus *= 1f + Settings.SneakAttackBonus;
            }
            catch (Exception e)
            {
                RogueModule.Log.LogWarning("Sneak attack bonus failed: " + e.Message);
            }
        }
    }
}

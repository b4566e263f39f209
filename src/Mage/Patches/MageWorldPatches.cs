using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace JalveVio.Mage.Patches
{
    /// <summary>Adds the mage items to the item and prefab tables when the database wakes up.</summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBAwake
    {
        /// <summary>
        /// A failure here is logged instead of thrown, so ObjectDB.Awake still finishes and only
        /// the mage items are missing.
        /// </summary>
        private static void Postfix(ObjectDB __instance)
        {
            try
            {
                MageItems.RegisterInObjectDB(__instance);
            }
            catch (Exception e)
            {
                MageModule.Log.LogError("Adding the mage items failed; they are unavailable this session. " + e);
            }
        }
    }

    /// <summary>Adds the mage items again after another database has been copied in.</summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class ObjectDBCopyOtherDB
    {
        /// <summary>
        /// The items are registered again after a copy. RegisterInObjectDB therefore has to cope
        /// with being called more than once on the same database.
        /// </summary>
        private static void Postfix(ObjectDB __instance)
        {
            try
            {
                MageItems.RegisterInObjectDB(__instance);
            }
            catch (Exception e)
            {
                MageModule.Log.LogError("Adding the mage items failed; they are unavailable this session. " + e);
            }
        }
    }

    /// <summary>Registers the mage prefabs with the scene.</summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneAwake
    {
        private static void Postfix(ZNetScene __instance)
        {
            try
            {
                MageItems.RegisterInScene(__instance);
            }
            catch (Exception e)
            {
                MageModule.Log.LogError("Registering the mage items with the world failed. " + e);
            }
        }
    }

    /// <summary>Adds the mana a Mage always has to the eitr that food gives.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    internal static class PlayerGetTotalFoodValue
    {
        private static void Postfix(Player __instance, ref float eitr)
        {
            try
            {
                // The bonus is added on every call, on top of the eitr that food gives.
                eitr += MageClass.BonusMana(__instance);
            }
            catch (Exception e)
            {
                MageModule.Log.LogWarning("Mage mana check failed: " + e.Message);
            }
        }
    }

    /// <summary>Reading a Mage Tome hands the class out, and drinking a cocktail restores some mana.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
    internal static class PlayerConsumeItem
    {
        private static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                // Returning false skips the original and reports false, so the item is not
                // consumed. If the check throws, vanilla consumption goes ahead.
                if (MageClass.RefuseTome(__instance, item) || MageClass.RefuseCocktail(__instance, item))
                {
                    __result = false;
                    return false;
                }
            }
            catch (Exception e)
            {
                MageModule.Log.LogWarning("Tome check failed: " + e.Message);
            }

            return true;
        }

        private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            // A refused item leaves __result false, so OnConsumed only runs for items that were
            // really consumed.
            if (!__result)
            {
                return;
            }

            try
            {
                MageClass.OnConsumed(__instance, item);
            }
            catch (Exception e)
            {
                MageModule.Log.LogError("Becoming a Mage failed: " + e);
            }
        }
    }

    /// <summary>The staff and armour recipes need the class before they can be crafted.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    internal static class PlayerHaveRequirementsRecipe
    {
        private static bool Prefix(Player __instance, Recipe recipe, ref bool __result)
        {
            try
            {
                // A locked recipe reports as lacking requirements, so it can't be crafted even if
                // it is shown. If the check throws, the vanilla check decides.
                if (MageClass.StaffsLocked(__instance) && MageItems.IsMageOnlyRecipe(recipe))
                {
                    __result = false;
                    return false;
                }
            }
            catch (Exception e)
            {
                MageModule.Log.LogWarning("Staff recipe check failed: " + e.Message);
            }

            return true;
        }
    }

    /// <summary>Hides the staff and armour recipes from the crafting list until the Mage class is taken.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
    internal static class PlayerGetAvailableRecipes
    {
        private static void Postfix(Player __instance, ref List<Recipe> available)
        {
            try
            {
                if (available != null && MageClass.StaffsLocked(__instance))
                {
                    // Locked recipes are taken out of the list entirely, not just greyed out.
                    available.RemoveAll(r => MageItems.IsMageOnlyRecipe(r));
                }
            }
            catch (Exception e)
            {
                MageModule.Log.LogWarning("Staff recipe list check failed: " + e.Message);
            }
        }
    }

    /// <summary>Keeps players who are not Mages from attacking with the custom staffs, and lets a sneaking
    /// player's secondary attack with a frost staff cast Mana Shield.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class HumanoidStartAttack
    {
        /// <summary>Skips the attack and reports it as not started when the player may not use the staff.</summary>
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            try
            {
                // A refused staff ends the attack before the frost-staff swap, so nothing needs to
                // be restored.
                if (__instance is Player player && MageClass.RefuseStaff(player))
                {
                    __result = false;
                    return false;
                }

                MageSpells.BeforeStartAttack(__instance, secondaryAttack);
            }
            catch (Exception e)
            {
                MageModule.Log.LogWarning("Staff use check failed: " + e.Message);
            }

            return true;
        }

        /// <summary>
        /// A finalizer runs after StartAttack returns or throws, and also when the prefix skipped
        /// it, so a swapped secondary attack is always restored. Returning __exception passes any
        /// error on unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            MageSpells.AfterStartAttack();
            return __exception;
        }
    }

    /// <summary>Replaces the eitr cost of a mage spell cast with a mage staff by the spell's own mana cost.</summary>
    [HarmonyPatch(typeof(Attack), "GetAttackEitr", new Type[] { typeof(Character), typeof(ItemDrop.ItemData) })]
    internal static class AttackGetAttackEitr
    {
        private static void Postfix(Attack __instance, Character character, ItemDrop.ItemData weapon, ref float __result)
        {
            try
            {
                if (MageSpells.TryGetEitrCost(__instance, character, weapon, out float cost))
                {
                    // The vanilla cost is replaced only for mage spells cast with a mage staff.
                    // Every other attack keeps its cost.
                    __result = cost;
                }
            }
            catch (Exception e)
            {
                MageModule.Log.LogWarning("Spell mana cost check failed: " + e.Message);
            }
        }
    }

    /// <summary>Fires the mage spell when a cast's attack triggers.</summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    internal static class AttackOnAttackTrigger
    {
        private static void Postfix(Attack __instance)
        {
            try
            {
                MageSpells.OnTrigger(__instance);
            }
            catch (Exception e)
            {
                MageModule.Log.LogError("Casting a staff spell failed: " + e);
            }
        }
    }
}

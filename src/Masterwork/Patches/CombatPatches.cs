/*
 * Two combat patches. A postfix on SEMan.ModifyHealthRegen scales the local player's regeneration
 * multiplier by Masterwork.RegenMultiplier. A prefix on Character.Damage may multiply a hit's
 * damage when the local player strikes with a masterwork weapon. Both catch and log any exception
 * so the game method still runs.
 */
using HarmonyLib;
using UnityEngine;

namespace JalveVio.Masterwork.Patches
{
    /// <summary>Masterwork armour and the masterwork cape make the local player regenerate faster.</summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHealthRegen))]
    internal static class SEManModifyHealthRegen
    {
        /// <summary>
        /// SEMan's owner is read by field name through a cached AccessTools field reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<SEMan, Character> s_character = AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        private static void Postfix(SEMan __instance, ref float regenMultiplier)
        {
            try
            {
                Player player = s_character(__instance) as Player;
                // Only the local player's regeneration is changed; creatures and other players
                // keep theirs.
                if (player != null && player == Player.m_localPlayer)
                    regenMultiplier *= Masterwork.RegenMultiplier(player);
            }
            catch (System.Exception e)
            {
                MasterworkModule.Log.LogWarning("Masterwork regeneration failed: " + e.Message);
            }
        }
    }

    /// <summary>Masterwork weapons occasionally land a critical hit on creatures.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage), typeof(HitData))]
    internal static class CharacterDamage
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                // Skips hits when critical hits are off, hits not made by the local player, and
                // self-hits.
                if (hit == null || Settings.CritChance <= 0f
                    || !(hit.GetAttacker() is Player player) || player != Player.m_localPlayer || __instance == player)
                    return;
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                // The hit's skill must match the weapon's skill type. A CritChance of 0.1 lets
                // roughly one hit in ten through.
                if (weapon == null || !Masterwork.Is(weapon, weapon.m_quality, GearKind.Weapon)
                    || hit.m_skill != weapon.m_shared.m_skillType || UnityEngine.Random.value >= Settings.CritChance)
                    return;
                // Runs before Damage processes the hit, so a multiplier of 2 turns a 40-damage hit
                // into 80.
                hit.m_damage.Modify(Settings.CritMultiplier);
                __instance.m_critHitEffects?.Create(hit.m_point, Quaternion.identity);
                DamageText.instance?.ShowText(DamageText.TextType.Bonus, hit.m_point + Vector3.up * 0.6f, "Critical!", false);
            }
            catch (System.Exception e)
            {
                MasterworkModule.Log.LogWarning("Masterwork critical hit failed: " + e.Message);
            }
        }
    }
}

using HarmonyLib;
using UnityEngine;

namespace JalveVio.Masterwork.Patches
{
    /// <summary>The game paints the quality glow per quality level; a masterwork gear item gets the glow of the next level.</summary>
    [HarmonyPatch(typeof(ParticleIntensityScaler), nameof(ParticleIntensityScaler.SetQuality))]
    internal static class ParticleIntensityScalerSetQuality
    {
        /// <summary>
        /// The quality is raised before the original runs. For example, an item at quality 4 with
        /// maxQuality 4 is painted as quality 5. Single-level items (quality 1) are excluded, as in
        /// Masterwork.Is.
        /// </summary>
        private static void Prefix(ParticleIntensityScaler __instance, ref int quality)
        {
            if (Settings.Enabled && Settings.Glow && quality > 1 && quality >= __instance.maxQuality)
                quality += 1;
        }
    }

    /// <summary>Masterwork gear attached to a character gets its glow.</summary>
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachItem))]
    internal static class VisEquipmentAttachItem
    {
        private static void Postfix(VisEquipment __instance, GameObject __result, int itemHash, bool backAttach, int quality)
        {
            try
            {
                // Errors are caught, so a glow failure is logged and never escapes AttachItem.
                GlowFx.OnAttach(__instance, __result, itemHash, quality, backAttach);
            }
            catch (System.Exception e)
            {
                MasterworkModule.Log.LogWarning("Masterwork glow failed: " + e.Message);
            }
        }
    }
}

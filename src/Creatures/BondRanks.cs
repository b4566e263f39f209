using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace JalveVio.Creatures;

// The numbers behind a companion's bond: the rank thresholds and names, the per-rank stat factors,
// the coat tint per rank and the bond a kill is worth.
internal static class BondRanks
{
    internal const int Max = 5;

    internal static readonly string[] Names = { "Companion", "Trusted", "Loyal", "Devoted", "Fierce", "Legendary" };
    /// <summary>
    /// One threshold per name, ascending, Max + 1 entries. Rank r needs bond &gt;= Thresholds[r],
    /// so a bond of 350 is rank 2, "Loyal".
    /// </summary>
    internal static readonly int[] Thresholds = { 0, 100, 300, 700, 1400, 2500 };

    private static readonly float[] CoatSaturation = { 0f, .04f, .08f, .10f, .12f, .18f };
    /// <summary>
    /// Offsets added to the coat's own saturation and value, indexed by rank. Rank 0 adds nothing.
    /// </summary>
    private static readonly float[] CoatValue = { 0f, -.03f, -.06f, -.08f, -.10f, .05f };

    internal static int RankOf(int bond)
    {
        // Scanning from the top makes the highest threshold reached win. Negative bonds fall
        // through to rank 0.
        for (int rank = Max; rank > 0; rank--)
            if (bond >= Thresholds[rank]) return rank;
        return 0;
    }

    // Per-rank multipliers for health, damage and size; plain stats while the bond is disabled.
    internal static float HealthFactor(int rank) => Settings.BondEnabled ? 1f + Settings.BondHealthPerRank * rank : 1f;
    /// <summary>
    /// A per-rank setting of 0.1 gives a factor of 1.3 at rank 3.
    /// </summary>
    internal static float DamageFactor(int rank) => Settings.BondEnabled ? 1f + Settings.BondDamagePerRank * rank : 1f;
    internal static float SizeFactor(int rank) => Settings.BondEnabled ? 1f + Settings.BondGrowthPerRank * rank : 1f;

    internal static float Saturation(int rank) => CoatSaturation[Mathf.Clamp(rank, 0, Max)];
    internal static float Value(int rank) => CoatValue[Mathf.Clamp(rank, 0, Max)];

    internal static string Describe(int bond)
    {
        int rank = RankOf(bond);
        string label = $"{Names[rank]} ({rank}/{Max})";
        // Max rank has no next threshold, so no progress is shown.
        if (rank >= Max) return label;
        return $"{label}, {bond}/{Thresholds[rank + 1]}";
    }

    // The bond a kill is worth: about a tenth of the foe's health, with a small floor so weak foes
    // still count and a cap, doubled for bosses.
    internal static int ForKill(Character victim)
    {
        // 600 max health gives 60. 10 health gives 1, raised to the floor of 2. 5000 hits the cap
        // of 200, and a boss doubles that to 400.
        int bond = Mathf.Clamp(Mathf.RoundToInt(victim.GetMaxHealth() / 10f), 2, 200);
        if (victim.IsBoss()) bond *= 2;
        return bond;
    }
}

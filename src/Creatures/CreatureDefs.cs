using HarmonyLib;
using UnityEngine;

namespace JalveVio.Creatures
{
  /// <summary>
  /// One attack of a creature: damage, interval, AI range and animation,
  /// built into a weapon item the creature carries.
  /// </summary>
  internal sealed class AttackDef
  {
    public string Source;
    public string Animation;
    public HitData.DamageTypes Damage;
    public float Interval;
    public float AiRange;
    public float AiRangeMin = -1f;
  }

  /// <summary>One weighted loot entry: a chance to drop between Min and Max of an item.</summary>
  internal sealed class DropDef
  {
    public string Item;
    /// <summary>
    /// With the defaults, exactly one item drops every time.
    /// </summary>
    public int Min = 1;
    public int Max = 1;
    public float Chance = 1f;
  }

  /// <summary>
  /// The biome spawn the vanilla SpawnSystem performs.
  /// </summary>
  internal sealed class SpawnDef
  {
    public Heightmap.Biome Biome;
    public float IntervalSeconds;
    public float ChancePercent;
    /// <summary>
    /// The defaults spawn at most one creature, alone.
    /// </summary>
    public int MaxSpawned = 1;
    public int GroupMin = 1;
    public int GroupMax = 1;
    public bool Day = true;
    public bool Night = true;
    public float MinAltitude = -1000f;
    public float MaxAltitude = 1000f;
    public float MinDistanceToOthers = 30f;
    public int MaxLevel = 1;
    public string RequiredGlobalKey = "";
  }

  /// <summary>At a health fraction, calls one or more other creatures that join in combat.</summary>
  internal sealed class SummonDef
  {
    /// <summary>
    /// A prefab the scene lacks logs a warning and spawns nothing, but the call is still used up.
    /// </summary>
    public string Prefab;
    /// <summary>
    /// Helpers are spaced evenly around the summoner. A count of 0 calls none but still shows the
    /// message.
    /// </summary>
    public int Count;
    public string Message;
    /// <summary>
    /// The call happens once health falls to this fraction or below, so 0.5 means half health.
    /// </summary>
    public float HealthFraction = 0.5f;
    // the summoner does not fight alone: when set, it joins the melee with
    // its own attack (an Attacks[] Source name) right after calling.
    public string Attack;
  }

  /// <summary>
  /// Settings for a creature that can become a player's companion.
  /// </summary>
  internal sealed class CompanionDef
  {
    public string Offering;
    public string RaiseCost;
    public string[] Names;
    public Color Aura = new Color(1f, 0.75f, 0.4f);
  }

  /// <summary>
  /// Everything about one creature: base prefab, stats, colour, attacks
  /// (plus optional Combos rows for chained follow-ups), loot, spawn, summon
  /// and companion settings.
  /// </summary>
  internal sealed class CreatureDef
  {
    public string Key;
    public string Name;
    public string Source;            // prefab this is based on, eg "Boar"
    public bool MiniBoss;
    public float Health;
    public float Hue;
    public float Saturation;
    public float Value;
    public AttackDef[] Attacks;      // weapon name + damage + timings
    public string[] Armor;
    public CompanionDef Companion;   // set for friendly creatures
    public DropDef[] Drops;
    public SpawnDef Spawn;
    public SummonDef Summon;
    public bool DespawnInDay;        // true: vanilla MonsterAI removes it by day
    /// <summary>
    /// Scale also widens the ring that summoned helpers stand in.
    /// </summary>
    public float Scale = 1f;
    public float MoveSpeed = 1f;
    /// <summary>
    /// Multiplies attack animation speed: 1 leaves it unchanged, and 1.25 plays 25% faster.
    /// </summary>
    public float Tempo = 1f;
    public bool KeepArmor = true;
    /// <summary>
    /// Each row is a triggering attack Source followed by the follow-up Sources in order. Rows with
    /// one entry are ignored.
    /// </summary>
    public string[][] Combos = new string[0][];
    /// <summary>
    /// The chance that a matching row is used when its trigger attack starts.
    /// </summary>
    public float ComboChance = 0.5f;

    /// <summary>
    /// Id is also the prefix stripped from weapon prefab names to get an attack Source.
    /// </summary>
    public string Id => CreatureContent.IdPrefix + Key;
  }
}

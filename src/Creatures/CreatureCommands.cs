/*
 * Registers two console commands, and only when Register runs. The first lists every creature
 * definition with its kind, biome and spawn name, noting when its creature was not built or its
 * spawning is off. The second either prints diagnostics for companions within range of the local
 * player or grants bond to the local player's own companions within range.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace JalveVio.Creatures
{
  internal static class CreatureCommands
  {
    internal const string Command = "valneto_creatures";
    internal const string BondCommand = "valneto_bond";

    /// <summary>How far from the player the bond command reaches.</summary>
    private const float BondCommandRange = 30f;

    internal static void Register()
    {
      new Terminal.ConsoleCommand(Command, "Lists the JalveVio creatures and their spawn names.",
          (Terminal.ConsoleEventArgs args) =>
      {
        foreach (CreatureDef def in CreatureContent.All)
        {
          bool available = CreatureFactory.Creatures.ContainsKey(def.Id);
          // MiniBoss is checked first, so a mini-boss that also has Companion settings is listed
          // as a mini-boss.
          string kind = def.MiniBoss ? "mini-boss" : def.Companion != null ? "companion" : "enemy";
          // A creature that was not built gets only the unavailable note, whatever its spawn
          // setting.
          string note = !available ? " (unavailable, see the log)" : Settings.IsSpawnEnabled(def) ? "" : " (spawning off)";
          args.Context?.AddString($"{def.Name}: {kind}, {def.Spawn.Biome}{note}. spawn {def.Id}");
        }
      });

      new Terminal.ConsoleCommand(BondCommand, "[amount|info] Adds bond to your companions within 30 m (ranks at 100, 300, 700, 1400, 2500), or describes them.",
          (Terminal.ConsoleEventArgs args) =>
      {
        Player player = Player.m_localPlayer;

        if (args.Args.Length > 1 && args.Args[1] == "info")
        {
          // Info covers every companion in range, not just the local player's, and prints nothing
          // when there is no local player.
          foreach (CompanionBond bond in CompanionBond.All)
          {
            if (player != null && bond != null && Vector3.Distance(bond.transform.position, player.transform.position) <= BondCommandRange)
            {
              args.Context?.AddString(bond.Diagnose());
              CompanionTravel travel = bond.GetComponent<CompanionTravel>();
              if (travel != null) args.Context?.AddString("  travel: " + travel.Diagnose());
            }
          }

          return;
        }

        // With no argument the grant is 100; "0", negative numbers and non-numbers print the usage
        // line instead.
        int amount = 100;
        if (args.Args.Length > 1)
        {
          if (!int.TryParse(args.Args[1], out amount) || amount < 1)
          {
            args.Context?.AddString("Usage: valneto_bond [amount], for example valneto_bond 300");
            return;
          }
        }

        int granted = 0;
        foreach (CompanionBond bond in CompanionBond.All)
        {
          if (player != null && bond != null && bond.Brain != null && bond.Brain.FriendId == player.GetPlayerID()
              && Vector3.Distance(bond.transform.position, player.transform.position) <= BondCommandRange)
          {
            // divided by the gain multiplier, so the companion ends up with the requested amount
            CompanionBond.Give(bond.GetComponent<Character>(), Mathf.Max(1, Mathf.RoundToInt(amount / Settings.BondGainMultiplier)), "command");
            granted++;
          }
        }

        args.Context?.AddString(granted == 0
            ? "None of your companions are within 30 m."
            : $"Added {amount} bond to {granted} companion{(granted > 1 ? "s" : "")}.");
      }, true);
    }
  }
}

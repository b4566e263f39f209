/*
 * Lets the local player browse the companion records kept for them and bring one back at this
 * spot. Hover text and interaction both reload the list from CompanionRecords on every call and
 * share one selection index, which is clamped against the current count each time. Raising checks
 * the prefab and definition, charges RaiseCost, asks CompanionLimit to confirm, then removes and
 * saves the record before spawning. Raise rebuilds level, name and bond on the new creature and
 * binds it to the player.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace JalveVio.Creatures;

// A small monument for fallen and resting companions: stand by it to see who rests here, cycle
// through them and raise the selected one, for its cost or free when it was only resting.
internal sealed class CompanionCairn : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Index into the player's record list, held only on this cairn instance and clamped on each
    /// use, since records can be added or removed between hovers.
    /// </summary>
    private int _selected;

    public string GetHoverName() => "Companion Cairn";

    public float GetHoverOffset() => 0f;

    public string GetHoverText()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return "";

        var text = new System.Text.StringBuilder("Companion Cairn");
        List<FallenCompanion> resting = CompanionRecords.Load(player);
        if (resting.Count == 0)
        {
            text.Append("\nNone of your companions rest here.");
            return text.ToString();
        }

        // The list may have shrunk since the last hover: a selection of 3 with two records left
        // becomes 1.
        _selected = Mathf.Clamp(_selected, 0, resting.Count - 1);
        FallenCompanion companion = resting[_selected];
        text.Append("\n" + companion.Label);
        if (resting.Count > 1) text.Append($" ({_selected + 1} of {resting.Count})");

        string cost = CreatureContent.ById.TryGetValue(companion.Id, out CreatureDef def)
            ? (companion.Resting ? "free" : Costs.Describe(RaiseCost(companion, def)))
            : "unavailable";
        text.Append("\n[<color=yellow><b>$KEY_Use</b></color>] " + (companion.Resting ? "Call back" : "Raise") + ": " + cost);
        if (resting.Count > 1)
        {
            // Gamepad layouts outside classic mode show a different alternate key for the cycle
            // action.
            string cycle = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
                ? "$KEY_AltKeys + $KEY_Use"
                : "$KEY_AltPlace + $KEY_Use";
            text.Append("\n[<color=yellow><b>" + cycle + "</b></color>] Next companion");
        }
        text.Append(CompanionLimit.Note(player));
        return Localization.instance.Localize(text.ToString());
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user is not Player player || player != Player.m_localPlayer) return false;
        List<FallenCompanion> resting = CompanionRecords.Load(player);
        if (resting.Count == 0)
        {
            player.Message(MessageHud.MessageType.Center, "None of your companions rest here.");
            return true;
        }

        if (alt)
        {
            // Wraps around, so with three records selection 2 moves to 0; returning true marks the
            // press as handled without raising anything.
            _selected = (_selected + 1) % resting.Count;
            return true;
        }

        _selected = Mathf.Clamp(_selected, 0, resting.Count - 1);
        FallenCompanion companion = resting[_selected];
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(companion.Id) : null;

        if (!CreatureContent.ById.TryGetValue(companion.Id, out CreatureDef def) || prefab == null)
        {
            player.Message(MessageHud.MessageType.Center, companion.Label + " cannot be raised: that companion is unavailable.");
            return true;
        }

        List<KeyValuePair<ItemDrop, int>> cost = RaiseCost(companion, def);
        if (!Costs.Has(player, cost))
        {
            player.Message(MessageHud.MessageType.Center, "To raise " + companion.Label + ", offer " + Costs.Describe(cost) + ".");
            return true;
        }

        // The key passed combines this cairn's instance id with the selection index. A false
        // answer still returns true, so the press counts as handled.
        if (!CompanionLimit.Confirm(player, GetInstanceID() * 31 + _selected, companion.Label)) return true;

        // Payment and the saved removal of the record both happen before the spawn.
        Costs.Take(player, cost);
        resting.RemoveAt(_selected);
        CompanionRecords.Save(player, resting);

        string note = CompanionLimit.MakeRoom(player);
        // The verb is chosen before Resting is cleared; clearing it first would always produce
        // "rises from the cairn".
        string verb = companion.Resting ? "returns to you" : "rises from the cairn";
        companion.Resting = false;

        Raise(prefab, companion, player);

        player.Message(MessageHud.MessageType.Center, companion.Label + " " + verb + "!" + note);
        return true;
    }

    // Raising costs whatever the variant asks - or nothing, when the companion was only resting.
    private static List<KeyValuePair<ItemDrop, int>> RaiseCost(FallenCompanion companion, CreatureDef def)
    {
        // A resting companion gets an empty list, which Describe and Has then receive in place of
        // the variant's parsed cost.
        return companion.Resting
            ? new List<KeyValuePair<ItemDrop, int>>()
            : Costs.Parse(Settings.RaiseCost(def));
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // Spawns the companion in front of the cairn with its level, name and bond restored, and binds
    // it to its owner.
    private void Raise(GameObject prefab, FallenCompanion fallen, Player friend)
    {
        Vector3 at = base.transform.position + base.transform.forward * 2f;
        if (ZoneSystem.instance != null)
        {
            // Uses the higher of the ground and the cairn's base, plus a small lift, so the
            // companion is not placed below either.
            at.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(at), base.transform.position.y) + 0.2f;
        }

        // Turned to face back toward the cairn.
        GameObject companion = UnityEngine.Object.Instantiate<GameObject>(prefab, at, Quaternion.LookRotation(-base.transform.forward));
        Character creature = companion.GetComponent<Character>();
        // At level 1 or below the prefab keeps its own level.
        if (creature != null && fallen.Level > 1)
        {
            creature.SetLevel(fallen.Level);
        }

        if (!string.IsNullOrEmpty(fallen.Name))
        {
            companion.GetComponent<Tameable>()?.SetText(fallen.Name);
        }

        // Restore writes the bond only when it is positive and this client owns the ZDO.
        companion.GetComponent<CompanionBond>()?.Restore(fallen.Bond);
        companion.GetComponent<CreatureBrain>()?.Bind(friend);
        companion.GetComponent<Tameable>()?.Command(friend, false);

        var fx = ZNetScene.instance.GetPrefab(CompanionContent.RiseEffect);
        if (fx != null)
        {
            UnityEngine.Object.Instantiate<GameObject>(fx, at, Quaternion.identity);
        }
    }
}

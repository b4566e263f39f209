/*
 * Builds the mage tome, staves, cocktails and armour by cloning vanilla item prefabs into a
 * hidden, persistent container, then registers them with ObjectDB and ZNetScene. Both registration
 * entry points first call EnsureBuilt with their own prefab lookup, so each definition is built
 * once and then reused from s_built; a definition whose sources are missing is not stored and is
 * tried again on the next call. RegisterInObjectDB then adds the items and status effects, applies
 * the config numbers and replaces the recipes it made on an earlier call. Staff numbers are
 * recomputed from values captured at clone time, so repeated calls do not compound the scaling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace JalveVio.Mage;

/// <summary>
/// Builds the mage items (the tome, the staves, the cocktails and the armour) by cloning vanilla
/// items, and registers them, their status effects and their recipes with the game.
/// </summary>
internal static class MageItems
{
    /// <summary>
    /// RebuildRecipes removes every recipe whose name starts with this prefix before adding new
    /// ones; AddRecipe names each recipe "Recipe_" followed by the item id.
    /// </summary>
    private const string RecipePrefix = "Recipe_FrostMage_";
    /// <summary>
    /// Staves get this many quality levels, while the tome and the cocktails are set to one.
    /// </summary>
    private const int StaffMaxQuality = 4;

    /// <summary>
    /// Private game members reached through reflection. RegisterInScene checks s_namedPrefabs for
    /// null, and BuildCocktail skips the hash reset when s_seNameHash is null.
    /// </summary>
    private static readonly MethodInfo s_updateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
    private static readonly FieldInfo s_namedPrefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
    private static readonly FieldInfo s_seNameHash = AccessTools.Field(typeof(StatusEffect), "m_nameHash");
    /// <summary>
    /// Keys that have already produced a warning, so each warning is logged at most once while the
    /// process runs.
    /// </summary>
    private static readonly HashSet<string> s_warned = new HashSet<string>();
    /// <summary>
    /// One set-bonus effect per armour tier, created by the first piece of that tier and reused by
    /// the others.
    /// </summary>
    private static readonly Dictionary<int, SE_Stats> s_setEffects = new Dictionary<int, SE_Stats>();

    /// <summary>
    /// Inactive parent of every clone, so the cloned prefabs stay inactive in the hierarchy;
    /// DontDestroyOnLoad keeps them across scene loads.
    /// </summary>
    private static GameObject s_container;
    /// <summary>
    /// Built items keyed by definition id. Entries are never removed, and failed builds are never
    /// added.
    /// </summary>
    private static readonly Dictionary<string, Built> s_built = new Dictionary<string, Built>();

    /// <summary>Items that exist now.</summary>
    private static IEnumerable<Built> AllBuilt => s_built.Values.Where(b => b.Item != null);

    internal static bool IsTome(ItemDrop.ItemData item)
    {
        // The first entry of MageContent.Items is taken to be the tome.
        var id = MageContent.Items[0].Id;
        Built built;
        return item != null && s_built.TryGetValue(id, out built)
            && (ReferenceEquals(item.m_shared, built.Item.m_itemData.m_shared)
                || (item.m_dropPrefab != null && item.m_dropPrefab.name == id));
    }

    /// <summary>
    /// These search s_built for the first built entry of the given kind that matches the item;
    /// StaffDef returns null for anything that is not a built staff.
    /// </summary>
    internal static bool IsCocktail(ItemDrop.ItemData item) => FindBuilt(item, ItemKind.Cocktail) != null;
    internal static bool IsStaff(ItemDrop.ItemData item) => FindBuilt(item, ItemKind.Staff) != null;
    internal static MageItemDef StaffDef(ItemDrop.ItemData item) => FindBuilt(item, ItemKind.Staff)?.Def;

    private static Built FindBuilt(ItemDrop.ItemData item, ItemKind kind)
    {
        if (item == null)
        {
            return null;
        }
        foreach (var b in s_built.Values)
        {
            // An item matches when it shares the clone's shared data by reference, or, failing
            // that, when its drop prefab carries the definition id as its name.
            if (b.Item != null && b.Def.Kind == kind
                && (ReferenceEquals(item.m_shared, b.Item.m_itemData.m_shared)
                    || (item.m_dropPrefab != null && item.m_dropPrefab.name == b.Def.Id)))
            {
                return b;
            }
        }
        return null;
    }

    /// <summary>True for the recipe of a mage staff or a piece of mage armour.</summary>
    internal static bool IsMageOnlyRecipe(Recipe recipe)
    {
        if (recipe == null || recipe.m_item == null)
        {
            return false;
        }
        // A null name is mapped to the empty string because Dictionary.TryGetValue throws on a
        // null key.
        var name = recipe.m_item.name;
        Built built;
        return s_built.TryGetValue(name ?? "", out built)
            && (built.Def.Kind == ItemKind.Staff || built.Def.Kind == ItemKind.Armor);
    }

    // --- registration ----------------------------------------------------------------------

    internal static void RegisterInObjectDB(ObjectDB db)
    {
        // An ObjectDB without items would give EnsureBuilt nothing to clone from, so the call
        // waits for one that has them.
        if (db == null || db.m_items == null || db.m_items.Count == 0)
        {
            return;
        }
        EnsureBuilt(db.GetItemPrefab);
        // Tracks only added items; status effects added below do not trigger UpdateRegisters.
        var changed = false;
        foreach (var built in AllBuilt)
        {
            // The Contains checks keep repeated calls from adding the same prefab or effect twice.
            if (!db.m_items.Contains(built.Item.gameObject))
            {
                db.m_items.Add(built.Item.gameObject);
                changed = true;
            }
            if (built.Effect != null && !db.m_StatusEffects.Contains(built.Effect))
            {
                db.m_StatusEffects.Add(built.Effect);
            }
            if (built.SetEffect != null && !db.m_StatusEffects.Contains(built.SetEffect))
            {
                db.m_StatusEffects.Add(built.SetEffect);
            }
        }
        // The mana shield effect created by MageSpells is registered here along with the item
        // effects.
        if (MageSpells.ManaShieldEffect != null && !db.m_StatusEffects.Contains(MageSpells.ManaShieldEffect))
        {
            db.m_StatusEffects.Add(MageSpells.ManaShieldEffect);
        }
        // The private UpdateRegisters is called only when m_items gained an entry, so the database
        // refreshes what it derives from that list.
        if (changed)
        {
            s_updateRegisters.Invoke(db, null);
        }
        // Settings and recipes are reapplied on every call, even when nothing new was added, so
        // config values are picked up each time.
        ApplySettings();
        RebuildRecipes(db);
    }

    internal static void RegisterInScene(ZNetScene scene)
    {
        EnsureBuilt(scene.GetPrefab);
        MageClass.FindBosses(scene);
        // The game's private table of prefabs by name hash; without it the items cannot be spawned
        // through the network scene.
        var named = s_namedPrefabs?.GetValue(scene) as Dictionary<int, GameObject>;
        if (named == null)
        {
            Warn("scene", "Could not add the mage items to the game's network prefab list; they cannot be dropped on the ground.");
            return;
        }
        foreach (var built in AllBuilt)
        {
            if (!scene.m_prefabs.Contains(built.Item.gameObject))
            {
                scene.m_prefabs.Add(built.Item.gameObject);
            }
            // The indexer overwrites an existing entry for the same hash instead of throwing, so
            // repeated calls are harmless.
            named[built.Item.name.GetStableHashCode()] = built.Item.gameObject;
        }
    }

    // --- construction ----------------------------------------------------------------------

    private static void EnsureBuilt(Func<string, GameObject> find)
    {
        // The container is created lazily by the first caller, whichever of the two registration
        // paths that is.
        if (s_container == null)
        {
            s_container = new GameObject("FrostMage_Prefabs");
            s_container.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_container);
        }
        foreach (var def in MageContent.Items)
        {
            // Ids already built are skipped; a definition of a kind outside the switch leaves
            // built null and is not stored.
            if (s_built.ContainsKey(def.Id))
            {
                continue;
            }
            Built built = null;
            switch (def.Kind)
            {
                case ItemKind.Tome:
                    built = BuildTome(def, find);
                    break;
                case ItemKind.Staff:
                    built = BuildStaff(def, find);
                    break;
                case ItemKind.Cocktail:
                    built = BuildCocktail(def, find);
                    break;
                case ItemKind.Armor:
                    built = BuildArmor(def, find);
                    break;
            }
            if (built != null)
            {
                s_built[def.Id] = built;
            }
        }
    }

    /// <summary>
    /// The tome becomes a teleportable consumable with no food values, no consume effect and a
    /// single quality level; IsTome is how other code recognises it.
    /// </summary>
    private static Built BuildTome(MageItemDef def, Func<string, GameObject> find)
    {
        var item = CloneItem(find, MageContent.TomeSources, def, out _);
        if (item == null)
        {
            return null;
        }
        var shared = item.m_itemData.m_shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        shared.m_food = 0f;
        shared.m_foodStamina = 0f;
        shared.m_foodEitr = 0f;
        shared.m_consumeStatusEffect = null;
        shared.m_questItem = false;
        shared.m_teleportable = true;
        shared.m_maxQuality = 1;
        return new Built { Def = def, Item = item };
    }

    private static Built BuildStaff(MageItemDef def, Func<string, GameObject> find)
    {
        // Candidates are the school's sources, each a name with its native tier; used reports
        // which name was cloned.
        var item = CloneItem(find, def.School.Sources.Select(s => s.Item1).ToArray(), def, out var used);
        if (item == null)
        {
            return null;
        }
        var shared = item.m_itemData.m_shared;
        // The tier of the source actually cloned; used is non-null here because CloneItem returned
        // an item.
        var nativeTier = def.School.Sources.First(s => s.Item1 == used).Item2;
        // The vanilla damage and eitr costs are captured before any tuning, and ApplyStaffSettings
        // always scales from these stored values rather than from the current ones.
        var built = new Built
        {
            Def = def,
            Item = item,
            NativeTier = nativeTier,
            VanillaDamage = shared.m_damages,
            VanillaDamagePerLevel = shared.m_damagesPerLevel,
            VanillaAttackEitr = shared.m_attack?.m_attackEitr ?? 0f,
            VanillaReloadEitr = shared.m_attack?.m_reloadEitrDrain ?? 0f,
            VanillaDrawEitr = shared.m_attack?.m_drawEitrDrain ?? 0f
        };
        shared.m_maxQuality = StaffMaxQuality;
        // The spell description is appended only when the secondary attack was added; otherwise a
        // one-time warning is logged and the staff keeps only its primary attack.
        if (MageSpells.AddSecondary(def, shared, find))
        {
            shared.m_description += "\n\nSecondary attack: " + MageSpells.Describe(def);
        }
        else
        {
            Warn(def.Id + " spell", def.Name + " has no secondary spell: the vanilla staff it is copied from is missing.");
        }
        return built;
    }

    /// <summary>
    /// A cocktail is a cloned vanilla consumable whose <see cref="SE_Stats"/> is replaced by a copy
    /// that only restores mana: the health and stamina effects are cleared and regeneration is left
    /// unchanged. The flask's icon and use behaviour come with the clone.
    /// </summary>
    private static Built BuildCocktail(MageItemDef def, Func<string, GameObject> find)
    {
        var item = CloneItem(find, MageContent.CocktailSources, def, out _);
        if (item == null)
        {
            return null;
        }
        var shared = item.m_itemData.m_shared;
        var vanilla = shared.m_consumeStatusEffect as SE_Stats;
        // When the source's consume effect is not an SE_Stats, a fresh empty one is created
        // instead of a copy.
        var effect = vanilla != null ? UnityEngine.Object.Instantiate(vanilla) : ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = def.Id + "_Effect";
        // StatusEffect caches the hash of its name. A clone copies its source's cached hash, so it is
        // reset here; otherwise the new effect would be identified as the one it was copied from.
        s_seNameHash?.SetValue(effect, 0);
        // Keeps Unity from unloading the runtime-created effect when unused assets are unloaded.
        effect.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        effect.m_name = def.Name;
        // The category is set only when the copied effect has none, so a copied category is kept.
        if (string.IsNullOrEmpty(effect.m_category))
        {
            effect.m_category = "FrostMage_Cocktail";
        }
        // The flask's first icon is used only when the copied effect has no icon of its own.
        if (effect.m_icon == null && shared.m_icons != null && shared.m_icons.Length > 0)
        {
            effect.m_icon = shared.m_icons[0];
        }
        // Every health, stamina and eitr amount is cleared here; the up-front eitr amount is
        // filled in later by ApplySettings from the config.
        effect.m_healthUpFront = 0f;
        effect.m_healthOverTime = 0f;
        effect.m_staminaUpFront = 0f;
        effect.m_staminaOverTime = 0f;
        effect.m_eitrOverTime = 0f;
        // Regeneration is left unchanged: the cocktail only restores mana up front.
        effect.m_eitrRegenMultiplier = 1f;
        effect.m_healthRegenMultiplier = 1f;
        effect.m_staminaRegenMultiplier = 1f;
        shared.m_consumeStatusEffect = effect;
        shared.m_maxQuality = 1;
        return new Built { Def = def, Item = item, Effect = effect };
    }

    private static Built BuildArmor(MageItemDef def, Func<string, GameObject> find)
    {
        var item = CloneItem(find, new[] { def.ArmorSource }, def, out _);
        if (item == null)
        {
            return null;
        }
        // A failure to recolour is caught so the armour stays available with the vanilla look.
        try
        {
            ArmorLooks.Apply(item, def.Tier);
        }
        catch (Exception error)
        {
            Warn(def.Id + " look", "Could not recolour " + def.Name + ", so it looks like vanilla Eitr-weave (" + error.Message + ").");
        }
        var shared = item.m_itemData.m_shared;
        shared.m_armor = def.Armor;
        shared.m_eitrRegenModifier = def.EitrRegen;
        // The cloned damage modifiers are replaced entirely; a Resistance left at the enum's
        // default value adds no entry.
        shared.m_damageModifiers = new List<HitData.DamageModPair>();
        if (def.Resistance != default(HitData.DamageType))
        {
            shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = def.Resistance, m_modifier = HitData.DamageModifier.Resistant });
        }
        // The equip effect is removed, so the armour's bonus comes only through the set effect
        // below.
        shared.m_equipStatusEffect = null;
        shared.m_setName = MageContent.ArmorSetId(def.Tier);
        shared.m_setSize = 3;
        // Every piece of a tier shares one set name, a set size of 3 and the cached effect
        // returned by SetEffect.
        shared.m_setStatusEffect = SetEffect(def.Tier, shared);
        return new Built { Def = def, Item = item, SetEffect = shared.m_setStatusEffect as SE_Stats };
    }

    /// <summary>The set bonus of one tier's armour: a raise to Elemental Magic, shared by every piece of that tier.</summary>
    private static SE_Stats SetEffect(int tier, ItemDrop.ItemData.SharedData iconFrom)
    {
        SE_Stats effect;
        // The null check also rebuilds an effect whose Unity object has been destroyed.
        if (s_setEffects.TryGetValue(tier, out effect) && effect != null)
        {
            return effect;
        }
        // The bonus feeds both the tooltip and the skill modifier; a bonus of 10 gives "+10
        // Elemental Magic" and raises Elemental Magic by 10.
        var bonus = MageContent.TierSetBonus[tier];
        effect = ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = MageContent.ArmorSetId(tier) + "_Effect";
        effect.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        effect.m_name = MageContent.ArmorSetNames[tier] + " set";
        effect.m_tooltip = string.Format("+{0} Elemental Magic", bonus);
        effect.m_skillLevel = Skills.SkillType.ElementalMagic;
        effect.m_skillLevelModifier = bonus;
        if (iconFrom.m_icons != null && iconFrom.m_icons.Length > 0)
        {
            // The icon comes from whichever piece of the tier is built first.
            effect.m_icon = iconFrom.m_icons[0];
        }
        s_setEffects[tier] = effect;
        return effect;
    }

    /// <summary>
    /// Clones the first source in the list that exists. The clone must have its own shared data and
    /// attacks, so that it can be tuned without changing the vanilla item; if it does not, the item is
    /// unavailable.
    /// </summary>
    private static ItemDrop CloneItem(Func<string, GameObject> find, string[] sources, MageItemDef def, out string used)
    {
        used = null;
        foreach (var source in sources)
        {
            var prefab = find(source);
            // Sources that cannot be found or that have no ItemDrop with shared data are skipped,
            // and the next source is tried.
            var original = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (original?.m_itemData?.m_shared == null)
            {
                continue;
            }
            // The clone is parented to the inactive container, so it does not run as a live
            // object.
            var clone = UnityEngine.Object.Instantiate(prefab, s_container.transform, false);
            clone.name = def.Id;
            var item = clone.GetComponent<ItemDrop>();
            var shared = item.m_itemData.m_shared;
            var originalShared = original.m_itemData.m_shared;
            // If the copy still shares its shared data or an attack object with the original,
            // tuning it would change the vanilla item, so the clone is destroyed and no further
            // sources are tried.
            if (ReferenceEquals(shared, originalShared)
                || (shared.m_attack != null && ReferenceEquals(shared.m_attack, originalShared.m_attack))
                || (shared.m_secondaryAttack != null && ReferenceEquals(shared.m_secondaryAttack, originalShared.m_secondaryAttack)))
            {
                UnityEngine.Object.DestroyImmediate(clone);
                Warn(def.Id, "Could not make an independent copy of '" + source + "', so " + def.Name + " is unavailable.");
                return null;
            }
            // Pointing the drop prefab at the clone makes dropped items spawn the mage item, and
            // lets FindBuilt match by name.
            item.m_itemData.m_dropPrefab = clone;
            shared.m_name = def.Name;
            shared.m_description = def.Description;
            used = source;
            return item;
        }
        // Reached only when no source in the list could be found.
        Warn(def.Id, "None of the vanilla items " + string.Join(", ", sources) + " exist in this game version, so " + def.Name + " is unavailable.");
        return null;
    }

    // --- numbers ---------------------------------------------------------------------------

    /// <summary>
    /// Applies the config to every built item and logs the resulting numbers.
    /// </summary>
    private static void ApplySettings()
    {
        // Spell settings are applied before the staves, because the staff log below reads spell
        // costs from MageSpells.
        MageSpells.ApplySettings();
        foreach (var built in AllBuilt)
        {
            if (built.Def.Kind == ItemKind.Staff)
            {
                ApplyStaffSettings(built);
            }
            else if (built.Def.Kind == ItemKind.Armor)
            {
                // Armour numbers come from the definition at build time, so for armour this branch
                // only logs them.
                var def = built.Def;
                MageModule.Log.LogInfo(string.Format(
                    "{0} ({1}): {2:0} armour, ", def.Name, MageContent.Biomes[def.Tier], def.Armor)
                    + string.Format("+{0:0}% eitr regeneration.", def.EitrRegen * 100f));
            }
            else if (built.Effect != null)
            {
                // The remaining kind with an effect is the cocktail: a definition mana of 50 with
                // a multiplier of 1.5 restores 75 eitr up front, and the effect lasts for the
                // configured cooldown.
                built.Effect.m_eitrUpFront = built.Def.Mana * Settings.CocktailManaMultiplier;
                built.Effect.m_ttl = Settings.CocktailCooldown;
            }
        }
    }

    private static void ApplyStaffSettings(Built built)
    {
        var def = built.Def;
        var shared = built.Item.m_itemData.m_shared;
        // Damage scales by the tier ratio times the config; with tier damages of 80 and 40 and a
        // multiplier of 1.5, the scale is 80 / 40 * 1.5 = 3.
        var scale = MageContent.TierDamage[def.Tier] / MageContent.TierDamage[built.NativeTier] * Settings.DamageMultiplier;
        shared.m_damages = Scaled(built.VanillaDamage, def.School, scale);
        shared.m_damagesPerLevel = Scaled(built.VanillaDamagePerLevel, def.School, scale);
        // Cost is the staff's cost, shared with both of its spells, so tier and the config both apply.
        var manaScale = MageContent.TierManaCost[def.Tier] / MageContent.TierManaCost[built.NativeTier] * Settings.ManaCostMultiplier;
        // Without a primary attack the eitr costs are left untouched, though the logged cost is
        // still computed.
        if (shared.m_attack != null)
        {
            shared.m_attack.m_attackEitr = built.VanillaAttackEitr * manaScale;
            shared.m_attack.m_reloadEitrDrain = built.VanillaReloadEitr * manaScale;
            shared.m_attack.m_drawEitrDrain = built.VanillaDrawEitr * manaScale;
        }
        var damage = shared.m_damages;
        // The logged cost is the larger of the attack cost and the reload drain, both after
        // scaling.
        var manaCost = Mathf.Max(built.VanillaAttackEitr, built.VanillaReloadEitr) * manaScale;
        var spells = "";
        // Spell details are logged only when the staff has a secondary attack; the Frost Nova line
        // appears only for that spell, and the Mana Shield line is always added.
        if (built.Item.m_itemData.HaveSecondaryAttack())
        {
            if (MageSpells.For(def) == Spell.FrostNova)
            {
                spells = string.Format(" Frost Nova: {0} x{1:0.#} in {2:0.#} m, ", Describe(damage), Settings.NovaDamageMultiplier, Settings.NovaRadius)
                    + string.Format("{0:0.#} mana.", MageSpells.ManaCost(Spell.FrostNova, def, shared));
            }
            spells += string.Format(" Mana Shield: {0:0.#} damage absorbed per mana, ", MageSpells.ShieldDamagePerMana(def))
                + string.Format("{0:0.#} mana.", MageSpells.ManaCost(Spell.ManaShield, def, shared));
        }
        MageModule.Log.LogInfo(string.Format(
            "{0} ({1}): {2} per hit, {3:0.#} mana per cast.{4}",
            def.Name, MageContent.Biomes[def.Tier], Describe(damage), manaCost, spells));
    }

    private static HitData.DamageTypes Scaled(HitData.DamageTypes vanilla, School school, float scale)
    {
        // A school with a Convert function reshapes the damage types; otherwise the vanilla damage
        // is cloned as it is. Modify then applies the scale.
        var converted = school.Convert != null ? school.Convert(vanilla) : vanilla.Clone();
        converted.Modify(scale);
        return converted;
    }

    private static string Describe(HitData.DamageTypes damage)
    {
        var parts = new List<string>();
        // Values of 0.05 or below are left out; frost 12.34 with pierce 0.04 gives "12.3 frost",
        // and when nothing remains the result is "no damage".
        void AddPart(float value, string label) { if (value > 0.05f) { parts.Add(string.Format("{0:0.#} {1}", value, label)); } }
        AddPart(damage.m_frost, "frost");
        AddPart(damage.m_fire, "fire");
        AddPart(damage.m_lightning, "lightning");
        AddPart(damage.m_spirit, "spirit");
        AddPart(damage.m_blunt, "blunt");
        AddPart(damage.m_pierce, "pierce");
        AddPart(damage.m_poison, "poison");
        return parts.Count > 0 ? string.Join(" + ", parts.ToArray()) : "no damage";
    }

    // --- recipes ---------------------------------------------------------------------------

    private static void RebuildRecipes(ObjectDB db)
    {
        // ToArray copies the matches first, so m_recipes can be changed while the old recipes are
        // removed and destroyed.
        foreach (var old in db.m_recipes.Where(r => r != null && r.name.StartsWith(RecipePrefix)).ToArray())
        {
            db.m_recipes.Remove(old);
            UnityEngine.Object.Destroy(old);
        }
        // Recipes use the crafting stations the game already has, found by name among its recipes.
        var stations = new Dictionary<string, CraftingStation>();
        // Only the first station found under each name is kept.
        foreach (var recipe in db.m_recipes)
        {
            var station = recipe != null ? recipe.m_craftingStation : null;
            if (station != null && !stations.ContainsKey(station.m_name))
            {
                stations[station.m_name] = station;
            }
        }
        foreach (var built in AllBuilt)
        {
            AddRecipe(db, built, stations);
        }
    }

    private static void AddRecipe(ObjectDB db, Built built, Dictionary<string, CraftingStation> stations)
    {
        var def = built.Def;
        string spec;
        // A recipe in the config overrides the definition's default recipe.
        if (!Settings.Recipes.TryGetValue(def.Id, out spec))
        {
            spec = def.DefaultRecipe;
        }
        var requirements = new List<Piece.Requirement>(ParseRequirements(db, spec, def.Name));
        // With no valid ingredients no recipe is added, so the item cannot be crafted at all.
        if (requirements.Count == 0)
        {
            Warn("recipe " + def.Id, "The recipe for " + def.Name + " has no valid ingredients, so it cannot be crafted.");
            return;
        }
        if (def.Kind == ItemKind.Staff || def.Kind == ItemKind.Armor)
        {
            // Staves and armour also need their tier's upgrader item, which is not spent on upgrades.
            var upgrader = string.Format("Upgrader{0}{1}", def.Tier, def.Kind == ItemKind.Staff ? "Weapon" : "Armor");
            var resource = db.GetItemPrefab(upgrader);
            if (resource != null && resource.GetComponent<ItemDrop>() != null)
            {
                requirements.Add(new Piece.Requirement
                {
                    m_resItem = resource.GetComponent<ItemDrop>(),
                    m_amount = 1,
                    m_amountPerLevel = 0,
                    m_upgraderResource = true,
                    m_recover = false
                });
            }
        }
        CraftingStation station;
        // A null station name maps to the empty string, which finds nothing, so the recipe gets no
        // station and no warning; a named station that is not found logs a warning.
        stations.TryGetValue(def.Station ?? "", out station);
        if (station == null && !string.IsNullOrEmpty(def.Station))
        {
            Warn("station " + def.Station, "Crafting station " + def.Station + " was not found; items that need it can be crafted without one.");
        }
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + def.Id;
        recipe.m_item = built.Item;
        recipe.m_amount = def.CraftAmount;
        recipe.m_enabled = true;
        recipe.m_craftingStation = station;
        recipe.m_minStationLevel = def.StationLevel;
        recipe.m_resources = requirements.ToArray();
        db.m_recipes.Add(recipe);
    }

    /// <summary>
    /// "Item:1,Item:2,Bronze:2:1": item, amount (default one), then the amount per upgrade level
    /// (default: half the amount, at least one, and none for trophies). Unknown items and invalid
    /// amounts are skipped with a warning rather than stopping the recipe: the list is configurable.
    /// </summary>
    private static IEnumerable<Piece.Requirement> ParseRequirements(ObjectDB db, string spec, string forItem)
    {
        // The sequence is lazy; AddRecipe enumerates it immediately through the List constructor,
        // so the warnings are logged during that call. Fields after the third are ignored.
        foreach (var part in (spec ?? "").Split(','))
        {
            var fields = part.Split(':');
            var id = fields[0].Trim();
            if (id.Length == 0)
            {
                continue;
            }
            var amount = 1;
            var perLevel = -1;
            // An amount that is not an integer or is below 1, or a per-level amount that is not an
            // integer or is negative, rejects the whole ingredient; "Wood:0" and "Wood:2:x" are
            // both skipped.
            if ((fields.Length > 1 && (!int.TryParse(fields[1].Trim(), out amount) || amount < 1))
                || (fields.Length > 2 && (!int.TryParse(fields[2].Trim(), out perLevel) || perLevel < 0)))
            {
                // The key combines item and part, so the same bad ingredient warns once per item.
                Warn(forItem + part, "Ingredient '" + part.Trim() + "' for " + forItem + " has an invalid amount; it is ignored.");
                continue;
            }
            var prefab = db.GetItemPrefab(id);
            var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null)
            {
                Warn(forItem + id, "Ingredient '" + id + "' for " + forItem + " is not an item this game knows; it is ignored.");
                continue;
            }
            if (perLevel < 0)
            {
                // Only an unspecified per-level amount gets the default: an amount of 5 gives (5 +
                // 1) / 2 = 3, an amount of 1 gives 1, and ids starting with "Trophy" give 0. An
                // explicit 0 is kept.
                perLevel = id.StartsWith("Trophy") ? 0 : Mathf.Max(1, (amount + 1) / 2);
            }
            // Ingredients are marked recoverable, unlike the upgrader requirement, which AddRecipe
            // adds with m_recover false.
            yield return new Piece.Requirement { m_resItem = item, m_amount = amount, m_amountPerLevel = perLevel, m_recover = true };
        }
    }

    private static void Warn(string key, string message)
    {
        // HashSet.Add returns false for a key it already holds, which suppresses repeated
        // warnings.
        if (s_warned.Add(key))
        {
            MageModule.Log.LogWarning(message);
        }
    }

    /// <summary>
    /// One record per built item: Effect is set only for cocktails, SetEffect only for armour, and
    /// the tier and vanilla fields only for staves.
    /// </summary>
    private sealed class Built
    {
        internal MageItemDef Def;
        internal ItemDrop Item;
        /// <summary>
        /// The tier of the vanilla source that was cloned, used as the base of the tier ratios in
        /// ApplyStaffSettings.
        /// </summary>
        internal int NativeTier;
        internal HitData.DamageTypes VanillaDamage;
        internal HitData.DamageTypes VanillaDamagePerLevel;
        internal float VanillaAttackEitr;
        internal float VanillaReloadEitr;
        internal float VanillaDrawEitr;
        internal SE_Stats Effect;
        internal SE_Stats SetEffect;
    }
}

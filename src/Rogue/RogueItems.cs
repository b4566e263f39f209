/*
 * Builds the rogue items as inactive copies of vanilla prefabs and registers them with the game's
 * item database and network scene. Both registration entry points first call EnsureBuilt, which
 * clones the tome and one dagger per DaggerDef into a hidden container. Each build is retried on
 * later calls until it succeeds. The daggers' damage, stamina, secondary attack, textures and
 * icons are then reworked, with recoloured materials and icons cached per source and tier.
 * RegisterInObjectDB then adds the prefabs and status effect, refreshes settings and rebuilds this
 * module's recipes from configurable ingredient specs. Warnings go through Warn, which logs each
 * key only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace JalveVio.Rogue
{
    /// <summary>
    /// The <see cref="RogueModule"/>'s own content: the shadowstone tome and a sharp copy of
    /// every tiered dagger. Built once from items the game itself provides.
    /// </summary>
    internal static class RogueItems
    {
        /// <summary>
        /// Every recipe this module adds starts with this prefix, so
        /// <see cref="RebuildRecipes"/> can find its own.
        /// </summary>
        private const string RecipePrefix = "Recipe_ValneToRogue_";

        /// <summary>
        /// Inactive, persistent parent for every cloned prefab; created lazily by EnsureBuilt.
        /// </summary>
        private static GameObject s_container;
        /// <summary>
        /// Keys already warned about, so repeated registration calls do not flood the log.
        /// </summary>
        private static readonly HashSet<string> s_warned = new HashSet<string>();

        /// <summary>
        /// Built prefabs by item id. A failed build leaves no entry, so EnsureBuilt tries it again
        /// next time.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop> s_items =
            new Dictionary<string, ItemDrop>();

        /// <summary>id to definition, for <see cref="IsRogueOnlyRecipe"/>.</summary>
        private static readonly Dictionary<string, DaggerDef> s_daggerDefs =
            RogueContent.Daggers.ToDictionary(d => d.Id);

        /// <summary>Recoloured copies, one per (source material, tier).</summary>
        private static readonly Dictionary<(int source, int tier), Material> s_materials =
            new Dictionary<(int, int), Material>();

        /// <summary>Recoloured copies of icons, one per (source icon, tier).</summary>
        private static readonly Dictionary<(int source, int tier), Sprite> s_icons =
            new Dictionary<(int, int), Sprite>();

        /// <summary>The class's status effect.</summary>
        internal static SE_Stats RogueEffect { get; private set; }

        /// <summary>
        /// Invoked after new prefabs are added so the database's internal lookup tables include
        /// them.
        /// </summary>
        private static readonly MethodInfo s_updateRegisters =
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");

        /// <summary>Direct network-prefab access, for <see cref="RegisterInScene"/>.</summary>
        private static readonly FieldInfo s_namedPrefabs =
            AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");

        // ---- identity --------------------------------------------------------

        internal static bool IsTome(ItemDrop.ItemData item) =>
            Is(item, RogueContent.TomeId);

        /// <summary>The definition behind a dagger instance, or null.</summary>
        internal static DaggerDef DaggerDef(ItemDrop.ItemData item)
        {
            // A null item matches no definition.
            if (item == null)
            {
                return null;
            }
            // Linear search; the first definition whose id matches wins.
            foreach (DaggerDef def in RogueContent.Daggers)
            {
                if (Is(item, def.Id))
                {
                    return def;
                }
            }
            return null;
        }

        internal static bool IsDagger(ItemDrop.ItemData item) => DaggerDef(item) != null;

        private static bool Is(ItemDrop.ItemData item, string id)
        {
            // Matches either by sharing the registered prefab's shared data or by a drop prefab
            // named after the id, so instances whose shared data is not the prefab's are still
            // recognised.
            return item != null && s_items.TryGetValue(id, out ItemDrop registered) && registered != null &&
                   (ReferenceEquals(item.m_shared, registered.m_itemData.m_shared) ||
                    (item.m_dropPrefab != null && item.m_dropPrefab.name == id));
        }

        /// <summary>
        /// Recipes whose item is one of the rogue daggers.
        /// </summary>
        internal static bool IsRogueOnlyRecipe(Recipe recipe)
        {
            // A null item name is replaced by an empty string before the lookup.
            return recipe != null && recipe.m_item != null && s_daggerDefs.ContainsKey(recipe.m_item.name ?? "");
        }

        // ---- registration ------------------------------------------------------

        /// <summary>Makes the rogue items purchasable and craftable. Safe to call repeatedly.</summary>
        internal static void RegisterInObjectDB(ObjectDB db)
        {
            // An empty item list means the database is not populated yet, and nothing can be
            // cloned from it.
            if (db == null || db.m_items == null || db.m_items.Count == 0)
            {
                return;
            }
            // The database's own prefab lookup supplies the vanilla sources to clone.
            EnsureBuilt(db.GetItemPrefab);

            bool added = false;
            // Prefabs already present are skipped, so repeated calls add nothing twice.
            foreach (ItemDrop item in s_items.Values.Where(i => i != null))
            {
                if (db.m_items.Contains(item.gameObject))
                {
                    continue;
                }
                db.m_items.Add(item.gameObject);
                added = true;
            }
            if (RogueEffect != null && !db.m_StatusEffects.Contains(RogueEffect))
            {
                db.m_StatusEffects.Add(RogueEffect);
            }

            // Register refresh runs only when at least one prefab was added.
            if (added)
            {
                s_updateRegisters.Invoke(db, null);
            }
            // Settings are applied before recipes are rebuilt, so each call refreshes effect
            // values and recipes from the current configuration.
            ApplySettings();
            RebuildRecipes(db);
        }

        /// <summary>
        /// Puts the rogue items in the world-level prefab table: that is the list the server
        /// and clients resolve item drops against.
        /// </summary>
        internal static void RegisterInScene(ZNetScene scene)
        {
            // Building here too means the scene can register items even if the object database has
            // not been populated yet.
            EnsureBuilt(scene.GetPrefab);

            // The named table is a private field reached by reflection; if it cannot be read,
            // nothing is added to the scene.
            if (!(s_namedPrefabs?.GetValue(scene) is Dictionary<int, GameObject> named))
            {
                Warn("scene", "Could not add the rogue items to the game's network prefab list; they cannot be dropped on the ground.");
                return;
            }
            foreach (ItemDrop item in s_items.Values.Where(i => i != null))
            {
                if (!scene.m_prefabs.Contains(item.gameObject))
                {
                    scene.m_prefabs.Add(item.gameObject);
                }
                // Keyed by the stable hash of the prefab name, which is the item id; an existing
                // entry under that hash is overwritten.
                named[item.gameObject.name.GetStableHashCode()] = item.gameObject;
            }
        }

        // ---- construction ------------------------------------------------------

        private static void EnsureBuilt(Func<string, GameObject> find)
        {
            // The container is inactive, so clones parented to it stay dormant, and it survives
            // scene loads.
            if (s_container == null)
            {
                s_container = new GameObject("ValneToRogue_Prefabs");
                s_container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_container);
            }
            // Created before the tome so BuildTome can give the effect the tome's icon.
            if (RogueEffect == null)
            {
                RogueEffect = CreateRogueEffect();
            }
            if (!s_items.ContainsKey(RogueContent.TomeId))
            {
                ItemDrop tome = BuildTome(find);
                if (tome != null)
                {
                    s_items[RogueContent.TomeId] = tome;
                }
            }
            // Each dagger is built independently; one failed source does not stop the others.
            foreach (DaggerDef def in RogueContent.Daggers)
            {
                if (s_items.ContainsKey(def.Id))
                {
                    continue;
                }
                ItemDrop item = BuildDagger(def, find);
                if (item != null)
                {
                    s_items[def.Id] = item;
                }
            }
        }

        private static SE_Stats CreateRogueEffect()
        {
            var effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = "ValneToRogue_Class";
            // Keeps the effect alive through unused-asset unloading even though no scene object
            // references it.
            effect.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            effect.m_name = "Rogue";
            // Ties the effect's attack modifiers to the Knives skill.
            effect.m_modifyAttackSkill = Skills.SkillType.Knives;
            return effect;
        }

        /// <summary>
        /// The tome is a copy of the first available tome source, turned into a single,
        /// teleportable consumable that teaches the class.
        /// </summary>
        private static ItemDrop BuildTome(Func<string, GameObject> find)
        {
            // Tries each tome source in order and uses the first one that exists.
            ItemDrop tome = CloneItem(find, RogueContent.TomeSources, RogueContent.TomeId,
                RogueContent.TomeName, RogueContent.TomeDescription);
            if (tome == null)
            {
                return null;
            }
            ItemDrop.ItemData.SharedData shared = tome.m_itemData.m_shared;
            // Food values and the consume effect are cleared so using the tome neither feeds nor
            // applies the source's effect.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_consumeStatusEffect = null;
            shared.m_questItem = false;
            shared.m_teleportable = true;
            // Single stack and single quality level: one tome per slot, with no upgrades.
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            // The class effect borrows the tome's first icon, if it has one.
            if (RogueEffect != null && shared.m_icons != null && shared.m_icons.Length > 0)
            {
                RogueEffect.m_icon = shared.m_icons[0];
            }
            return tome;
        }

        /// <summary>
        /// A copy of Skoll and Hati, scaled to the dagger's damage and stamina, with
        /// Shadowstep as its secondary attack.
        /// </summary>
        private static ItemDrop BuildDagger(DaggerDef def, Func<string, GameObject> find)
        {
            ItemDrop item = CloneItem(find, new[] { RogueContent.DaggerSource }, def.Id,
                def.Name, def.Description);
            if (item == null)
            {
                return null;
            }
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            // Scale the dagger's damage and what a swing costs.
            float power = def.Damage / RogueContent.SourceDamage;
            shared.m_damages.Modify(power);
            // Spirit is added after scaling, so it is not multiplied by power.
            shared.m_damages.m_spirit += def.Spirit;
            shared.m_damagesPerLevel.Modify(power);
            // Swing cost scales the same way, e.g. a Stamina of half SourceStamina halves the
            // primary attack's stamina.
            float cost = def.Stamina / RogueContent.SourceStamina;
            if (shared.m_attack != null)
            {
                shared.m_attack.m_attackStamina *= cost;
            }

            // If Shadowstep cannot take over the secondary attack, the dagger is still kept with
            // its cloned one.
            if (!Shadowstep.MakeSecondary(shared, def.Stamina))
            {
                Warn(def.Id + " special", def.Name + " keeps the vanilla Skoll and Hati secondary attack.");
            }
            shared.m_description += "\n\nSecondary attack: Shadowstep. Vanish, reappear behind the enemy you are facing and strike it from behind.";

            // A failed recolour keeps the dagger, just with the source's look.
            try
            {
                Recolor(item, def);
            }
            catch (Exception e)
            {
                Warn(def.Id + " look", "Could not recolour " + def.Name + ", so it looks like Skoll and Hati (" + e.Message + ").");
            }
            return item;
        }

        // ---- the look -------------------------------------------------------------

        /// <summary>
        /// Recolours every model and the icons of a copied dagger.
        /// </summary>
        private static void Recolor(ItemDrop item, DaggerDef def)
        {
            // Includes inactive children, so every model variant is recoloured.
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer)
                {
                    continue; // trails and sparks are effects, not the weapon
                }
                // sharedMaterials returns an array, so the edited array is assigned back.
                Material[] copies = renderer.sharedMaterials;
                for (int slot = 0; slot < copies.Length; slot++)
                {
                    copies[slot] = Recolored(copies[slot], def);
                }
                renderer.sharedMaterials = copies;
            }

            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            if (shared.m_icons != null && shared.m_icons.Length > 0)
            {
                // Every icon is replaced by its tier copy; null icons stay null.
                shared.m_icons = shared.m_icons.Select(icon => RecoloredIcon(icon, def)).ToArray();
            }
        }

        /// <summary>
        /// A tier's copy of one material, with its <c>_MainTex</c> recoloured. Cached per
        /// source material and tier.
        /// </summary>
        private static Material Recolored(Material source, DaggerDef def)
        {
            // Materials without a readable 2D main texture are left unchanged and shared with the
            // source.
            if (source == null || !source.HasProperty("_MainTex")
                || !(source.GetTexture("_MainTex") is Texture2D texture))
            {
                return source;
            }
            // Keyed by source instance and tier, so renderers sharing one material also share one
            // recoloured copy.
            var materialKey = (source.GetInstanceID(), def.Tier);
            if (s_materials.TryGetValue(materialKey, out Material shared) && shared != null)
            {
                return shared;
            }
            var material = new Material(source) { name = source.name + "_" + def.ConfigKey };
            material.hideFlags |= HideFlags.DontUnloadUnusedAsset;

            // Recolours the whole texture and generates mipmaps only when the source has more than
            // one level.
            Texture2D main = TextureTools.Recolor(texture, new Rect(0f, 0f, texture.width, texture.height),
                def.Palette.Apply, texture.mipmapCount > 1);
            main.name = texture.name + "_" + def.ConfigKey;
            // Wrap and filter modes are copied so the new texture samples like the original.
            main.wrapMode = texture.wrapMode;
            main.filterMode = texture.filterMode;
            material.SetTexture("_MainTex", main);

            s_materials[materialKey] = material;
            return material;
        }

        /// <summary>The matching tier's copy of one icon.</summary>
        private static Sprite RecoloredIcon(Sprite source, DaggerDef def)
        {
            if (source == null)
            {
                return null;
            }
            // Same caching as materials: one icon copy per source sprite and tier.
            var key = (source.GetInstanceID(), def.Tier);
            if (s_icons.TryGetValue(key, out Sprite shared) && shared != null)
            {
                return shared;
            }
            Rect region;
            try
            {
                // Reading textureRect can throw, for example for tightly packed sprites.
                region = source.textureRect;
            }
            catch (Exception)
            {
                return source; // unreadable icon: keep it rather than throw
            }
            // Only the sprite's region of its texture is recoloured, and the result is a texture
            // of just that region.
            Texture2D texture = TextureTools.Recolor(source.texture, region, def.Palette.Apply, false);
            texture.name = source.name + "_" + def.ConfigKey;
            // The new sprite covers the whole new texture, pivots at its centre and keeps the
            // source's pixels per unit.
            var copy = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
            copy.name = texture.name;
            copy.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            s_icons[key] = copy;
            return copy;
        }

        private static ItemDrop CloneItem(Func<string, GameObject> find, string[] sources, string id, string name, string description)
        {
            // Sources are tried in order; a missing prefab, or one without an item and shared
            // data, moves on to the next.
            foreach (string source in sources)
            {
                GameObject prefab = find(source);
                var original = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (original?.m_itemData?.m_shared == null)
                {
                    continue;
                }

                // Parented to the inactive container, so the clone is not live in the scene.
                GameObject copy = UnityEngine.Object.Instantiate(prefab, s_container.transform, false);
                copy.name = id;
                ItemDrop item = copy.GetComponent<ItemDrop>();
                // A copy that shares the source's shared data would rename the vanilla item,
                // recolour it and reprice it rather than adding one.
                if (ReferenceEquals(item.m_itemData.m_shared, original.m_itemData.m_shared) ||
                    (item.m_itemData.m_shared.m_attack != null && item.m_itemData.m_shared.m_attack == original.m_itemData.m_shared.m_attack) ||
                    (item.m_itemData.m_shared.m_secondaryAttack != null && item.m_itemData.m_shared.m_secondaryAttack == original.m_itemData.m_shared.m_secondaryAttack))
                {
                    UnityEngine.Object.DestroyImmediate(copy);
                    Warn(id, "Could not make an independent copy of '" + source + "', so " + name + " is unavailable.");
                    return null;
                }

                // Points drops at the clone rather than at the vanilla prefab it came from.
                item.m_itemData.m_dropPrefab = copy; // drops spawn this object
                item.m_itemData.m_shared.m_name = name;
                item.m_itemData.m_shared.m_description = description;
                return item;
            }
            // Reached only when no source produced a usable prefab.
            Warn(id, "None of the vanilla items " + string.Join(", ", sources) + " exist in this game version, so " + name + " is unavailable.");
            return null;
        }

        /// <summary>Applies the class bonuses from the settings and logs each dagger's numbers.</summary>
        internal static void ApplySettings()
        {
            if (RogueEffect != null)
            {
                // Multiplier form, e.g. a bonus of 0.15 gives 1.15.
                RogueEffect.m_damageModifier = 1.0f + Settings.DaggerDamageBonus;
                // Reductions are stored as negative modifiers, e.g. a StealthBonus of 0.2 sets
                // noise and stealth modifiers to -0.2.
                RogueEffect.m_sneakStaminaUseModifier = -Settings.SneakStaminaReduction;
                RogueEffect.m_noiseModifier = -Settings.StealthBonus;
                RogueEffect.m_stealthModifier = -Settings.StealthBonus;
                // Percentages are rounded to whole numbers, e.g. a bonus of 0.15 shows as +15%.
                RogueEffect.m_tooltip = string.Format("Knives and daggers: +{0:0}% damage, ", Settings.DaggerDamageBonus * 100.0f) +
                    string.Format("+{0:0}% sneak attack damage", Settings.SneakAttackBonus * 100.0f);
            }
            foreach (DaggerDef def in RogueContent.Daggers)
            {
                // Daggers that failed to build are skipped.
                if (!s_items.TryGetValue(def.Id, out ItemDrop item) || item == null)
                {
                    continue;
                }
                HitData.DamageTypes damages = item.m_itemData.m_shared.m_damages;
                // Spirit appears in the log line only when it is above zero.
                RogueModule.Log.LogInfo(string.Format("{0} ({1}): {2:0.#} slash + {3:0.#} pierce",
                        def.Name, RogueContent.Biomes[def.Tier], damages.m_slash, damages.m_pierce) +
                    (damages.m_spirit > 0f ? string.Format(" + {0:0.#} spirit", damages.m_spirit) : "") +
                    string.Format(". Shadowstep: {0:0.#}x damage, {1:0} stamina, ",
                        Settings.ShadowstepDamage, Shadowstep.StaminaOf(item.m_itemData)) +
                    string.Format("{0:0} m.", Settings.ShadowstepRange));
            }
        }

        /// <summary>Replaces this module's recipes, taking crafting stations from the loaded recipes.</summary>
        private static void RebuildRecipes(ObjectDB db)
        {
            // Ours only.
            foreach (Recipe stale in db.m_recipes
                .Where(r => r != null && r.name.StartsWith(RecipePrefix)).ToArray())
            {
                // Candidates are copied to an array first so the list can be edited while
                // iterating.
                db.m_recipes.Remove(stale);
                UnityEngine.Object.Destroy(stale);
            }

            // Stations already used by the loaded recipes, by name.
            var knownStations = new Dictionary<string, CraftingStation>();
            // The first station seen under each name wins; stations are found only through
            // existing recipes.
            foreach (Recipe recipe in db.m_recipes)
            {
                CraftingStation station = recipe != null ? recipe.m_craftingStation : null;
                if (station != null && !knownStations.ContainsKey(station.m_name))
                {
                    knownStations[station.m_name] = station;
                }
            }

            if (s_items.TryGetValue(RogueContent.TomeId, out ItemDrop tome) && tome != null)
            {
                // Tome: workbench level 1, with no upgrade tier and so no upgrader item.
                AddRecipe(db, knownStations, tome, RogueContent.TomeName, "$piece_workbench",
                    1, RecipeSpec("Shadowstone", RogueContent.TomeRecipe), -1);
            }
            foreach (DaggerDef def in RogueContent.Daggers)
            {
                if (!s_items.TryGetValue(def.Id, out ItemDrop item) || item == null)
                {
                    continue;
                }
                // Each dagger uses its tier as the upgrade tier, so it also needs that tier's
                // weapon upgrader.
                AddRecipe(db, knownStations, item, def.Name, def.Station, def.StationLevel,
                    RecipeSpec(def.ConfigKey, def.DefaultRecipe), def.Tier);
            }
        }

        /// <summary>The configured recipe, falling back to the built-in one if none is configured.</summary>
        private static string RecipeSpec(string key, string fallback)
        {
            // A configured value replaces the default entirely, even when it is empty.
            return Settings.Recipes.TryGetValue(key, out string value) ? value : fallback;
        }

        /// <summary>
        /// The recipe spec as resources: comma-separated <c>item:amount:perLevel</c> entries.
        /// Invalid entries are skipped with a warning.
        /// </summary>
        private static IEnumerable<Piece.Requirement> ParseRequirements(ObjectDB db, string spec, string forItem)
        {
            // A null spec is treated as empty and yields no requirements.
            foreach (string raw in (spec ?? "").Split(','))
            {
                string entry = raw.Trim();
                string[] fields = raw.Split(':');
                // Empty entries, such as from a trailing comma, are skipped silently.
                string prefabName = fields[0].Trim();
                if (prefabName.Length == 0)
                {
                    continue;
                }
                int amount = 1;
                int perLevel = -1;
                // Amount defaults to 1 and must be at least 1; a per-level value, if given, must
                // be 0 or more. Fields beyond the third are ignored.
                if ((fields.Length > 1 && (!int.TryParse(fields[1].Trim(), out amount) || amount < 1)) ||
                    (fields.Length > 2 && (!int.TryParse(fields[2].Trim(), out perLevel) || perLevel < 0)))
                {
                    Warn(forItem + raw, "Ingredient '" + entry + "' for " + forItem + " has an invalid amount; it is ignored.");
                    continue;
                }

                GameObject prefab = db.GetItemPrefab(prefabName);
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null)
                {
                    Warn(forItem + prefabName, "Ingredient '" + prefabName + "' for " + forItem + " is not an item this game knows; it is ignored.");
                    continue;
                }

                if (perLevel < 0)
                {
                    // Trophies are not needed again for upgrades; other items need about half
                    // the amount per level.
                    perLevel = prefabName.StartsWith("Trophy") ? 0 : Mathf.Max(1, (amount + 1) / 2);
                }
                yield return new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = amount,
                    m_amountPerLevel = perLevel,
                    m_recover = true
                };
            }
        }

        /// <summary>
        /// Adds one recipe; items with an upgrade tier also need that tier's weapon upgrader.
        /// </summary>
        private static void AddRecipe(ObjectDB db, Dictionary<string, CraftingStation> stations, ItemDrop item,
            string name, string station, int stationLevel, string spec, int upgradeTier)
        {
            // Materialised into a list so the count can be checked and the upgrader appended.
            var resources = new List<Piece.Requirement>(ParseRequirements(db, spec, name));
            if (resources.Count == 0)
            {
                // A recipe with no ingredients is not added at all.
                Warn("recipe " + item.name, "The recipe for " + name + " has no valid ingredients, so it cannot be crafted.");
                return;
            }

            if (upgradeTier >= 0)
            {
                // Example: tier 2 looks up "Upgrader2Weapon"; if that item does not exist, the
                // recipe is added without it.
                GameObject tierItem = db.GetItemPrefab("Upgrader" + upgradeTier + "Weapon");
                if (tierItem != null && tierItem.GetComponent<ItemDrop>() != null)
                {
                    // Needed once for crafting, not per level, and not returned when the item is
                    // deconstructed.
                    resources.Add(new Piece.Requirement
                    {
                        m_resItem = tierItem.GetComponent<ItemDrop>(),
                        m_amount = 1,
                        m_amountPerLevel = 0,
                        m_upgraderResource = true,
                        m_recover = false
                    });
                }
            }

            // A null or unknown station name leaves the recipe without a crafting station.
            stations.TryGetValue(station ?? "", out CraftingStation crafting);
            if (crafting == null && !string.IsNullOrEmpty(station))
            {
                Warn("station " + station, "Crafting station " + station + " was not found; items that need it can be crafted without one.");
            }

            var recipe = ScriptableObject.CreateInstance<Recipe>();
            // Names the recipe after the item, whose name is its id.
            recipe.name = "Recipe_" + item.name;
            recipe.m_item = item;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = crafting;
            recipe.m_minStationLevel = stationLevel;
            recipe.m_resources = resources.ToArray();
            db.m_recipes.Add(recipe);
        }

        internal static void Warn(string key, string message)
        {
            // Only the first message per key is logged; later warnings with the same key are
            // dropped for the rest of the session.
            if (s_warned.Add(key))
            {
                RogueModule.Log.LogWarning(message);
            }
        }
    }
}

/*
 * Builds the blade items at runtime by cloning existing game item prefabs, then adds them to the
 * object database, the network prefab list and the recipe list. Both registration entry points
 * first call EnsureBuilt with their own prefab lookup. EnsureBuilt creates each blade once and
 * caches it in s_items by id; later calls reuse the cache and retry only the blades that failed.
 * Twinblades get copies of a sword's model on a cloned source item, and greatswords are recoloured
 * clones. Recipes are rebuilt from the recipe settings on every object database registration,
 * replacing the earlier ones, and Warn logs each warning key once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace JalveVio.Blades
{
    internal static class BladeItems
    {
        // The held model and back attachment (child transforms of an item prefab).
        internal const string HandModel = "attach";
        internal const string BackModel = "attach_back";

        // Names of the blade children.
        internal const string RightBlade = "right";
        internal const string LeftBlade = "left";

        // Prefix of the blades' recipe names.
        private const string RecipePrefix = "Recipe_ValneToBlades_";

        /// <summary>
        /// Reflection handles are resolved once, when the class initialises; the field handle is
        /// null-checked where it is used.
        /// </summary>
        private static readonly MethodInfo s_updateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
        private static readonly FieldInfo s_namedPrefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");

        /// <summary>
        /// Keys already warned about, so repeated builds and registrations log each problem only
        /// once.
        /// </summary>
        private static readonly HashSet<string> s_warned = new HashSet<string>();
        /// <summary>
        /// Built blades keyed by BladeDef.Id; a blade that failed to build has no entry, so the
        /// next EnsureBuilt tries it again.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop> s_items = new Dictionary<string, ItemDrop>();
        /// <summary>
        /// Stable hashes of twinblade ids; each clone is named after its id, so this matches the
        /// hash of the prefab name.
        /// </summary>
        private static readonly HashSet<int> s_twinbladeHashes = new HashSet<int>();
        /// <summary>
        /// Recoloured materials keyed by source material instance id and tier, so blades of the
        /// same tier share one copy per source material.
        /// </summary>
        private static readonly Dictionary<(int source, int tier), Material> s_materials = new Dictionary<(int, int), Material>();
        /// <summary>
        /// Inactive parent of every clone, created on the first EnsureBuilt.
        /// </summary>
        private static GameObject s_container;

        // Whether an item prefab hash names one of the twinblades.
        internal static bool IsTwinblades(int itemHash)
        {
            return s_twinbladeHashes.Contains(itemHash);
        }

        // Adds the blade items to the object database and rebuilds their recipes.
        internal static void RegisterInObjectDB(ObjectDB db)
        {
            // An ObjectDB with no items yet cannot supply the source prefabs, so nothing is built
            // or registered until it is populated.
            if (db == null || db.m_items == null || db.m_items.Count == 0)
                return;

            EnsureBuilt(db.GetItemPrefab);

            // UpdateRegisters is invoked only when a prefab was actually added, so a repeat call
            // with all blades present skips it.
            var added = false;
            foreach (var item in s_items.Values.Where(i => i != null))
            {
                if (!db.m_items.Contains(item.gameObject))
                {
                    db.m_items.Add(item.gameObject);
                    added = true;
                }
            }

            if (added)
                s_updateRegisters.Invoke(db, null);

            // Recipes are rebuilt even when nothing was added, so changed recipe settings take
            // effect on each registration.
            RebuildRecipes(db);
        }

        // Registers the blade prefabs in the network prefab list, so they can be dropped on the ground and picked up.
        internal static void RegisterInScene(ZNetScene scene)
        {
            EnsureBuilt(scene.GetPrefab);

            // The private name-to-prefab dictionary is read through reflection; if it cannot be
            // read, the blades are kept out of both scene lists.
            if (!(s_namedPrefabs?.GetValue(scene) is Dictionary<int, GameObject> namedPrefabs))
            {
                Warn("scene", "Could not add the blades to the game's network prefab list; they cannot be dropped on the ground.");
                return;
            }

            foreach (var item in s_items.Values.Where(i => i != null))
            {
                if (!scene.m_prefabs.Contains(item.gameObject))
                    scene.m_prefabs.Add(item.gameObject);

                // Keyed by the stable hash of the prefab name, which is the blade id; plain
                // assignment overwrites an entry left by an earlier call instead of throwing.
                namedPrefabs[StringExtensionMethods.GetStableHashCode(item.name)] = item.gameObject;
            }
        }

        // Builds, once, every blade. The prefabs live in an inactive container.
        private static void EnsureBuilt(Func<string, GameObject> find)
        {
            // Clones parented to this inactive container stay inactive, and DontDestroyOnLoad
            // keeps the cached prefabs alive across scene loads.
            if (s_container == null)
            {
                s_container = new GameObject("ValneToBlades_Prefabs");
                s_container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_container);
            }

            foreach (var def in BladeContent.Blades)
            {
                // Blades already built are skipped; failed ones have no entry and are built again.
                if (s_items.ContainsKey(def.Id))
                    continue;

                ItemDrop item = null;

                try
                {
                    // An exception from either builder is logged once per id, and that blade is
                    // left out without stopping the loop.
                    item = def.Kind == BladeKind.Twinblades ? BuildTwinblades(def, find) : BuildGreatsword(def, find);
                }
                catch (Exception ex)
                {
                    Warn(def.Id, "Could not build " + def.Name + ", so it is unavailable (" + ex.Message + ").");
                }

                if (item == null)
                    continue;

                s_items[def.Id] = item;
                if (def.Kind == BladeKind.Twinblades)
                    s_twinbladeHashes.Add(StringExtensionMethods.GetStableHashCode(def.Id));
                BladesModule.Log.LogInfo(
                    $"{def.Name} ({BladeContent.Biomes[def.Tier]}): {def.Slash:0} slash" +
                    (def.Spirit > 0f ? $" + {def.Spirit:0} spirit" : "") + ".");
            }
        }

        // One twinblade: a clone of AxeBerzerkr carrying copies of the vanilla sword's model.
        private static ItemDrop BuildTwinblades(BladeDef def, Func<string, GameObject> find)
        {
            // Both the sword's item data and its held model are required; without either the
            // twinblade is not built.
            var sword = find(def.Sword);
            var swordItem = sword != null ? sword.GetComponent<ItemDrop>() : null;
            var swordModel = sword != null ? sword.transform.Find(HandModel) : null;

            if (swordItem?.m_itemData?.m_shared == null || swordModel == null)
            {
                Warn(def.Id, "The vanilla " + def.Sword + " was not found, so " + def.Name + " is unavailable.");
                return null;
            }

            var item = CloneItem(find, BladeContent.TwinbladeSource, def);
            if (item == null)
                return null;

            // The children are copied to an array before any are destroyed during the loop. The
            // source's own held, back and skin models are removed so that only the sword copies
            // remain.
            foreach (Transform child in item.transform.Cast<Transform>().ToArray())
            {
                if (child.name == HandModel || child.name == BackModel || child.name == "attach_skin")
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
            }

            // The back attachment, with one blade, starting inactive.
            var back = NewChild(item.transform, BackModel);
            back.SetActive(false);
            back.transform.SetSiblingIndex(0);
            AddBlade(back.transform, RightBlade, swordModel, Vector3.zero);

            // The held model, with two blades, the left one offset.
            var hand = NewChild(item.transform, HandModel);
            AddBlade(hand.transform, RightBlade, swordModel, Vector3.zero);
            // The right copy stays at the origin and the left copy sits 0.12 units along local x
            // from it.
            AddBlade(hand.transform, LeftBlade, swordModel, new Vector3(0.12f, 0f, 0f));

            var shared = item.m_itemData.m_shared;
            var swordShared = swordItem.m_itemData.m_shared;

            SetStats(shared, def);
            shared.m_attachOverride = ItemDrop.ItemData.ItemType.OneHandedWeapon;

            // Durability from the vanilla sword.
            shared.m_maxDurability = swordShared.m_maxDurability;
            shared.m_durabilityPerLevel = swordShared.m_durabilityPerLevel;
            shared.m_attackForce = 30f;

            // Hit and block effects from the vanilla sword.
            shared.m_hitEffect = swordShared.m_hitEffect;
            shared.m_hitTerrainEffect = swordShared.m_hitTerrainEffect;
            shared.m_blockEffect = swordShared.m_blockEffect;

            // Attack hit effects are copied only where both the clone and the sword have that
            // attack.
            if (shared.m_attack != null && swordShared.m_attack != null)
            {
                shared.m_attack.m_hitEffect = swordShared.m_attack.m_hitEffect;
                shared.m_attack.m_hitTerrainEffect = swordShared.m_attack.m_hitTerrainEffect;
            }

            if (shared.m_secondaryAttack != null && swordShared.m_secondaryAttack != null)
            {
                shared.m_secondaryAttack.m_hitEffect = swordShared.m_secondaryAttack.m_hitEffect;
                shared.m_secondaryAttack.m_hitTerrainEffect = swordShared.m_secondaryAttack.m_hitTerrainEffect;
            }

            // The sword's icon, crossed with its mirror image.
            try
            {
                // Only the sword's first icon is drawn; if drawing throws, the sword's own icon
                // array is used as it is.
                if (swordShared.m_icons != null && swordShared.m_icons.Length > 0)
                    shared.m_icons = new[] { CrossedIcon(swordShared.m_icons[0], def) };
            }
            catch (Exception ex)
            {
                shared.m_icons = swordShared.m_icons;
                Warn(def.Id + " icon", "Could not draw the icon for " + def.Name + ", so it shows the " + def.Sword + " icon (" + ex.Message + ").");
            }

            return item;
        }

        private static ItemDrop BuildGreatsword(BladeDef def, Func<string, GameObject> find)
        {
            var item = CloneItem(find, BladeContent.GreatswordSource, def);
            if (item == null)
                return null;

            SetStats(item.m_itemData.m_shared, def);

            try
            {
                // If recolouring throws, the blade keeps the cloned look and is still returned
                // with its new stats.
                Recolor(item, def);
            }
            catch (Exception ex)
            {
                Warn(def.Id + " look", "Could not recolour " + def.Name + ", so it looks like Krom (" + ex.Message + ").");
            }

            return item;
        }

        // What a blade shares however it is made: skill, damage, block, weight, tier, and
        // stamina, with the source's effects and sets cleared.
        private static void SetStats(ItemDrop.ItemData.SharedData shared, BladeDef def)
        {
            shared.m_skillType = Skills.SkillType.Swords;
            // Per-level spirit is added only when the blade has base spirit damage, so a pure
            // slash blade gains only slash on upgrade.
            shared.m_damages = new HitData.DamageTypes { m_slash = def.Slash, m_spirit = def.Spirit };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_slash = BladeContent.SlashPerLevel, m_spirit = def.Spirit > 0f ? BladeContent.SpiritPerLevel : 0f };
            shared.m_blockPower = def.Block;
            // Block power does not grow with upgrades.
            shared.m_blockPowerPerLevel = 0f;
            shared.m_weight = def.Weight;
            shared.m_toolTier = def.Tier;

            // The quality cap is 4, whatever the source item had.
            shared.m_maxQuality = 4;

            // Equip and set effects of the source item are cleared.
            shared.m_equipStatusEffect = null;
            shared.m_setName = "";
            shared.m_setSize = 0;
            shared.m_setStatusEffect = null;

            // Stamina is set only on the attacks the source actually has.
            if (shared.m_attack != null)
                shared.m_attack.m_attackStamina = def.Stamina;
            if (shared.m_secondaryAttack != null)
                shared.m_secondaryAttack.m_attackStamina = def.SecondaryStamina;
        }

        private static GameObject NewChild(Transform parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            return child;
        }

        // One blade: a child at the given offset holding a copy of the sword's model.
        private static void AddBlade(Transform parent, string name, Transform swordModel, Vector3 offset)
        {
            var blade = NewChild(parent, name);
            blade.transform.localPosition = offset;

            // The copy is placed at the blade child's origin with its rotation reset, activated
            // whatever its state on the sword prefab, and given the source model's local scale.
            var model = UnityEngine.Object.Instantiate(swordModel.gameObject, blade.transform, false);
            model.name = "blade";
            model.SetActive(true);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale = swordModel.localScale;
        }

        // The icon layered over a mirrored, dimmed copy of itself.
        private static Sprite CrossedIcon(Sprite source, BladeDef def)
        {
            // The returned pixel array is indexed as y * width + x in the loop below.
            var pixels = TextureTools.ReadPixels(source.texture, source.textureRect, out var width, out var height);
            var crossed = new Color32[pixels.Length];

            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var icon = (Color)pixels[(y * width) + x];
                    // Same row, mirrored column: at width 64, x = 0 pairs with x = 63.
                    var mirror = (Color)pixels[(y * width) + (width - 1 - x)];
                    // The mirror's RGB is dimmed to 80 percent; its alpha is unchanged.
                    mirror *= new Color(0.8f, 0.8f, 0.8f, 1f);

                    // Source-over compositing with the icon on top. Example: icon alpha 0.5 over
                    // mirror alpha 1 gives alpha 0.5 + 1 × 0.5 = 1 and colour icon × 0.5 + mirror
                    // × 0.5.
                    var alpha = icon.a + (mirror.a * (1f - icon.a));
                    // A pixel where both are fully transparent becomes clear instead of dividing
                    // by zero; the alpha produced by the weighted sum is replaced on the next
                    // line.
                    var color = alpha > 0f ? (icon * icon.a + mirror * mirror.a * (1f - icon.a)) / alpha : Color.clear;
                    color.a = alpha;

                    crossed[(y * width) + x] = color;
                }
            }

            var texture = TextureTools.FromPixels(crossed, width, height, false);
            // The blade's config key is added to the name, so each blade's generated texture and
            // sprite have distinct names.
            texture.name = source.name + "_" + def.ConfigKey;

            var sprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
            sprite.name = texture.name;
            // The flag stops unused-asset cleanup from unloading the generated sprite.
            sprite.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        // Recolours every renderer's materials and the icons into the blade's palette.
        private static void Recolor(ItemDrop item, BladeDef def)
        {
            // Inactive children are included, so hidden models such as the back attachment are
            // recoloured too.
            foreach (var renderer in item.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped.
                if (renderer is ParticleSystemRenderer)
                    continue;

                // The material array is edited in place and then assigned back to the renderer as
                // a whole.
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                    materials[i] = Recolored(materials[i], def);

                renderer.sharedMaterials = materials;
            }

            var shared = item.m_itemData.m_shared;
            if (shared.m_icons != null)
                shared.m_icons = shared.m_icons.Select(icon => RecoloredIcon(icon, def)).ToArray();
        }

        // A recoloured copy of one material: same shader and properties, with its main
        // texture swapped for a recoloured copy, cached per source material and tier.
        // A material whose main texture is not a Texture2D goes back unchanged.
        private static Material Recolored(Material source, BladeDef def)
        {
            // Materials with no main texture, or whose main texture is not a Texture2D, are
            // returned unchanged.
            if (source == null || !source.HasProperty("_MainTex") || !(source.GetTexture("_MainTex") is Texture2D texture))
                return source;

            var key = (source.GetInstanceID(), def.Tier);
            // A cached material that has since been destroyed compares equal to null, so it is
            // rebuilt.
            if (s_materials.TryGetValue(key, out var cached) && cached != null)
                return cached;

            var material = new Material(source) { name = source.name + "_" + def.ConfigKey };
            material.hideFlags |= HideFlags.DontUnloadUnusedAsset;

            var recolored = TextureTools.Recolor(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                def.Palette.ApplyTexture,
                texture.mipmapCount > 1);

            recolored.name = texture.name + "_" + def.ConfigKey;
            // Wrap and filter modes are copied from the original, so the recoloured texture
            // samples the same way.
            recolored.wrapMode = texture.wrapMode;
            recolored.filterMode = texture.filterMode;
            material.SetTexture("_MainTex", recolored);

            s_materials[key] = material;
            return material;
        }

        private static Sprite RecoloredIcon(Sprite source, BladeDef def)
        {
            if (source == null)
                return null;

            // Only the sprite's own rectangle is recoloured, which is why the new sprite spans the
            // whole generated texture.
            var texture = TextureTools.Recolor(source.texture, source.textureRect, def.Palette.ApplyIcon, false);
            texture.name = source.name + "_" + def.ConfigKey;

            var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
            sprite.name = texture.name;
            sprite.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        private static ItemDrop CloneItem(Func<string, GameObject> find, string source, BladeDef def)
        {
            var original = find(source);
            var originalItem = original != null ? original.GetComponent<ItemDrop>() : null;
            // A missing source item or one without shared data makes the blade unavailable.
            if (originalItem?.m_itemData?.m_shared == null)
            {
                Warn(def.Id, "The vanilla item " + source + " does not exist in this game version, so " + def.Name + " is unavailable.");
                return null;
            }

            // Parenting the clone to the inactive container keeps it inactive.
            var clone = UnityEngine.Object.Instantiate(original, s_container.transform, false);
            clone.name = def.Id;
            var item = clone.GetComponent<ItemDrop>();

            // The clone must not share its shared data or attacks with the original.
            var shared = item.m_itemData.m_shared;
            var sharedOriginal = originalItem.m_itemData.m_shared;
            // If the clone's shared data or either attack is the same object as the original's,
            // SetStats would change the source item too, so the clone is destroyed instead.
            if (ReferenceEquals(shared, sharedOriginal)
                || (shared.m_attack != null && ReferenceEquals(shared.m_attack, sharedOriginal.m_attack))
                || (shared.m_secondaryAttack != null && ReferenceEquals(shared.m_secondaryAttack, sharedOriginal.m_secondaryAttack)))
            {
                UnityEngine.Object.DestroyImmediate(clone);
                Warn(def.Id, "Could not make an independent copy of '" + source + "', so " + def.Name + " is unavailable.");
                return null;
            }

            // Dropping the item spawns the clone itself.
            item.m_itemData.m_dropPrefab = clone;
            shared.m_name = def.Name;
            shared.m_description = def.Description;

            return item;
        }

        // Adds or replaces the blades' recipes, and only theirs.
        private static void RebuildRecipes(ObjectDB db)
        {
            // Only recipes with this prefix are removed. AddRecipe names recipes "Recipe_" plus
            // the blade id, so a rebuild replaces them only if the ids continue the prefix;
            // otherwise it adds duplicates. The matches are copied to an array before removal.
            foreach (var recipe in db.m_recipes.Where(r => r != null && r.name.StartsWith(RecipePrefix)).ToArray())
            {
                db.m_recipes.Remove(recipe);
                UnityEngine.Object.Destroy(recipe);
            }

            // The forge is the station of the first existing recipe whose station has the forge's
            // name; if none matches, the blade recipes get a null station.
            var forge = db.m_recipes
                .Select(r => r != null ? r.m_craftingStation : null)
                .FirstOrDefault(s => s != null && s.m_name == BladeContent.Forge);
            if (forge == null)
                Warn("forge", "The forge was not found; the blades can be crafted without one.");

            foreach (var def in BladeContent.Blades)
            {
                if (!s_items.TryGetValue(def.Id, out var item) || item == null)
                    continue;

                // A configured string overrides the default even when empty; an empty string
                // yields no ingredients, so no recipe is added.
                var recipe = Settings.Recipes.TryGetValue(def.ConfigKey, out var spec) ? spec : def.DefaultRecipe;

                AddRecipe(db, forge, item, def, recipe);
            }
        }

        private static void AddRecipe(ObjectDB db, CraftingStation forge, ItemDrop item, BladeDef def, string spec)
        {
            // The requirements are put into a list so that an empty result can be caught and the
            // upgrade item appended.
            var requirements = new List<Piece.Requirement>(ParseRequirements(db, spec, def.Name));
            if (requirements.Count == 0)
            {
                Warn("recipe " + item.name, "The recipe for " + def.Name + " has no valid ingredients, so it cannot be crafted.");
                return;
            }

            // The upgrade item's name is built from the tier, for example tier 3 gives
            // Upgrader3Weapon. If it is found, it is added as an upgrade-only requirement that is
            // not recovered.
            var upgrade = db.GetItemPrefab(string.Format("Upgrader{0}Weapon", def.Tier));
            if (upgrade != null && upgrade.GetComponent<ItemDrop>() != null)
            {
                requirements.Add(new Piece.Requirement
                {
                    m_resItem = upgrade.GetComponent<ItemDrop>(),
                    m_amount = 1,
                    m_amountPerLevel = 0,
                    m_upgraderResource = true,
                    m_recover = false
                });
            }

            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.name;
            recipe.m_item = item;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = forge;
            recipe.m_minStationLevel = def.StationLevel;
            recipe.m_resources = requirements.ToArray();
            db.m_recipes.Add(recipe);
        }

        // Ingredient names that the local game's ObjectDB does not recognise are skipped with a warning, and a recipe they empty out is
        // left unregistered rather than broken.
        private static IEnumerable<Piece.Requirement> ParseRequirements(ObjectDB db, string spec, string forItem)
        {
            // The format is comma-separated Name:Amount or Name:Amount:PerLevel entries; a null
            // spec is read as empty.
            foreach (var ingredient in (spec ?? "").Split(new[] { ',' }))
            {
                var parts = ingredient.Split(new[] { ':' });
                var name = parts[0].Trim();
                // Blank entries, such as one after a trailing comma, are skipped.
                if (name.Length == 0)
                    continue;

                var amount = 1;
                // -1 marks a per-level amount that was not given.
                var perLevel = -1;

                // A non-numeric value, an amount below 1 or a negative per-level count drops that
                // ingredient with a warning.
                if ((parts.Length > 1 && (!int.TryParse(parts[1].Trim(), out amount) || amount < 1))
                    || (parts.Length > 2 && (!int.TryParse(parts[2].Trim(), out perLevel) || perLevel < 0)))
                {
                    Warn(forItem + ingredient, "Ingredient '" + ingredient.Trim() + "' for " + forItem + " has an invalid amount; it is ignored.");
                    continue;
                }

                var prefab = db.GetItemPrefab(name);
                var resource = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (resource == null)
                {
                    Warn(forItem + name, "Ingredient '" + name + "' for " + forItem + " is not an item this game knows; it is ignored.");
                    continue;
                }

                // The default per-level amount is 0 for trophies; otherwise it is half the base
                // amount rounded up, and at least 1. Example: an amount of 5 gives (5 + 1) / 2 = 3
                // per level, and an amount of 1 gives 1.
                if (perLevel < 0)
                    perLevel = name.StartsWith("Trophy") ? 0 : Mathf.Max(1, (amount + 1) / 2);

                yield return new Piece.Requirement { m_resItem = resource, m_amount = amount, m_amountPerLevel = perLevel, m_recover = true };
            }
        }

        internal static void Warn(string key, string message)
        {
            // The key, not the message, decides whether a warning repeats: only the first message
            // for a key is logged.
            if (s_warned.Add(key))
                BladesModule.Log.LogWarning(message);
        }
    }
}

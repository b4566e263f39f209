/*
 * Adds a copy of the game's upgrade glow to masterwork weapons and shields when the game attaches
 * an item's visual. OnAttach filters by the module settings, gear kind, masterwork status and an
 * existing glow, then asks Template for the source object. Template searches the SwordIron prefab
 * once and caches the result, or caches that it is missing, for the rest of the session. Each glow
 * is created by Spawn, reshaped by AddHandGlow or AddBoxGlow, and then set to the item's quality
 * by Light.
 */
using UnityEngine;

namespace JalveVio.Masterwork
{
    internal static class GlowFx
    {
        // The glow is a copy of the game's upgrade glow found under SwordIron. Hand-held
        // weapons get it at each hand as a sphere emitter; everything else gets a box
        // emitter fitted over the item's renderers.
        private const string TemplateItem = "SwordIron";
        /// <summary>
        /// Also used as the name of each spawned copy.
        /// </summary>
        private const string TemplateName = "UpgraderGlow";

        /// <summary>
        /// Template fills these; once s_templateMissing is set, Template returns null without
        /// searching again.
        /// </summary>
        private static GameObject s_template;
        private static bool s_templateMissing;

        internal static void OnAttach(VisEquipment visuals, GameObject instance, int itemHash, int quality, bool backAttach)
        {
            // ObjectDB.instance must be checked here because Template reads it without a check of
            // its own.
            if (!Settings.Enabled || !Settings.Glow || instance == null || ObjectDB.instance == null)
                return;

            // An unknown hash or a prefab without an ItemDrop leaves item null.
            ItemDrop prefab = ObjectDB.instance.GetItemPrefab(itemHash)?.GetComponent<ItemDrop>();
            ItemDrop.ItemData item = prefab != null ? prefab.m_itemData : null;
            GearKind kind = Masterwork.KindOf(item);
            if (kind != GearKind.Weapon && kind != GearKind.Shield)
                return;

            // A re-attach of an instance that already glows keeps its glow.
            if (!Masterwork.Is(item, quality) || instance.GetComponentInChildren<ParticleIntensityScaler>(true) != null)
                return;
            GameObject glow = Template();
            if (glow == null)
                return;

            // Skinned items held in the hands get one glow per hand. Back-attached items and items
            // without a skinned renderer get a single box glow.
            if (instance.GetComponentInChildren<SkinnedMeshRenderer>(true) != null && !backAttach)
            {
                AddHandGlow(instance, glow, visuals.m_rightHand, quality, item.m_shared.m_maxQuality);
                AddHandGlow(instance, glow, visuals.m_leftHand, quality, item.m_shared.m_maxQuality);
            }
            else
            {
                AddBoxGlow(instance, glow, quality, item.m_shared.m_maxQuality);
            }
        }

        /// <summary>
        /// The copy stays parented to the item instance, and FollowTransform tracks the hand.
        /// Setting the pose right away keeps the first frame from showing the glow at the item's
        /// origin.
        /// </summary>
        private static void AddHandGlow(GameObject instance, GameObject template, Transform hand, int quality, int maxQuality)
        {
            if (hand == null)
                return;
            GameObject glow = Spawn(instance.transform, template);
            glow.AddComponent<FollowTransform>().Target = hand;
            glow.transform.SetPositionAndRotation(hand.position, hand.rotation);
            foreach (ParticleSystem particle in glow.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Unity's ShapeModule is a handle, so setting its fields changes the particle
                // system itself.
                ParticleSystem.ShapeModule shape = particle.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = HandGlowRadius;
            }
            Light(glow, quality, maxQuality);
        }

        private const float HandGlowRadius = 0.25f;

        /// <summary>
        /// Builds the union of the world-space bounds of every renderer, inactive ones included,
        /// leaving out particle renderers. An item with no other renderer gets no glow.
        /// </summary>
        private static void AddBoxGlow(GameObject instance, GameObject template, int quality, int maxQuality)
        {
            Bounds? bounds = null;
            foreach (Renderer part in instance.GetComponentsInChildren<Renderer>(true))
            {
                if (part is ParticleSystemRenderer)
                    continue;
                // Bounds is a struct, so the union is made on a copy and then written back.
                if (bounds.HasValue) { Bounds b = bounds.Value; b.Encapsulate(part.bounds); bounds = b; }
                else bounds = part.bounds;
            }
            if (!bounds.HasValue)
                return;

            GameObject glow = Spawn(instance.transform, template);
            glow.transform.position = bounds.Value.center;
            // Bounds are in world space: the carrier's scale is divided back out.
            Vector3 carrier = instance.transform.lossyScale;
            Vector3 size = bounds.Value.size;
            // Example: a world-space size of 1.2 on a carrier with a lossy scale of 2 gives 0.6.
            // The 0.01 floor prevents division by zero on a collapsed axis.
            Vector3 fitted = new Vector3(size.x / Mathf.Max(0.01f, carrier.x), size.y / Mathf.Max(0.01f, carrier.y), size.z / Mathf.Max(0.01f, carrier.z));
            foreach (ParticleSystem particle in glow.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.ShapeModule shape = particle.shape;
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.position = Vector3.zero;
                shape.rotation = Vector3.zero;
                // Continuing the example, 0.6 × 0.8 = 0.48. Each axis is kept at 0.05 or more, so
                // a flat item still emits.
                shape.scale = Vector3.Max(fitted * 0.8f, Vector3.one * 0.05f);
            }
            Light(glow, quality, maxQuality);
        }

        private static GameObject Spawn(Transform parent, GameObject template)
        {
            // Instantiating with worldPositionStays false and then zeroing the local pose puts the
            // copy exactly at the parent's origin. SetActive makes it live whatever the template's
            // own active state is.
            GameObject glow = Object.Instantiate(template, parent, false);
            glow.name = TemplateName;
            glow.transform.localPosition = Vector3.zero;
            glow.transform.localRotation = Quaternion.identity;
            glow.SetActive(true);
            return glow;
        }

        /// <summary>
        /// The copy takes the item's own maximum rather than the template's, so the game paints it
        /// one level above the item's top quality.
        /// </summary>
        private static void Light(GameObject glow, int quality, int maxQuality)
        {
            // maxQuality is set before SetQuality so the level is computed against the item's
            // maximum. These scalers are also what OnAttach looks for to detect an existing glow.
            foreach (ParticleIntensityScaler scaler in glow.GetComponentsInChildren<ParticleIntensityScaler>(true))
            {
                scaler.maxQuality = maxQuality;
                scaler.SetQuality(quality);
            }
        }

        private static GameObject Template()
        {
            if (s_template != null || s_templateMissing)
                return s_template;
            GameObject source = ObjectDB.instance.GetItemPrefab(TemplateItem);
            Transform found = source != null ? Find(source.transform, TemplateName) : null;
            if (found == null)
            {
                s_templateMissing = true;
                MasterworkModule.Log.LogWarning("The game's upgrade glow was not found; shields and dual weapons won't glow.");
                return null;
            }
            s_template = found.gameObject;
            return s_template;
        }

        /// <summary>
        /// Pre-order depth-first search. Each child is checked, then its whole subtree, before the
        /// next sibling, so the first match in that order wins. The parent itself is never
        /// compared.
        /// </summary>
        private static Transform Find(Transform parent, string name)
        {
            foreach (Transform child in parent)
            {
                if (child.name == name)
                    return child;
                Transform deeper = Find(child, name);
                if (deeper != null)
                    return deeper;
            }
            return null;
        }
    }
}

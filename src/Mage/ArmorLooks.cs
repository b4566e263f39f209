using System.Collections.Generic;
using UnityEngine;

namespace JalveVio.Mage
{
    /// <summary>Armour pieces show a worn material and an inventory icon, so the set keeps its own look by
    /// being recoloured per item - one tinted copy per (source, tier), made on demand and kept for the session.</summary>
    internal static class ArmorLooks
    {
        /// <summary>
        /// Only these colour textures are recoloured. Any other texture on the material stays
        /// shared with the source.
        /// </summary>
        private static readonly string[] s_colorTextures = { "_MainTex", "_ChestTex", "_LegsTex" };
        /// <summary>
        /// Keys pair the source's instance ID with the tier. One source used by two tiers gets two
        /// copies, and a repeat call reuses the existing copy.
        /// </summary>
        private static readonly Dictionary<(int original, int tier), Material> s_materials = new Dictionary<(int, int), Material>();
        private static readonly Dictionary<(int original, int tier), Texture2D> s_textures = new Dictionary<(int, int), Texture2D>();
        private static readonly Dictionary<(int original, int tier), Sprite> s_icons = new Dictionary<(int, int), Sprite>();

        /// <summary>Give a freshly instantiated armour prefab the look of the set tier.</summary>
        internal static void Apply(ItemDrop item, int tier)
        {
            // The tier must be a valid index into both ArmorPalettes and ArmorSetNames.
            ArmorPalette palette = MageContent.ArmorPalettes[tier];
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array, so the edited array has to be
                // assigned back.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                    materials[i] = Recolored(materials[i], tier, palette);
                renderer.sharedMaterials = materials;
            }
            var shared = item.m_itemData.m_shared;
            shared.m_armorMaterial = Recolored(shared.m_armorMaterial, tier, palette);
            // A null or empty icon array is left untouched.
            if (shared.m_icons != null && shared.m_icons.Length != 0)
            {
                var icons = new Sprite[shared.m_icons.Length];
                for (int i = 0; i < icons.Length; i++)
                    icons[i] = RecoloredIcon(shared.m_icons[i], tier, palette);
                shared.m_icons = icons;
            }
        }

        private static Material Recolored(Material source, int tier, ArmorPalette palette)
        {
            if (source == null)
                return null;
            var key = (source.GetInstanceID(), tier);
            // A destroyed Unity object compares equal to null, so a cached copy that was destroyed
            // is rebuilt.
            if (s_materials.TryGetValue(key, out Material cached) && cached != null)
                return cached;
            var material = new Material(source) { name = source.name + "_" + MageContent.ArmorSetNames[tier] };
            material.hideFlags |= HideFlags.DontUnloadUnusedAsset; // kept for the session like the recoloured icons
            foreach (string property in s_colorTextures)
            {
                if (!material.HasProperty(property))
                    continue;
                // Only Texture2D is recoloured. Other texture types keep the original.
                if (material.GetTexture(property) is Texture2D original)
                    material.SetTexture(property, RecoloredTexture(original, tier, palette));
            }
            s_materials[key] = material;
            return material;
        }

        private static Texture2D RecoloredTexture(Texture2D source, int tier, ArmorPalette palette)
        {
            var key = (source.GetInstanceID(), tier);
            if (!s_textures.TryGetValue(key, out Texture2D cached) || cached == null)
            {
                // World textures are rebuilt in full with mipmaps. Wrap and filter modes are
                // copied so sampling matches the source.
                cached = Recolor(source, new Rect(0, 0, source.width, source.height), palette, mipmaps: true);
                cached.name = source.name + "_" + MageContent.ArmorSetNames[tier];
                cached.wrapMode = source.wrapMode;
                cached.filterMode = source.filterMode;
                s_textures[key] = cached;
            }
            return cached;
        }

        private static Sprite RecoloredIcon(Sprite source, int tier, ArmorPalette palette)
        {
            if (source == null)
                return null;
            var key = (source.GetInstanceID(), tier);
            if (s_icons.TryGetValue(key, out Sprite cached) && cached != null)
                return cached;
            Rect rect;
            // If the rect cannot be read, the original icon is returned without caching, so the
            // next call tries again.
            try { rect = source.textureRect; }
            catch (System.Exception) { return source; }
            // Only the sprite's own region is copied, which keeps neighbouring atlas content out.
            // Icons get no mipmaps.
            Texture2D texture = Recolor(source.texture, rect, palette, mipmaps: false);
            // a fresh sprite with canonical metadata regardless of how the original was pixel-defined
            texture.name = source.name + "_" + MageContent.ArmorSetNames[tier];
            // The pivot is centred and the pixels per unit match the source.
            var icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
            icon.name = texture.name;
            icon.hideFlags |= HideFlags.DontUnloadUnusedAsset; // kept for the session, not unloaded with unused assets
            s_icons[key] = icon;
            return icon;
        }

        /// <summary>Recolour only the given region of the source into a texture of its own.</summary>
        private static Texture2D Recolor(Texture source, Rect region, ArmorPalette palette, bool mipmaps)
            => TextureTools.Recolor(source, region, palette.Apply, mipmaps);
    }
}

/*
 * Helpers for building recolored textures. Recolor reads a rectangular region of any Texture into
 * CPU pixels, maps every pixel through the callback, and uploads the result as a new Texture2D.
 * ReadPixels goes through a temporary render texture, so it works on sources that cannot be read
 * directly. Step is the smooth ramp DaggerPalette uses to weight hue and saturation ranges.
 */
using System;
using UnityEngine;

namespace JalveVio
{
    internal static class TextureTools
    {
        internal static Texture2D Recolor(Texture source, Rect region, Func<Color32, Color32> recolor, bool mipmaps)
        {
            Color32[] pixels = ReadPixels(source, region, out int width, out int height);
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = recolor(pixels[i]);
            }
            return FromPixels(pixels, width, height, mipmaps);
        }

        internal static Color32[] ReadPixels(Texture source, Rect region, out int width, out int height)
        {
            // Sizes are rounded and kept at least 1, so a zero or tiny region still reads one
            // pixel.
            width = Mathf.Max(1, Mathf.RoundToInt(region.width));
            height = Mathf.Max(1, Mathf.RoundToInt(region.height));
            RenderTexture temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            Texture2D readback = null;
            try
            {
                // Blit takes scale and offset as fractions of the source; a region at x 256 and
                // 128 wide on a 512-wide source gives offset 0.5 and scale 0.25.
                Vector2 scale = new Vector2(region.width / source.width, region.height / source.height);
                Vector2 offset = new Vector2(region.x / source.width, region.y / source.height);
                Graphics.Blit(source, temporary, scale, offset);
                RenderTexture.active = temporary;
                readback = new Texture2D(width, height, TextureFormat.RGBA32, false);
                readback.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                return readback.GetPixels32();
            }
            finally
            {
                // The previous active render texture is restored and the temporary one released
                // even if reading throws; readback is destroyed once its pixels have been copied
                // out.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
                if (readback != null)
                {
                    UnityEngine.Object.Destroy(readback);
                }
            }
        }

        internal static Texture2D FromPixels(Color32[] pixels, int width, int height, bool mipmaps)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, mipmaps);
            texture.SetPixels32(pixels);
            // Passing true to Apply uploads the pixels and makes the texture unreadable from the
            // CPU afterwards, so it cannot be passed through SetPixels again.
            texture.Apply(mipmaps, true);
            // This flag keeps Resources.UnloadUnusedAssets from freeing the texture while nothing
            // references it.
            texture.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return texture;
        }

        internal static float Step(float a, float b, float x)
        {
            // Returns 0 at or below a and 1 at or above b, easing in between; Step(0.1, 0.2, 0.15)
            // gives 0.5.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a, b, x));
        }
    }
}

/*
 * Holds one tier's target hue, its saturation and value scales and its leather share, and maps a
 * single pixel to its tinted colour. ArmorLooks passes Apply to TextureTools.Recolor as the
 * per-pixel function.
 */
using UnityEngine;

namespace JalveVio.Mage
{
    /// <summary>Tints the reddish metal and, weighted by the leather share, the brown leather of a texture
    /// into the tier's hue, keeping each pixel's alpha.</summary>
    internal readonly struct ArmorPalette
    {
        private readonly float _hue;
        private readonly float _saturation;
        private readonly float _value;
        private readonly float _leather;

        internal ArmorPalette(float hueDegrees, float saturation, float value, float leather)
        {
            // Stored as a fraction of a turn because Color.HSVToRGB expects a hue in 0..1, so 210
            // degrees becomes about 0.583.
            _hue = hueDegrees / 360f;
            _saturation = saturation;
            _value = value;
            _leather = leather;
        }

        internal Color32 Apply(Color32 pixel)
        {
            Color.RGBToHSV(pixel, out float hue, out float saturation, out float value);
            float degrees = hue * 360f;
            // Distance from red around the hue circle, so 350° and 10° both give 10.
            float fromRed = Mathf.Min(degrees, 360f - degrees);
            // Full weight within 18° of red, fading to none by 35°, and only when saturation is
            // above 0.25, reaching full at 0.45. A pixel at hue 10° with saturation 0.5 gets
            // weight 1.
            float red = (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(18f, 35f, fromRed)))
                      * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 0.45f, saturation));
            float fromBrown = Mathf.Abs(degrees - 25f);
            // Brown is taken near 25° for mid saturations (0.12 to 0.7) only, scaled by the
            // leather share, so a share of 0 leaves leather untouched.
            float brown = (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(15f, 30f, fromBrown)))
                        * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.12f, 0.25f, saturation))
                        * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 0.7f, saturation)))
                        * _leather;
            // The stronger of the two masks sets the blend, and a pixel matching neither is
            // returned unchanged.
            float weight = Mathf.Max(red, brown);
            if (weight <= 0f)
                return pixel;
            Color tinted = Color.HSVToRGB(_hue, Mathf.Clamp01(saturation * _saturation), Mathf.Clamp01(value * _value));
            Color32 result = Color.Lerp(pixel, tinted, weight);
            result.a = pixel.a;
            return result;
        }
    }
}

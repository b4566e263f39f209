/*
 * Recolors one pixel of a source texture for a dagger: hue and saturation decide how strongly the
 * pixel counts as handle (around 128 degrees) or blade (around 25 degrees), and it is blended
 * toward that part's target color. Hues are given in degrees and stored in the 0 to 1 range that
 * Color.RGBToHSV and HSVToRGB use; the value argument is a factor on the pixel's own brightness.
 */
using UnityEngine;

namespace JalveVio.Rogue
{
    internal readonly struct DaggerPalette
    {
        private readonly float _handleHue;
        private readonly float _handleSaturation;
        private readonly float _handleValue;
        private readonly float _bladeHue;
        private readonly float _bladeSaturation;
        private readonly float _bladeValue;

        internal DaggerPalette(float handleHue, float handleSaturation, float handleValue, float bladeHue, float bladeSaturation, float bladeValue)
        {
            // For example 28 degrees is stored as about 0.078.
            _handleHue = handleHue / 360f;
            _handleSaturation = handleSaturation;
            _handleValue = handleValue;
            _bladeHue = bladeHue / 360f;
            _bladeSaturation = bladeSaturation;
            _bladeValue = bladeValue;
        }

        internal Color32 Apply(Color32 pixel)
        {
            Color.RGBToHSV(pixel, out float hue, out float saturation, out float value);
            float degrees = hue * 360f;

            // Greenish pixels of the source texture become the handle, orange ones the blade.
            float handleWeight = (1f - TextureTools.Step(35f, 55f, Mathf.Abs(degrees - 128f))) * TextureTools.Step(0.1f, 0.2f, saturation);
            // Example for the blade: a pixel at 45 degrees is 20 away from 25, InverseLerp(15, 30,
            // 20) is 1/3, SmoothStep makes that about 0.26, so the hue part is about 0.74 before
            // the saturation factor.
            float bladeWeight = (1f - TextureTools.Step(15f, 30f, Mathf.Abs(degrees - 25f))) * TextureTools.Step(0.25f, 0.4f, saturation);

            Color target;
            float weight;
            if (handleWeight > 0f)
            {
                // Scaling the pixel's brightness keeps the source shading; value 0.5 with a factor
                // of 1.6 gives 0.8, and Clamp01 caps results above 1.
                target = Color.HSVToRGB(_handleHue, _handleSaturation, Mathf.Clamp01(value * _handleValue));
                weight = handleWeight;
            }
            else if (bladeWeight > 0f)
            {
                target = Color.HSVToRGB(_bladeHue, _bladeSaturation, Mathf.Clamp01(value * _bladeValue));
                weight = bladeWeight;
            }
            else
            {
                return pixel;
            }

            // The target from HSVToRGB is opaque, so alpha is copied back to keep the source's
            // transparency.
            Color32 result = Color.Lerp(pixel, target, weight);
            result.a = pixel.a;
            return result;
        }
    }
}

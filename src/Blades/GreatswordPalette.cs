using UnityEngine;

namespace JalveVio.Blades;

/// <summary>
/// The colours a greatsword's blade and fittings are recoloured to, per metal.
/// </summary>
internal readonly struct GreatswordPalette
{
    private readonly float _bladeHue, _bladeSaturation, _bladeValue;
    private readonly float _fittingHue, _fittingSaturation, _fittingValue;

    internal GreatswordPalette(float bladeHue, float bladeSaturation, float bladeValue,
        float fittingHue, float fittingSaturation, float fittingValue)
    {
        // Hues are given in degrees and stored as 0..1 for Color.HSVToRGB, so 210 becomes about
        // 0.583.
        _bladeHue = bladeHue / 360f;
        _bladeSaturation = bladeSaturation;
        _bladeValue = bladeValue;
        _fittingHue = fittingHue / 360f;
        _fittingSaturation = fittingSaturation;
        _fittingValue = fittingValue;
    }

    /// <summary>
    /// Recolours a texture pixel: the blade is the low-saturation, fairly bright part, the
    /// fittings are the saturated, bright pixels near hue 28.
    /// </summary>
    internal Color32 ApplyTexture(Color32 pixel)
    {
        Color.RGBToHSV(pixel, out float hue, out float saturation, out float value);
        float blade = (1f - TextureTools.Step(0.08f, 0.16f, saturation))
            * TextureTools.Step(0.3f, 0.45f, value);
        float fitting = (1f - TextureTools.Step(15f, 30f, HueDistance(hue * 360f, 28f)))
            * TextureTools.Step(0.4f, 0.5f, saturation)
            * TextureTools.Step(0.55f, 0.7f, value);
        return Mix(pixel, value, blade, fitting);
    }

    /// <summary>
    /// The same recolour for the inventory icon, with its own thresholds and the fittings
    /// near hue 38.
    /// </summary>
    internal Color32 ApplyIcon(Color32 pixel)
    {
        Color.RGBToHSV(pixel, out float hue, out float saturation, out float value);
        float blade = (1f - TextureTools.Step(0.2f, 0.3f, saturation))
            * TextureTools.Step(0.3f, 0.4f, value);
        float fitting = (1f - TextureTools.Step(15f, 30f, HueDistance(hue * 360f, 38f)))
            * TextureTools.Step(0.3f, 0.4f, saturation)
            * TextureTools.Step(0.6f, 0.72f, value);
        return Mix(pixel, value, blade, fitting);
    }

    private Color32 Mix(Color32 pixel, float v, float blade, float fitting)
    {
        Color colour = pixel;
        // A zero weight leaves the colour as it was.
        if (blade > 0f)
        {
            // The new value is the pixel's own brightness times the multiplier, which keeps the
            // shading. For example, 0.6 times 1.25 gives 0.75, and anything above 1 is clamped to
            // 1.
            colour = Color.Lerp(colour, Color.HSVToRGB(_bladeHue, _bladeSaturation,
                Mathf.Clamp01(v * _bladeValue)), blade);
        }
        // This runs after the blade step, so where both weights are non-zero the fitting colour is
        // blended over the blade result.
        if (fitting > 0f)
        {
            colour = Color.Lerp(colour, Color.HSVToRGB(_fittingHue, _fittingSaturation,
                Mathf.Clamp01(v * _fittingValue)), fitting);
        }
        Color32 result = colour;
        // Alpha is copied from the source pixel so that transparency is kept.
        result.a = pixel.a;
        return result;
    }

    private static float HueDistance(float a, float b)
    {
        // This is the shortest way round the hue circle. For example, 350 and 28 give 38, not 322.
        float gap = Mathf.Abs(a - b) % 360f;
        return Mathf.Min(gap, 360f - gap);
    }
}

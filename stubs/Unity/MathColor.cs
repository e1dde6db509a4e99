// Part of a stand-in for Unity's engine, written for IxraTia from what the game calls. This is not Unity.
// Colours: Color, Color32, ColorUtility and gradients.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>A colour as four floats, normally 0..1.</summary>
    public struct Color : IEquatable<Color>
    {
        /// <summary>Red.</summary>
        public float r;

        /// <summary>Green.</summary>
        public float g;

        /// <summary>Blue.</summary>
        public float b;

        /// <summary>Alpha (1 is opaque).</summary>
        public float a;

        /// <summary>Makes a colour from its channels.</summary>
        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>Makes an opaque colour.</summary>
        public Color(float r, float g, float b)
            : this(r, g, b, 1f)
        {
        }

        /// <summary>(1, 1, 1, 1).</summary>
        public static Color white => new Color(1f, 1f, 1f, 1f);

        /// <summary>(0, 0, 0, 1).</summary>
        public static Color black => new Color(0f, 0f, 0f, 1f);

        /// <summary>(0, 0, 0, 0).</summary>
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        /// <summary>This colour taken as linear light and encoded with the sRGB curve; alpha is kept.</summary>
        public Color gamma => new Color(ToGamma(r), ToGamma(g), ToGamma(b), a);

        /// <summary>Blends from a to b, all four channels, with t held to 0..1.</summary>
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(
                a.r + (b.r - a.r) * t,
                a.g + (b.g - a.g) * t,
                a.b + (b.b - a.b) * t,
                a.a + (b.a - a.a) * t);
        }

        /// <summary>Channel-wise sum.</summary>
        public static Color operator +(Color x, Color y) => new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);

        /// <summary>All four channels scaled.</summary>
        public static Color operator *(Color x, float d) => new Color(x.r * d, x.g * d, x.b * d, x.a * d);

        /// <summary>True when the colours are closer than 1e-5 as 4D points.</summary>
        public static bool operator ==(Color x, Color y)
        {
            float dr = x.r - y.r;
            float dg = x.g - y.g;
            float db = x.b - y.b;
            float da = x.a - y.a;
            return dr * dr + dg * dg + db * db + da * da < 1e-10f;
        }

        /// <summary>True when the colours are 1e-5 or more apart.</summary>
        public static bool operator !=(Color x, Color y) => !(x == y);

        /// <summary>Exact equality, so that it agrees with GetHashCode.</summary>
        public bool Equals(Color other) => r.Equals(other.r) && g.Equals(other.g) && b.Equals(other.b) && a.Equals(other.a);

        /// <summary>Exact equality, so that it agrees with GetHashCode.</summary>
        public override bool Equals(object other) => other is Color c && Equals(c);

        /// <summary>A hash of the channels.</summary>
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);

        /// <summary>"RGBA(r, g, b, a)" with three decimals.</summary>
        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);

        /// <summary>One channel through the sRGB encoding curve.</summary>
        private static float ToGamma(float value)
        {
            if (value <= 0.0031308f)
            {
                return value * 12.92f;
            }
            return 1.055f * MathF.Pow(value, 1f / 2.4f) - 0.055f;
        }
    }

    /// <summary>A colour as four bytes, 0..255.</summary>
    public struct Color32 : IEquatable<Color32>
    {
        /// <summary>Red.</summary>
        public byte r;

        /// <summary>Green.</summary>
        public byte g;

        /// <summary>Blue.</summary>
        public byte b;

        /// <summary>Alpha (255 is opaque).</summary>
        public byte a;

        /// <summary>Makes a colour from its channels.</summary>
        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>Each channel held to 0..1 and rounded to the nearest byte step.</summary>
        public static implicit operator Color32(Color c) =>
            new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));

        /// <summary>Each channel divided by 255.</summary>
        public static implicit operator Color(Color32 c) =>
            new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        /// <summary>True when all four channels match, which makes it a good dictionary key.</summary>
        public bool Equals(Color32 other) => r == other.r && g == other.g && b == other.b && a == other.a;

        /// <summary>True when other is a Color32 with the same channels.</summary>
        public override bool Equals(object other) => other is Color32 c && Equals(c);

        /// <summary>The four bytes packed into one int.</summary>
        public override int GetHashCode() => r | (g << 8) | (b << 16) | (a << 24);

        /// <summary>0..1 to the nearest byte, out-of-range values held to the ends.</summary>
        private static byte ToByte(float value) => (byte)MathF.Round(Mathf.Clamp01(value) * 255f);
    }

    /// <summary>Colours to and from HTML hex strings.</summary>
    public static class ColorUtility
    {
        /// <summary>"RRGGBB" in upper-case hex, without '#'.</summary>
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}", c.r, c.g, c.b);
        }

        /// <summary>"RRGGBBAA" in upper-case hex, without '#'.</summary>
        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}{3:X2}", c.r, c.g, c.b, c.a);
        }

        /// <summary>Reads "#RGB", "#RGBA", "#RRGGBB" or "#RRGGBBAA"; on failure gives false and opaque black.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(htmlString) || htmlString[0] != '#')
            {
                return false;
            }
            string hex = htmlString.Substring(1);
            if (!uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v))
            {
                return false;
            }
            byte r;
            byte g;
            byte b;
            byte a = 255;
            switch (hex.Length)
            {
                case 3:
                    // One digit per channel stands for that digit twice: "f80" is "ff8800".
                    r = (byte)(((v >> 8) & 0xF) * 17);
                    g = (byte)(((v >> 4) & 0xF) * 17);
                    b = (byte)((v & 0xF) * 17);
                    break;
                case 4:
                    r = (byte)(((v >> 12) & 0xF) * 17);
                    g = (byte)(((v >> 8) & 0xF) * 17);
                    b = (byte)(((v >> 4) & 0xF) * 17);
                    a = (byte)((v & 0xF) * 17);
                    break;
                case 6:
                    r = (byte)(v >> 16);
                    g = (byte)(v >> 8);
                    b = (byte)v;
                    break;
                case 8:
                    r = (byte)(v >> 24);
                    g = (byte)(v >> 16);
                    b = (byte)(v >> 8);
                    a = (byte)v;
                    break;
                default:
                    return false;
            }
            color = new Color32(r, g, b, a);
            return true;
        }
    }

    /// <summary>A colour key of a Gradient: a colour at a time 0..1.</summary>
    public struct GradientColorKey
    {
        /// <summary>The colour.</summary>
        public Color color;

        /// <summary>Where along the gradient, 0..1.</summary>
        public float time;

        /// <summary>Makes a key.</summary>
        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    /// <summary>An alpha key of a Gradient: an alpha at a time 0..1.</summary>
    public struct GradientAlphaKey
    {
        /// <summary>The alpha.</summary>
        public float alpha;

        /// <summary>Where along the gradient, 0..1.</summary>
        public float time;

        /// <summary>Makes a key.</summary>
        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    /// <summary>Colour and alpha keys along 0..1, as trails and lines take them.</summary>
    public class Gradient
    {
        // The keys are kept, though nothing here draws with them.
        private GradientColorKey[] colorKeys = Array.Empty<GradientColorKey>();
        private GradientAlphaKey[] alphaKeys = Array.Empty<GradientAlphaKey>();

        /// <summary>Replaces the keys with copies of the given ones.</summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            // Copies, so later changes to the caller's arrays do not reach the gradient.
            this.colorKeys = (GradientColorKey[])(colorKeys ?? Array.Empty<GradientColorKey>()).Clone();
            this.alphaKeys = (GradientAlphaKey[])(alphaKeys ?? Array.Empty<GradientAlphaKey>()).Clone();
        }
    }
}

// Stand-in for the part of the Unity engine API that the game's scripts call.
// Colours: Color (float channels), Color32 (byte channels), ColorUtility.TryParseHtmlString.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color red => new Color(1f, 0f, 0f, 1f);
        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color blue => new Color(0f, 0f, 1f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color yellow => new Color(1f, 0.92156863f, 0.015686275f, 1f);
        public static Color cyan => new Color(0f, 1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public static Color Lerp(Color x, Color y, float t) => LerpUnclamped(x, y, Mathf.Clamp01(t));
        public static Color LerpUnclamped(Color x, Color y, float t) =>
            new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);

        // h, s, v in 0..1 (h wraps); result is opaque and clamped to 0..1.
        public static Color HSVToRGB(float H, float S, float V)
        {
            if (S <= 0f) return new Color(Mathf.Clamp01(V), Mathf.Clamp01(V), Mathf.Clamp01(V), 1f);
            float h = Mathf.Repeat(H, 1f) * 6f;
            if (h >= 6f) h = 0f;
            int sector = (int)Math.Floor(h);
            float f = h - sector;
            float p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            float rr, gg, bb;
            switch (sector)
            {
                case 0: rr = V; gg = t; bb = p; break;
                case 1: rr = q; gg = V; bb = p; break;
                case 2: rr = p; gg = V; bb = t; break;
                case 3: rr = p; gg = q; bb = V; break;
                case 4: rr = t; gg = p; bb = V; break;
                default: rr = V; gg = p; bb = q; break;
            }
            // Unity's three-argument HSVToRGB passes hdr as true and leaves channels above 1
            // unclamped; this stub always clamps them to 0..1.
            return new Color(Mathf.Clamp01(rr), Mathf.Clamp01(gg), Mathf.Clamp01(bb), 1f);
        }

        public static Color operator *(Color x, float d) => new Color(x.r * d, x.g * d, x.b * d, x.a * d);
        public static bool operator ==(Color x, Color y)
        {
            float dr = x.r - y.r, dg = x.g - y.g, db = x.b - y.b, da = x.a - y.a;
            return dr * dr + dg * dg + db * db + da * da < 9.99999944E-11f;
        }
        public static bool operator !=(Color x, Color y) => !(x == y);

        public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => ToString("F3");
        public string ToString(string format)
        {
            if (string.IsNullOrEmpty(format)) format = "F3";
            CultureInfo ci = CultureInfo.InvariantCulture;
            return "RGBA(" + r.ToString(format, ci) + ", " + g.ToString(format, ci) + ", " + b.ToString(format, ci) + ", " + a.ToString(format, ci) + ")";
        }
    }

    public struct Color32 : IEquatable<Color32>
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        static byte ToByte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);

        public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        public bool Equals(Color32 o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color32 c && Equals(c);
        public override int GetHashCode() => r | (g << 8) | (b << 16) | (a << 24);
        public override string ToString() => "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")";
    }

    public static class ColorUtility
    {
        // "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA", or an HTML colour name.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 0f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            string s = htmlString.Trim();
            if (s[0] != '#')
            {
                string hex = NamedHex(s.ToLowerInvariant());
                if (hex == null) return false;
                s = "#" + hex;
            }
            string h = s.Substring(1);
            if (h.Length == 3 || h.Length == 4)
            {
                var sb = new System.Text.StringBuilder();
                foreach (char ch in h) sb.Append(ch).Append(ch);
                h = sb.ToString();
            }
            if (h.Length != 6 && h.Length != 8) return false;
            if (!uint.TryParse(h, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v)) return false;
            if (h.Length == 6) v = (v << 8) | 0xFFu;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

        static string NamedHex(string name)
        {
            switch (name)
            {
                case "red": return "FF0000";
                case "green": return "008000";
                case "lime": return "00FF00";
                case "blue": return "0000FF";
                case "white": return "FFFFFF";
                case "black": return "000000";
                case "yellow": return "FFFF00";
                case "cyan": case "aqua": return "00FFFF";
                case "magenta": case "fuchsia": return "FF00FF";
                case "gray": case "grey": return "808080";
                case "silver": return "C0C0C0";
                case "orange": return "FFA500";
                case "brown": return "A52A2A";
                case "maroon": return "800000";
                case "olive": return "808000";
                case "navy": return "000080";
                case "teal": return "008080";
                case "purple": return "800080";
                case "darkblue": return "0000A0";
                case "lightblue": return "ADD8E6";
                default: return null;
            }
        }
    }
}

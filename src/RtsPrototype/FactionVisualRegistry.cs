/*
 * Maps free-form faction codes to primary and secondary colours, banner pattern, short name and
 * commander name. The lookups normalize the code with NormalizeCodeV183 and prefer the profile
 * from FactionDataCatalogV63. Fixed values cover "ironlegion", "neutral" and "unowned". Any other
 * code without a profile gets a colour derived from a hash of its key, so the same code keeps the
 * same colour.
 */
using System;
using UnityEngine;

namespace RtsPrototype
{
    public static class FactionVisualRegistry
    {
        public static string NormalizeCodeV183(string code)
        {
            // Null or blank codes become "neutral", which the colour methods map to the grey pair.
            if (string.IsNullOrWhiteSpace(code)) return "neutral";
            // Trimming, invariant lower-casing and turning hyphens and spaces into underscores
            // makes "Lu Bu" and " lu-bu" both "lu_bu"; the cases below map run-together spellings
            // such as "lubu" to that form.
            string key = code.Trim().ToLowerInvariant().Replace("-", "_").Replace(" ", "_");
            switch (key)
            {
                case "hancourt":
                case "han_court": return "han";
                case "lubu": return "lu_bu";
                case "dongzhuo": return "dong_zhuo";
                case "yuanshao": return "yuan_shao";
                case "yuanshu": return "yuan_shu";
                case "liubiao": return "liu_biao";
                case "liuzhang": return "liu_zhang";
                case "menghuo": return "meng_huo";
                default: return key;
            }
        }

        public static Color ColorFor(string code)
        {
            // "player" is checked on the raw code before normalization; SecondaryForV183 has no
            // such case, so there it goes through the catalog and fallback.
            if (string.Equals(code, "player", StringComparison.OrdinalIgnoreCase)) return new Color(0.88f, 0.72f, 0.2f);
            string normalized = NormalizeCodeV183(code);
            var profile = FactionDataCatalogV63.Get(normalized);
            if (profile != null) return profile.primary;
            switch (normalized)
            {
                case "ironlegion": return Hex("8E1F2D");
                case "neutral":
                case "unowned": return Hex("777777");
                default: return DeterministicFallbackV183(normalized, false);
            }
        }

        public static Color SecondaryForV183(string code)
        {
            string normalized = NormalizeCodeV183(code);
            var profile = FactionDataCatalogV63.Get(normalized);
            if (profile != null) return profile.secondary;
            switch (normalized)
            {
                case "ironlegion": return Hex("D0A14A");
                case "neutral":
                case "unowned": return Hex("B8B8B8");
                default: return DeterministicFallbackV183(normalized, true);
            }
        }

        public static FactionBannerPatternV63 BannerPatternForV183(string code)
        {
            var profile = FactionDataCatalogV63.Get(NormalizeCodeV183(code));
            return profile?.bannerPattern ?? FactionBannerPatternV63.Border;
        }

        private static Color Hex(string hex)
        {
            ColorUtility.TryParseHtmlString("#" + hex, out Color color);
            return color;
        }

        private static Color DeterministicFallbackV183(string code, bool secondary)
        {
            // 32-bit FNV-1a over the key's characters, with unchecked letting the multiply wrap.
            // For example, a hash whose remainder mod 360 is 300 gives hue 0.833, and the
            // secondary hue becomes (0.833 + 0.42) % 1 = 0.253.
            unchecked
            {
                uint hash = 2166136261;
                string key = string.IsNullOrWhiteSpace(code) ? "unknown" : code;
                for (int i = 0; i < key.Length; i++) { hash ^= key[i]; hash *= 16777619; }
                float hue = (hash % 360) / 360f;
                if (secondary) hue = (hue + 0.42f) % 1f;
                // The secondary colour uses lower saturation and higher brightness than the
                // primary.
                return Color.HSVToRGB(hue, secondary ? 0.62f : 0.82f, secondary ? 0.9f : 0.78f);
            }
        }

        public static string ShortName(string code)
        {
            if (string.Equals(code, "player", StringComparison.OrdinalIgnoreCase)) return "CHỦ";
            // Falls back to the raw code upper-cased, not the normalized key, and to "?" for null.
            return FactionDataCatalogV63.Get(NormalizeCodeV183(code))?.shortName ?? (code?.ToUpperInvariant() ?? "?");
        }

        public static string CommanderFor(string code)
        {
            var profile = FactionDataCatalogV63.Get(NormalizeCodeV183(code));
            if (profile == null) return "Liên Quân Tướng";
            // The officer lookup receives the raw code, while the profile check used the
            // normalized one; with no controller or no deputy, the profile's ruler is named.
            var officer = ArmyCommandStaffController.Instance?.GetOfficer(code, CommandStaffRole.Deputy);
            return officer != null ? officer.name : profile.ruler;
        }
    }
}

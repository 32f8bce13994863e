using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Small helpers that turn the visual data tables' colour strings into colours.
    /// </summary>
    public static class GameplayVisualDataRuntime
    {
        /// <summary>
        /// Accepts what ColorUtility reads ("#RRGGBB", "#RRGGBBAA", colour names …) and the hex
        /// forms without their leading '#'. A null, empty or unreadable string gives the fallback.
        /// </summary>
        public static Color ParseHex(string hex, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            string value = hex.Trim();
            if (ColorUtility.TryParseHtmlString(value, out Color color)) return color;
            return value[0] != '#' && ColorUtility.TryParseHtmlString("#" + value, out color) ? color : fallback;
        }

        /// <summary>
        /// The colour each resource carries in the world, the same table RtsUnit uses for a
        /// worker's cargo. Types not listed are white.
        /// </summary>
        public static Color ResourceColor(ResourceType type) { return RtsUnit.GetResourceColor(type); }
    }
}

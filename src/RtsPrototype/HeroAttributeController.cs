/*
 * Looks up hero politics scores from a fixed table and turns hero stats into bounded multipliers
 * for stratagem skills and command auras. The latest awakened instance becomes the static
 * Instance, and it is cleared on destroy only while it is still the registered one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Coordinator cho vai trò đặc biệt của Chính trị, Trí lực và Mệnh lệnh.
    /// </summary>
    public sealed class HeroAttributeController : MonoBehaviour
    {
        public static HeroAttributeController Instance { get; private set; }
        /// <summary>
        /// Keys compare case-insensitively, so "Liu_Bei" finds the liu_bei entry.
        /// </summary>
        private readonly Dictionary<string, int> politics = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["liu_bei"] = 91, ["cao_cao"] = 94, ["zhuge_liang"] = 96, ["sima_yi"] = 92, ["zhang_zhao"] = 95,
            ["guan_yu"] = 72, ["zhang_fei"] = 35, ["zhao_yun"] = 68, ["ma_chao"] = 48, ["huang_zhong"] = 52,
            ["sun_quan"] = 93, ["zhou_yu"] = 86, ["lu_xun"] = 89,
            ["lu_bu"] = 28, ["dian_wei"] = 31
        };
        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }
        /// <summary>
        /// Null, empty or unlisted codes return the fallback, 70 unless the caller passes another.
        /// </summary>
        public int GetPolitics(string code, int fallback = 70) =>
            !string.IsNullOrEmpty(code) && politics.TryGetValue(code, out int v) ? v : fallback;
        /// <summary>Multiplier nhỏ, bị chặn, cho kỹ năng mưu kế.</summary>
        public float StrategemPower(RtsHero h)
        {
            if (h == null) return 1f;
            string role = h.CharacterClass ?? "";
            // Role tags match as substrings; quan_su or phuong_si wins over hao_kiet.
            float roleWeight = role.Contains("quan_su") || role.Contains("phuong_si") ? 0.16f : role.Contains("hao_kiet") ? 0.08f : 0f;
            // Example: Intelligence 96, Politics 96, quan_su gives 0.75 + 0.369 + 0.192 + 0.16 ≈
            // 1.471, inside the clamp.
            return Mathf.Clamp(0.75f + h.Intelligence / 260f + h.Politics / 500f + roleWeight, 0.85f, 1.55f);
        }
        /// <summary>Aura quanh lãnh tụ.</summary>
        public float CommandAura(RtsHero h) => h == null ? 1f : Mathf.Clamp(0.85f + h.Command / 420f, 0.9f, 1.25f);
    }
}

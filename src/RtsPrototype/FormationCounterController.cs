/*
 * Maps an enemy formation key to the formation that counters it, turns a match into a 1.16
 * multiplier, and builds advice and display labels from those keys. A static Instance is set in
 * Awake and cleared on destroy.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class FormationCounterController : MonoBehaviour
    {
        public static FormationCounterController Instance { get; private set; }
        void Awake() { Instance = this; }
        /// <summary>
        /// Clears Instance only if it still points here, so a newer controller is not wiped.
        /// </summary>
        void OnDestroy(){ if (Instance == this) Instance = null; }
        public string CounterTo(string enemy)
        {
            // Keys are case-insensitive; a null enemy becomes "chang_she", which hits default and
            // yields "feng_shi".
            switch ((enemy ?? "chang_she").ToLowerInvariant())
            {
                case "feng_shi": return "he_yi";
                case "he_yi":    return "yan_xing";
                case "yan_xing": return "feng_shi";
                case "yu_lin":   return "yan_xing";
                default:         return "feng_shi";
            }
        }
        /// <summary>
        /// Example: mine "HE_YI" against enemy "feng_shi" gives 1.16; a null mine becomes "" and
        /// never matches.
        /// </summary>
        public float CounterMultiplier(string mine, string enemy){ return CounterTo(enemy) == (mine ?? "").ToLowerInvariant() ? 1.16f : 1f; }
        public string Advice(RtsHero strategist, string enemy)
        {
            // No strategist, or Intelligence below 82, gives the fixed fallback text.
            if (strategist == null || strategist.Intelligence < 82) return "Chưa nhìn rõ trận địch";
            return "Đề nghị dùng " + Label(CounterTo(enemy)) + " phá " + Label(enemy);
        }
        public static string Label(string f)
        {
            switch ((f ?? "").ToLowerInvariant())
            {
                case "feng_shi": return "Phong Thỉ";
                case "he_yi":    return "Hạc Dực";
                case "yan_xing": return "Nhạn Hành";
                case "yu_lin":   return "Ngư Lân";
                // Null, "chang_she" and any unknown key all get this label.
                default:         return "Trường Xà";
            }
        }
    }
}

using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Gives a hero's corps troops the hero's troop specialty: a unit whose role matches one of
    /// the hero's specialty rows (or a "command" row, which matches every role) gets the hero's
    /// command bonus scaled by the specialty's effectiveness, by the same rule the army wing
    /// command uses: damage 1 + command × 0.00035 and armour command × 0.012, command held to
    /// 1..150, effectiveness held to 1..1.30. Units that match no specialty get nothing here.
    /// </summary>
    public sealed class HeroTroopSpecialtyController : MonoBehaviour
    {
        /// <summary>
        /// A little longer than the corps pass (0.75 s), so the bonus holds while the corps keeps
        /// calling Apply and lapses soon after the unit leaves it.
        /// </summary>
        const float AuraSeconds = 1.4f;

        public static HeroTroopSpecialtyController Instance { get; private set; }

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        public void Apply(RtsHero hero, RtsUnit unit)
        {
            if (hero == null || unit == null || !unit.IsAlive) return;
            HeroDataRecord record = ThreeKingdomsGameData.GetHeroByCode(hero.HeroCode);
            if (record == null) return;
            float spec = ArmyWingCommandController.GetSpecialtyMultiplier(ThreeKingdomsGameData.GetHeroSpecialties(record.id), unit.Role);
            if (spec <= 1.001f) return;
            int command = Mathf.Clamp(record.command, 1, 150);
            float damage = 1f + command * 0.00035f;
            unit.ApplyHeroAura(AuraSeconds, 1f + (damage - 1f) * spec, command * 0.012f * spec);
        }
    }
}

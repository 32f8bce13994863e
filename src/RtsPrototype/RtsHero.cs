/*
 * Keeps a hero's identity, stats and progression on a game object and makes its unit a commander.
 * Initialize stores the owner and progress values, then derives martial, intelligence and command
 * by adding per-level growth from the hero's data record to the given base values. It then takes
 * class, stealth and ambush values from that record and politics from the attribute controller,
 * falling back to 70. SetProgress reruns the same growth using the record's own base stats, and
 * NotifyDeath reports back to the owning controller.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsHero : MonoBehaviour
    {
        private HeroController controller;
        public string HeroName { get; private set; } = "Võ Tướng";
        public int Martial { get; private set; } = 80;
        public int Intelligence { get; private set; } = 80;
        public int Command { get; private set; } = 80;

        public int Politics { get; private set; } = 70;
        public int Level { get; private set; } = 1;
        public int MaxLevel { get; private set; } = 50;
        public int Experience { get; private set; }
        public int SkillLevel { get; private set; } = 1;
        public string HeroCode { get; private set; } = string.Empty;
        public string Title { get; private set; } = string.Empty;
        public string CharacterClass { get; private set; } = "vo_tuong";
        public int CorpsId { get; private set; } = -1;
        public float StealthBonus { get; private set; }
        public float AmbushChance { get; private set; }
        /// <summary>
        /// The default corps id of -1 means no corps, and any non-negative id makes the hero a
        /// corps commander.
        /// </summary>
        public bool IsCorpsCommander { get { return CorpsId >= 0; } }

        public void SetCorps(int corpsId) { CorpsId = corpsId; }

        public void Initialize(HeroController owner, string heroName, int martial = 80, int intelligence = 80,
            int command = 80, int level = 1, int maxLevel = 50, string heroCode = "", string title = "",
            int experience = 0, int skillLevel = 1)
        {
            controller = owner;
            HeroName = heroName;
            HeroCode = heroCode ?? string.Empty;
            Title = title ?? string.Empty;
            // MaxLevel is set before ApplyProgression runs because that method clamps Level to it.
            MaxLevel = Mathf.Max(1, maxLevel);
            Experience = Mathf.Max(0, experience);
            SkillLevel = Mathf.Clamp(skillLevel, 1, 5);
            // HeroCode must already be assigned here, since ApplyProgression looks up the data
            // record by it.
            ApplyProgression(martial, intelligence, command, level);
            HeroDataRecord record = ThreeKingdomsGameData.GetHeroByCode(HeroCode);
            if (record != null)
            {
                CharacterClass = record.characterClass ?? "vo_tuong";
                StealthBonus = Mathf.Clamp01(record.stealthBonus);
                AmbushChance = Mathf.Clamp01(record.ambushChance);
            }
            Politics = HeroAttributeController.Instance != null ? HeroAttributeController.Instance.GetPolitics(HeroCode, 70) : 70;
            gameObject.name = "TƯỚNG - " + heroName;
            RtsUnit unit = GetComponent<RtsUnit>();
            if (unit != null && !unit.IsCommander)
            {
                unit.ConfigureCommander();
            }
        }

        public void ApplyProgression(int baseMartial, int baseIntelligence, int baseCommand, int level)
        {
            HeroDataRecord record = ThreeKingdomsGameData.GetHeroByCode(HeroCode);
            Level = Mathf.Clamp(level, 1, MaxLevel);
            // Example: baseLevel 1, level 5, martialPerLevel 2.5 and base martial 80 give 4 levels
            // and martial 90. Without a record, growth is 0, so stats equal the base values
            // clamped to 1..999.
            int levels = Mathf.Max(0, Level - (record != null ? record.baseLevel : 1));
            Martial = Mathf.Clamp(Mathf.RoundToInt(baseMartial + (record != null ? record.martialPerLevel : 0f) * levels), 1, 999);
            Intelligence = Mathf.Clamp(Mathf.RoundToInt(baseIntelligence + (record != null ? record.intelligencePerLevel : 0f) * levels), 1, 999);
            Command = Mathf.Clamp(Mathf.RoundToInt(baseCommand + (record != null ? record.commandPerLevel : 0f) * levels), 1, 999);
        }

        public void SetProgress(int experience, int skillLevel, int level)
        {
            Experience = Mathf.Max(0, experience);
            SkillLevel = Mathf.Clamp(skillLevel, 1, 5);
            HeroDataRecord record = ThreeKingdomsGameData.GetHeroByCode(HeroCode);
            // With a record, growth restarts from the record's base stats, so repeated calls do
            // not stack growth on already-grown values.
            ApplyProgression(record != null ? record.martial : Martial, record != null ? record.intelligence : Intelligence, record != null ? record.command : Command, level);
        }

        public void NotifyDeath()
        {
            // Does nothing if Initialize never set an owner.
            controller?.OnHeroDeath(this);
        }
    }
}

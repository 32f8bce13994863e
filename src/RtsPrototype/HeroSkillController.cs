/*
 * Fires a fixed set of named officers' skills automatically in battle. Seed fills eleven entries
 * keyed by faction and officer code. Every 3 seconds Update checks each entry whose cooldown has
 * passed, looks up that officer's battlefield object, and uses the skill only if a hostile
 * FactionBattleAgent is within its range. Use resets the cooldown, applies bonuses, morale loss or
 * direct damage through the army controller and units, then logs, plays a sound and spawns a
 * short-lived marker. OnGUI lists the first four entries with their remaining cooldown.
 */
using UnityEngine;
using System.Collections.Generic;

namespace RtsPrototype
{
    public sealed class HeroSkillController : MonoBehaviour
    {
        public static HeroSkillController Instance { get; private set; }

        /// <summary>
        /// nextReady starts at 0, so every skill is ready the first time its officer appears near
        /// an enemy.
        /// </summary>
        private sealed class HeroSkillState
        {
            public string faction = "";
            public string officerCode = "";
            public string name = "";
            public HeroArchetype archetype;
            public HeroSkillType primary;
            public float cooldown = 18f;
            public float range = 16f;
            public float nextReady;
            public string lastUse = "Chưa dùng";
        }

        /// <summary>
        /// Keys are "faction|code" and compared case-insensitively.
        /// </summary>
        private readonly Dictionary<string, HeroSkillState> states = new Dictionary<string, HeroSkillState>(System.StringComparer.OrdinalIgnoreCase);
        private float nextThink;

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Start() { Seed(); }

        private void Seed()
        {
            // Filled only once; the extra call from Update does nothing after Start has run.
            if (states.Count > 0) return;
            Add("wei", "cao_cao", "Tào Tháo", HeroArchetype.Champion, HeroSkillType.Rally, 20f, 18f);
            Add("wei", "xiahou_dun", "Hạ Hầu Đôn", HeroArchetype.Warrior, HeroSkillType.Charge, 16f, 15f);
            Add("wei", "guo_jia", "Quách Gia", HeroArchetype.Strategist, HeroSkillType.Feint, 24f, 22f);
            Add("wei", "sima_yi", "Tư Mã Ý", HeroArchetype.Mystic, HeroSkillType.Hex, 28f, 22f);
            Add("shu", "liu_bei", "Lưu Bị", HeroArchetype.Champion, HeroSkillType.Rally, 18f, 18f);
            Add("shu", "guan_yu", "Quan Vũ", HeroArchetype.Warrior, HeroSkillType.BreakFormation, 17f, 15f);
            Add("shu", "zhuge_liang", "Gia Cát Lượng", HeroArchetype.Strategist, HeroSkillType.FireAttack, 26f, 24f);
            Add("wu", "sun_quan", "Tôn Quyền", HeroArchetype.Champion, HeroSkillType.Rally, 20f, 18f);
            Add("wu", "zhou_yu", "Chu Du", HeroArchetype.Strategist, HeroSkillType.FireAttack, 22f, 22f);
            Add("wu", "lu_su", "Lỗ Túc", HeroArchetype.Strategist, HeroSkillType.Insight, 21f, 20f);
            Add("wu", "zhang_zhao", "Trương Chiêu", HeroArchetype.Mystic, HeroSkillType.Hex, 29f, 20f);
        }

        private void Add(string faction, string code, string name, HeroArchetype archetype, HeroSkillType skill, float cd, float range)
        {
            // Adding the same faction and code again replaces the earlier entry.
            states[faction + "|" + code] = new HeroSkillState { faction = faction, officerCode = code, name = name, archetype = archetype, primary = skill, cooldown = cd, range = range };
        }

        private void Update()
        {
            // Skills are only checked every 3 seconds, so a 16-second cooldown used at t=0 ends at
            // 16 but next fires at the 18-second check at the earliest.
            if (Time.time < nextThink) return;
            nextThink = Time.time + 3f;
            Seed();
            foreach (HeroSkillState s in states.Values)
            {
                if (Time.time < s.nextReady) continue;
                GameObject o = BattlefieldHeroVisualController.Instance?.GetHeroObject(s.faction, s.officerCode);
                // Officers without a battlefield object are skipped without consuming their
                // cooldown.
                if (o == null) continue;
                if (!HasHostileNear(s.faction, o.transform.position, s.range)) continue;
                Use(s, o.transform.position);
            }
        }

        /// <summary>
        /// Scans every FactionBattleAgent in the scene on each call and counts agents at exactly
        /// the range as near.
        /// </summary>
        private bool HasHostileNear(string faction, Vector3 p, float range)
        {
            FactionBattleAgent[] all = Object.FindObjectsByType<FactionBattleAgent>();
            foreach (FactionBattleAgent a in all)
            {
                if (a == null || Vector3.Distance(a.transform.position, p) > range) continue;
                string af = FactionCombatRules.GetFaction(a.gameObject);
                if (FactionCombatRules.AreHostile(faction, af)) return true;
            }
            return false;
        }

        private void Use(HeroSkillState s, Vector3 p)
        {
            // The cooldown starts before any effect is applied, so it is spent even when the army
            // controller is absent and the effect does nothing.
            s.nextReady = Time.time + s.cooldown;
            switch (s.primary)
            {
                case HeroSkillType.Charge:
                    // Self-buff skills pass a multiplier and a second value to the faction's army;
                    // the larger ones here are 1.22 paired with 8 and 1.12 paired with 14.
                    StandingFactionArmyController.Instance?.ApplyTemporaryBattleBonus(s.faction, 1.22f, 8f);
                    s.lastUse = "Xung Phong";
                    break;
                case HeroSkillType.BreakFormation:
                    StandingFactionArmyController.Instance?.ApplyTemporaryBattleBonus(s.faction, 1.18f, 10f);
                    ApplyEnemyMoralePressure(s.faction, p, s.range, 7f);
                    s.lastUse = "Phá Trận";
                    break;
                case HeroSkillType.Rally:
                    StandingFactionArmyController.Instance?.RestoreMorale(s.faction, 12f);
                    s.lastUse = "Cổ Vũ";
                    break;
                case HeroSkillType.FireAttack:
                    ApplyEnemyMoralePressure(s.faction, p, s.range, 12f);
                    DamageEnemyAgents(s.faction, p, s.range, 8f);
                    s.lastUse = "Hỏa Công";
                    break;
                case HeroSkillType.Feint:
                    ApplyEnemyMoralePressure(s.faction, p, s.range, 8f);
                    StandingFactionArmyController.Instance?.ApplyTemporaryBattleBonus(s.faction, 1.10f, 12f);
                    s.lastUse = "Nghi Binh";
                    break;
                case HeroSkillType.Insight:
                    StandingFactionArmyController.Instance?.ApplyTemporaryBattleBonus(s.faction, 1.12f, 14f);
                    s.lastUse = "Minh Sát";
                    break;
                case HeroSkillType.Hex:
                    ApplyEnemyMoralePressure(s.faction, p, s.range, 14f);
                    s.lastUse = "Yểm Pháp";
                    break;
                case HeroSkillType.Ambush:
                    DamageEnemyAgents(s.faction, p, s.range, 10f);
                    s.lastUse = "Mai Phục";
                    break;
                case HeroSkillType.Backstab:
                    DamageEnemyAgents(s.faction, p, s.range, 14f);
                    s.lastUse = "Ám Kích";
                    break;
            }
            GameEventLog.Instance?.Add("KỸ NĂNG TƯỚNG: " + s.name + " thi triển " + s.lastUse + "!");
            RtsGameAudioFeedbackV1.PlaySkill();
            SpawnEffect(p, s.faction, s.primary);
        }

        /// <summary>
        /// Only the three listed factions can lose morale, and only when hostile to the user and
        /// when their army position lies within range plus 8, e.g. a 22 range reaches 30.
        /// </summary>
        private void ApplyEnemyMoralePressure(string faction, Vector3 p, float range, float amount)
        {
            foreach (string enemy in new string[] { "wei", "shu", "wu" })
            {
                if (enemy == faction || !FactionCombatRules.AreHostile(faction, enemy)) continue;
                // Without the army controller the position is 9999 on every axis, which fails the
                // distance check, so no morale is changed.
                Vector3 ep = StandingFactionArmyController.Instance != null ? StandingFactionArmyController.Instance.GetArmyPosition(enemy) : Vector3.one * 9999f;
                if (Vector3.Distance(ep, p) <= range + 8f)
                    StandingFactionArmyController.Instance?.ReduceMorale(enemy, amount);
            }
        }

        /// <summary>
        /// Hits only agents within range whose faction is hostile and that carry a living RtsUnit;
        /// each takes the same flat damage.
        /// </summary>
        private void DamageEnemyAgents(string faction, Vector3 p, float range, float damage)
        {
            FactionBattleAgent[] all = Object.FindObjectsByType<FactionBattleAgent>();
            foreach (FactionBattleAgent a in all)
            {
                if (a == null || Vector3.Distance(a.transform.position, p) > range) continue;
                string af = FactionCombatRules.GetFaction(a.gameObject);
                if (!FactionCombatRules.AreHostile(faction, af)) continue;
                RtsUnit u = a.GetComponent<RtsUnit>();
                if (u != null && u.IsAlive) u.TakeDamage(damage);
            }
        }

        private static void SpawnEffect(Vector3 p, string faction, HeroSkillType skill)
        {
            // Fire attacks use a flattened sphere, other skills a thin disc; both are placed
            // slightly above the point to stay visible over the ground.
            GameObject fx = GameObject.CreatePrimitive(skill == HeroSkillType.FireAttack ? PrimitiveType.Sphere : PrimitiveType.Cylinder);
            fx.name = "Hero Skill FX • " + skill.ToString();
            fx.transform.position = p + Vector3.up * 0.2f;
            fx.transform.localScale = skill == HeroSkillType.FireAttack ? new Vector3(3.5f, 0.35f, 3.5f) : new Vector3(2.4f, 0.08f, 2.4f);
            Renderer r = fx.GetComponent<Renderer>();
            if (r != null) r.material.color = FactionVisualRegistry.ColorFor(faction);
            // The collider is removed so the marker cannot block or be hit during its 0.7-second
            // life.
            Collider c = fx.GetComponent<Collider>(); if (c != null) Object.Destroy(c);
            Object.Destroy(fx, 0.7f);
        }

        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            if (!RtsUiWindowManager.IsVisible("nation_strategy", true)) return;
            // Shown only with the gameplay UI and the nation_strategy window visible; it has room
            // for four rows, taken in the table's enumeration order.
            Rect w = new Rect(Screen.width - 455f, 575f, 435f, 130f);
            GUI.Box(w, "KỸ NĂNG DANH TƯỚNG • QUÂN SƯ");
            float y = w.y + 27f;
            int n = 0;
            foreach (HeroSkillState s in states.Values)
            {
                if (n >= 4) break;
                // Remaining cooldown is floored at 0 and rounded up, so 0.2 seconds left shows as
                // 1s.
                float rem = Mathf.Max(0f, s.nextReady - Time.time);
                GUI.Label(new Rect(w.x + 12f, y, 405f, 19f), s.name + " • " + s.archetype + " • " + s.primary + " • CD " + Mathf.CeilToInt(rem) + "s");
                y += 23f; n++;
            }
        }
    }
}

/*
 * Every few seconds, each living player combat unit is classed as supplied or unsupplied, and a
 * timed buff or penalty is applied through ApplyArmyCommand. A unit is supplied when it stands
 * near a finished player Granary, Stable or TownCenter, or near a temporary point that has not
 * expired. Update runs the check when AutoSupply is on and a "field_supply" rule exists;
 * EvaluateNow runs it whatever AutoSupply says. Temporary points from RegisterTemporarySupplyPoint
 * persist between checks and are pruned at each one. Food is charged for supplied units only, and
 * counts plus LastStatus are published for display.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Quan he hau can: kho+chuong thanh tao vung cap luong. Quan trong vung duoc uu tien, quan ngoai vung bi giam suc hanh quan.
    /// </summary>
    public sealed class ArmyLogisticsController : MonoBehaviour
    {
        /// <summary>
        /// Time.time from which Update may evaluate again; it starts at 0, so the first Update with
        /// a rule evaluates at once.
        /// </summary>
        private float nextTick;
        private readonly List<TemporarySupplyPoint> temporaryPoints = new List<TemporarySupplyPoint>();

        public static ArmyLogisticsController Instance { get; private set; }
        public bool AutoSupply { get; private set; } = true;
        public int SuppliedUnits { get; private set; }
        public int UnsuppliedUnits { get; private set; }
        public int ActiveSupplyPosts { get; private set; }
        public string LastStatus { get; private set; } = "Chưa kiểm tra quân lương";

        private void Awake()
        {
            Instance = this;
            // A missing key reads as 1, so auto supply starts on.
            AutoSupply = PlayerPrefs.GetInt("RTS.Logistics.AutoSupply", 1) != 0;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
        private void Update()
        {
            var rule = ThreeKingdomsGameData.GetLogisticsRule("field_supply");
            if (!AutoSupply || rule == null) return;
            if (Time.time < nextTick) return;
            // Supply is checked at most once every 3 seconds: a rule with supplyTickSeconds 1
            // still waits 3 s between checks.
            nextTick = Time.time + Mathf.Max(3f, rule.supplyTickSeconds);
            EvaluateSupply(rule);
        }
        public void ToggleAutoSupply()
        {
            AutoSupply = !AutoSupply;
            PlayerPrefs.SetInt("RTS.Logistics.AutoSupply", AutoSupply ? 1 : 0);
            PlayerPrefs.Save();
            GameEventLog.Instance?.Add("Tự động quân lương: " + (AutoSupply ? "BẬT" : "TẮT"));
        }

        public void RegisterTemporarySupplyPoint(Vector3 position, float radius, float duration)
        {
            temporaryPoints.Add(new TemporarySupplyPoint { position = position, radius = radius, expiresAt = Time.time + duration });
            GameEventLog.Instance?.Add("TIẾP TẾ: Đoàn vận lương đã lập điểm quân lương tiền tuyến.");
        }

        public void EvaluateNow()
        {
            var rule = ThreeKingdomsGameData.GetLogisticsRule("field_supply");
            if (rule != null) EvaluateSupply(rule);
        }

        private void EvaluateSupply(LogisticsRuleDataRecord rule)
        {
            // Without a PlayerEconomy this returns before any count is reset, so the last
            // published figures stay.
            var econ = Object.FindAnyObjectByType<PlayerEconomy>();
            if (!econ) return;
            var posts = Object.FindObjectsByType<RtsBuilding>().Where(b => b && b.Team == RtsTeam.Player && b.IsAlive && !b.IsUnderConstruction && (b.Type == RtsBuildingType.Granary || b.Type == RtsBuildingType.Stable || b.Type == RtsBuildingType.TownCenter)).ToList();
            ActiveSupplyPosts = posts.Count;
            float officeMultiplier = 1f;
            var administration = CivilAdministrationController.Instance;
            if (administration != null)
            {
                var officeHero = ThreeKingdomsGameData.GetHeroByCode(administration.GetHeroCode("grain_officer"));
                // Intelligence is clamped to 0..150, so every post radius grows by 0 to 22.5%;
                // intelligence 100 gives 1 + 100 × 0.0015 = 1.15.
                if (officeHero != null) officeMultiplier = 1f + Mathf.Clamp(officeHero.intelligence, 0, 150) * 0.0015f;
            }
            var armyIds = Object.FindObjectsByType<RtsUnit>().Where(u => u && u.Exists && u.Team == RtsTeam.Player && u.IsAlive && u.Role != RtsUnitRole.None).ToList();
            // Points are dropped once Time.time reaches expiresAt, so a point with zero duration
            // never counts.
            temporaryPoints.RemoveAll(p => p.expiresAt <= Time.time);
            SuppliedUnits = UnsuppliedUnits = 0;
            foreach (var unit in armyIds)
            {
                bool inZone = false;
                foreach (var post in posts)
                {
                    // Radius is rebuilt per post: baseRadius 10 plus a granary bonus of 4, times
                    // 1.15, gives 16.1. Squared distances are compared to avoid a square root.
                    float radius = rule.baseRadius;
                    if (post.Type == RtsBuildingType.Granary) radius += rule.granaryRadiusBonus;
                    if (post.Type == RtsBuildingType.Stable) radius += rule.stableRadiusBonus;
                    radius *= officeMultiplier;
                    if ((unit.transform.position - post.transform.position).sqrMagnitude <= radius * radius)
                    {
                        inZone = true; break;
                    }
                }
                // Temporary point radii are not scaled by officeMultiplier.
                if (!inZone) inZone = temporaryPoints.Any(p => (unit.transform.position - p.position).sqrMagnitude <= p.radius * p.radius);
                if (inZone)
                {
                    SuppliedUnits++;
                    // The effect lasts one second past the rule's tick length.
                    unit.ApplyArmyCommand(rule.supplyTickSeconds + 1f, rule.suppliedDamageMultiplier, rule.suppliedArmorBonus, rule.suppliedSpeedMultiplier);
                }
                else
                {
                    UnsuppliedUnits++;
                    // Unsupplied units get no armor bonus, only the unsupplied damage and speed
                    // multipliers.
                    unit.ApplyArmyCommand(rule.supplyTickSeconds + 1f, rule.unsuppliedDamageMultiplier, 0f, rule.unsuppliedSpeedMultiplier);
                }
            }
            // Cost rounds up: 7 supplied units at 0.3 food each gives 2.1, charged as 3.
            int foodCost = Mathf.CeilToInt(SuppliedUnits * rule.foodCostPerUnit);
            if (foodCost > 0) econ.TrySpend(foodCost, 0, 0);
            LastStatus = $"Tiếp tế {SuppliedUnits} • Thiếu lương {UnsuppliedUnits} • Trạm {ActiveSupplyPosts} • Hao {foodCost} lương";
        }

        /// <summary>
        /// A front-line supply zone with a position, a radius and the Time.time at which it lapses.
        /// </summary>
        private sealed class TemporarySupplyPoint
        {
            public Vector3 position;
            public float radius;
            public float expiresAt;
        }
    }
}

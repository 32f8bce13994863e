/*
 * The player's field army is sorted into four wings around a front position, and each wing is
 * marched into a five-wide grid. A commanding hero then buffs the units nearest to it. The front
 * is a recent attack position, or else the most damaged living player gate. The rear is the player
 * TownCenter or Armory closest to that front. Update issues orders on its own while the city alarm
 * is active: once when the alarm starts, then every 15 seconds while it lasts. Cavalry is picked
 * first, then melee vanguard, then ranged rear, then everyone else as center, so no unit lands in
 * two wings.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Chi huy chien thuat theo 4 canh: tien phong, trung quan, hau quan va ky binh co dong.
    /// </summary>
    public sealed class ArmyWingCommandController : MonoBehaviour
    {
        /// <summary>
        /// Set 15 s after each completed order; Update only consults it while the alarm persists.
        /// </summary>
        private float nextOrder;
        /// <summary>
        /// Alarm state from the previous frame, used to detect the frame on which the alarm starts.
        /// </summary>
        private bool previousAlarm;
        public static ArmyWingCommandController Instance { get; private set; }
        public bool AutoWingCommand { get; private set; } = true;
        public string LastWingOrder { get; private set; } = "Chưa phân cánh quân";
        public int VanguardCount { get; private set; }
        public int CenterCount { get; private set; }
        public int RearCount { get; private set; }
        public int CavalryCount { get; private set; }

        private void Awake()
        {
            Instance = this;
            AutoWingCommand = PlayerPrefs.GetInt("RTS.ArmyWing.Auto", 1) != 0;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
        private void Update()
        {
            bool alarm = RtsBuilding.CityAlarmActive;
            // Tu dong chi cap canh khi vua vao bao dong hoac dinh ky khi bao dong dang keo dai,
            // tranh spam pathfinding va giu cam giac chu tuong dang dieu tiet mat tran.
            if (AutoWingCommand && alarm && (!previousAlarm || Time.time >= nextOrder)) IssueWingOrders();
            // Recorded even when auto command is off, so turning it on mid-alarm waits for
            // nextOrder instead of counting as a new alarm.
            previousAlarm = alarm;
        }
        public void ToggleAutoWingCommand()
        {
            AutoWingCommand = !AutoWingCommand;
            PlayerPrefs.SetInt("RTS.ArmyWing.Auto", AutoWingCommand ? 1 : 0);
            PlayerPrefs.Save();
            GameEventLog.Instance?.Add("Quân lệnh theo cánh: " + (AutoWingCommand ? "BẬT" : "TẮT"));
        }

        public int IssueWingOrders()
        {
            if (!StrategicMapController.TryGetRecentAttackPosition(out var front, 14f))
            {
                // Ordering by Health picks the most damaged gate. With no gate, nothing moves and
                // nextOrder is left unchanged.
                var gate = Object.FindObjectsByType<RtsBuilding>().Where(b => b && b.Team == RtsTeam.Player && b.IsAlive && b.Type == RtsBuildingType.Gate).OrderBy(b => b.Health).FirstOrDefault();
                if (!gate) { LastWingOrder = "Không xác định chiến tuyến"; return 0; }
                front = gate.transform.position;
            }
            var town = Object.FindObjectsByType<RtsBuilding>().Where(b => b && b.Team == RtsTeam.Player && b.IsAlive && (b.Type == RtsBuildingType.TownCenter || b.Type == RtsBuildingType.Armory)).OrderBy(b => (b.transform.position - front).sqrMagnitude).FirstOrDefault();
            // Without a town building the rear sits 8 units toward world −z, which makes the
            // facing world +z.
            var rear = town ? town.transform.position : front + Vector3.back * 8f;
            // Height is removed so the formation lies flat.
            var forward = (front - rear); forward.y = 0;
            // If rear and front are within about 0.32 units horizontally, world forward is used as
            // the facing.
            var dir = forward.sqrMagnitude > .1f ? forward.normalized : Vector3.forward;
            // Rotates dir a quarter turn clockwise seen from above: dir (0,0,1) gives right
            // (1,0,0).
            var right = new Vector3(dir.z, 0, -dir.x);
            // Wings are stacked behind the front at 3.2, 7 and 11 units; cavalry goes 7 to the
            // right and 5 back.
            var vanguardAnchor = front - dir * 3.2f;
            var centerAnchor = front - dir * 7f;
            var rearAnchor = front - dir * 11f;
            var flankAnchor = front + right * 7f - dir * 5f;

            // Garrisoned units, siege units and commanders are left out. Ordering by UnitId keeps
            // the picks the same from one order to the next.
            var army = Object.FindObjectsByType<RtsUnit>().Where(u => u && u.Exists && u.Team == RtsTeam.Player && u.IsAlive && !u.IsGarrisoned && u.Role != RtsUnitRole.None && u.Role != RtsUnitRole.Siege && !u.IsCommander).OrderBy(u => u.UnitId).ToList();
            // Only the first 8 cavalry by id join a wing; the rest are available only to the
            // center pool.
            var cavalry = army.Where(u => u.Role == RtsUnitRole.Cavalry || u.Role == RtsUnitRole.SteppeLancer).Take(8).ToList();
            var used = new HashSet<int>(cavalry.Select(u => u.UnitId));
            var vanguard = army.Where(u => !used.Contains(u.UnitId) && (u.Role == RtsUnitRole.Pikeman || u.Role == RtsUnitRole.FemalePikeman || u.Role == RtsUnitRole.RoyalGuard || u.Role == RtsUnitRole.Swordsman || u.Role == RtsUnitRole.FemaleSwordsman)).Take(10).ToList();
            foreach (var u in vanguard) used.Add(u.UnitId);
            var rangedOrRiflemen = army.Where(u => !used.Contains(u.UnitId) && (u.Role == RtsUnitRole.Archer || u.Role == RtsUnitRole.FemaleArcher || u.Role == RtsUnitRole.Crossbowman || u.Role == RtsUnitRole.LongbowRanger)).Take(10).ToList();
            foreach (var u in rangedOrRiflemen) used.Add(u.UnitId);
            // The center takes up to 10 leftovers of any role. Units beyond every cap get no move
            // order.
            var center = army.Where(u => !used.Contains(u.UnitId)).Take(10).ToList();

            MoveWing(vanguard, vanguardAnchor, right, ArmyWing.Vanguard);
            MoveWing(center, centerAnchor, right, ArmyWing.Center);
            // The ranged group forms the rear wing.
            MoveWing(rangedOrRiflemen, rearAnchor, right, ArmyWing.Rear);
            MoveWing(cavalry, flankAnchor, right, ArmyWing.MobileCavalry);
            HeroOfficeAppointmentController.Instance?.ApplyOfficeCommand(ArmyWing.Vanguard, vanguard, 16f);
            HeroOfficeAppointmentController.Instance?.ApplyOfficeCommand(ArmyWing.Center, center, 16f);
            HeroOfficeAppointmentController.Instance?.ApplyOfficeCommand(ArmyWing.Rear, rangedOrRiflemen, 16f);
            HeroOfficeAppointmentController.Instance?.ApplyOfficeCommand(ArmyWing.MobileCavalry, cavalry, 16f);

            VanguardCount = vanguard.Count; CenterCount = center.Count; RearCount = rangedOrRiflemen.Count; CavalryCount = cavalry.Count;
            int total = VanguardCount + CenterCount + RearCount + CavalryCount;
            LastWingOrder = $"Tiền {VanguardCount} • Trung {CenterCount} • Hậu {RearCount} • Kỵ {CavalryCount}";
            nextOrder = Time.time + 15f;
            if (total > 0) GameEventLog.Instance?.Add("QUÂN LỆNH BỐN CÁNH: " + LastWingOrder);
            // Commander influence covers the whole filtered army, not only the units placed in
            // wings.
            ApplyCommanderInfluence(army, front);
            return total;
        }

        /// <summary>
        /// Places units in rows of five centred on the anchor.
        /// </summary>
        private static void MoveWing(List<RtsUnit> units, Vector3 anchor, Vector3 right, ArmyWing wing)
        {
            for (int i = 0; i < units.Count; i++)
            {
                // i = 7 gives row 1, col 2: no sideways offset and 1.25 toward world −z. Columns
                // 0..4 span −2.5..2.5 along right.
                int row = i / 5, col = i % 5;
                Vector3 offset = right * ((col - 2) * 1.25f) + Vector3.back * (row * 1.25f);
                units[i].TacticalMoveTo(anchor + offset);
            }
        }

        private static void ApplyCommanderInfluence(List<RtsUnit> army, Vector3 front)
        {
            // The appointed hero is preferred; otherwise the player hero closest to the front is
            // used.
            var hero = HeroCommandCenterController.Instance != null ? HeroCommandCenterController.Instance.AppointedHero : null;
            if (!hero) hero = Object.FindObjectsByType<RtsHero>().Where(h => h && h.GetComponent<RtsUnit>() != null && h.GetComponent<RtsUnit>().Team == RtsTeam.Player).OrderBy(h => (h.transform.position - front).sqrMagnitude).FirstOrDefault();
            if (!hero) return;
            var data = ThreeKingdomsGameData.GetHeroByCode(hero.HeroCode);
            int command = data != null ? data.command : hero.Command;
            // Command 100 gives damage 1.035 and armor 1.2. Speed rises only above command 70: 1 +
            // 30 × 0.0012 = 1.036.
            float dmg = 1f + Mathf.Clamp(command, 1, 150) * .00035f;
            float armor = Mathf.Clamp(command, 1, 150) * .012f;
            float speed = 1f + Mathf.Clamp(command - 70, 0, 80) * .0012f;
            var specialties = data != null ? ThreeKingdomsGameData.GetHeroSpecialties(data.id) : new HeroUnitSpecialtyRecord[0];
            int specialtyCapacity = 0;
            // Takes the largest commandCapacityBonus found on any of the hero's specialty rows.
            foreach (var spec in specialties) specialtyCapacity = Mathf.Max(specialtyCapacity, spec.commandCapacityBonus);
            // Integer division: command 100 with a bonus of 2 gives 4 + 12 + 2 = 18, kept within
            // 4..40.
            int directAssigned = Mathf.Clamp(4 + command / 8 + specialtyCapacity, 4, 40);
            int directInfluenced = 0;
            int specialtyBoosted = 0;
            // Picks the units nearest the hero, whichever wing they are in.
            foreach (var u in army.OrderBy(u => (u.transform.position - hero.transform.position).sqrMagnitude).Take(directAssigned))
            {
                float spec = GetSpecialtyMultiplier(specialties, u.Role);
                u.AssignToHeroArmy(hero.HeroCode);
                // Specialty scales only the bonus part: spec 1.2 turns damage 1.035 into 1.042.
                u.ApplyArmyCommand(16f, 1f + (dmg - 1f) * spec, armor * spec, 1f + (speed - 1f) * spec);
                directInfluenced++;
                if (spec > 1.001f) specialtyBoosted++;
            }
            GameEventLog.Instance?.Add($"CHỦ SOÁI {hero.HeroName}: Thống soái {command} • chỉ huy {directInfluenced} quân • sở trường {specialtyBoosted} quân.");
        }

        /// <summary>
        /// Enabled rows whose specialty is "command" or matches the unit role's specialty compete,
        /// and the highest effectiveness wins. The result is clamped to 1..1.3, so it never weakens
        /// a unit.
        /// </summary>
        internal static float GetSpecialtyMultiplier(HeroUnitSpecialtyRecord[] rows, RtsUnitRole role)
        {
            string roleSpec = RoleSpecialty(role);
            float best = 1f;
            foreach (var row in rows)
            {
                if (row == null || row.enabled == 0) continue;
                if (string.Equals(row.specialty, "command", System.StringComparison.OrdinalIgnoreCase) || string.Equals(row.specialty, roleSpec, System.StringComparison.OrdinalIgnoreCase)) best = Mathf.Max(best, row.effectiveness);
            }
            return Mathf.Clamp(best, 1f, 1.30f);
        }

        /// <summary>
        /// Roles not listed here map to "command", so only rows with the "command" specialty apply
        /// to them.
        /// </summary>
        private static string RoleSpecialty(RtsUnitRole role)
        {
            if (role == RtsUnitRole.Cavalry || role == RtsUnitRole.SteppeLancer) return "cavalry";
            if (role == RtsUnitRole.Archer || role == RtsUnitRole.FemaleArcher || role == RtsUnitRole.Crossbowman || role == RtsUnitRole.LongbowRanger) return "ranged";
            if (role == RtsUnitRole.Siege) return "siege";
            if (role == RtsUnitRole.RoyalGuard || role == RtsUnitRole.Pikeman || role == RtsUnitRole.FemalePikeman || role == RtsUnitRole.Swordsman || role == RtsUnitRole.FemaleSwordsman) return "infantry";
            return "command";
        }
    }
}

/*
 * Runs automatic city defense for team 0 based on the shared alarm flag. While the alarm is on, it
 * moves idle military units into watch towers and town centers, with ranged roles first, at once
 * when the alarm rises and then every five seconds. Every 1.5 seconds it recounts walls and gates.
 * If that count drops during an alarm, it logs the loss and can send up to six garrisoned melee
 * units out, followed by a 25-second cooldown. The two auto settings are stored in PlayerPrefs.
 * ReleaseMilitaryGarrison empties all posts of military units on request.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class CityGarrisonDoctrineController : MonoBehaviour
    {
        public static CityGarrisonDoctrineController Instance { get; private set; }
        public bool AutoGarrison { get; private set; } = true;
        private bool previousAlarm;
        private float nextMobilize;
        /// <summary>
        /// The value -1 means no baseline yet, so the first audit only records the count and cannot
        /// report a loss.
        /// </summary>
        private int previousWallGateCount = -1;
        private float nextDefenseAudit;
        public bool AutoCounterSortie { get; private set; } = true;
        /// <summary>
        /// Time.time before which an automatic sortie is blocked. Only a sortie that moved at least
        /// one unit sets it.
        /// </summary>
        private float sortieCooldownUntil;
        public int LastMobilizedCount { get; private set; }

        /// <summary>
        /// Searches the scene on every read, so it is never cached.
        /// </summary>
        public int CurrentMilitaryGarrisonCount =>
            FindObjectsByType<RtsUnit>().Count(u => u != null && u.Exists && u.Team == 0 && u.IsGarrisoned && u.Role != RtsUnitRole.Worker);
        public float SortieCooldownRemaining => Mathf.Max(0f, sortieCooldownUntil - Time.time);

        private void Awake()
        {
            Instance = this;
            // A missing key reads as 1, so both features start on.
            AutoGarrison = PlayerPrefs.GetInt("RTS.CityDefense.AutoGarrison", 1) != 0;
            AutoCounterSortie = PlayerPrefs.GetInt("RTS.CityDefense.AutoCounterSortie", 1) != 0;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            bool alarm = RtsBuilding.CityAlarmActive;
            bool transition = alarm && !previousAlarm;
            // A rising edge mobilizes even if nextMobilize is still ahead. After that, it repeats
            // every five seconds for as long as the alarm holds.
            if (AutoGarrison && alarm && (transition || Time.time >= nextMobilize))
            {
                MobilizeGarrison();
                nextMobilize = Time.time + 5f;
            }
            previousAlarm = alarm;

            // The audit also runs outside an alarm, so the baseline keeps tracking rebuilt or lost
            // sections even though losses are reported only during an alarm.
            if (Time.time >= nextDefenseAudit)
            {
                nextDefenseAudit = Time.time + 1.5f;
                AuditWallBreach(alarm);
            }
        }

        private void AuditWallBreach(bool alarm)
        {
            int count = FindObjectsByType<RtsBuilding>().Count(b => b != null && b.Team == 0 && b.IsAlive &&
                !b.IsUnderConstruction && (b.Type == RtsBuildingType.Wall || b.Type == RtsBuildingType.Gate));
            // A count going from 12 to 11 counts as a loss, while a rise from rebuilding never
            // does.
            bool wallLoss = previousWallGateCount >= 0 && count < previousWallGateCount;
            if (wallLoss && alarm)
            {
                GameEventLog.Instance?.Add("PHÁ THÀNH: Một đoạn tường/cổng đã thất thủ.");
                if (AutoCounterSortie && Time.time >= sortieCooldownUntil) CounterSortie();
            }
            previousWallGateCount = count;
        }

        public void ToggleAutoCounterSortie()
        {
            AutoCounterSortie = !AutoCounterSortie;
            PlayerPrefs.SetInt("RTS.CityDefense.AutoCounterSortie", AutoCounterSortie ? 1 : 0);
            PlayerPrefs.Save();
            GameEventLog.Instance?.Add("Tự phản kích khi phá thành: " + (AutoCounterSortie ? "BẬT" : "TẮT"));
        }

        public int CounterSortie()
        {
            // Manual calls also do nothing outside an alarm.
            if (!RtsBuilding.CityAlarmActive) return 0;
            int sorties = 0;
            var posts = FindObjectsByType<RtsBuilding>().Where(b => b != null && b.Team == 0 && b.IsAlive &&
                b.GarrisonedCount > 0).ToArray();
            foreach (var post in posts)
            {
                // Only melee units leave: workers and the four ranged roles stay inside. Take(6 -
                // sorties) holds the total across all posts to six.
                var units = FindObjectsByType<RtsUnit>().Where(u => u != null && u.Exists && u.IsGarrisoned &&
                    u.GarrisonHost == post && u.Role != RtsUnitRole.Worker && u.Role != RtsUnitRole.Archer &&
                    u.Role != RtsUnitRole.FemaleArcher && u.Role != RtsUnitRole.Crossbowman && u.Role != RtsUnitRole.LongbowRanger)
                    .Take(6 - sorties).ToArray();
                foreach (var u in units)
                {
                    // Each unit is placed 137.5 degrees further around the post at radius 4.2.
                    // Units 0, 1 and 2 land at 0, 137.5 and 275 degrees, so exits rarely overlap.
                    float a = sorties * 137.5f * Mathf.Deg2Rad;
                    Vector3 exit = post.transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 4.2f;
                    u.ExitGarrison(exit);
                    sorties++;
                    if (sorties >= 6) break;
                }
                if (sorties >= 6) break;
            }
            if (sorties > 0)
            {
                // The cooldown starts only when someone left, so an empty attempt does not block
                // the next breach.
                sortieCooldownUntil = Time.time + 25f;
                GameEventLog.Instance?.Add($"PHẢN KÍCH: {sorties} quân cận chiến xuất thành giữ lỗ thủng.");
            }
            return sorties;
        }
        public void ToggleAutoGarrison()
        {
            AutoGarrison = !AutoGarrison;
            PlayerPrefs.SetInt("RTS.CityDefense.AutoGarrison", AutoGarrison ? 1 : 0);
            PlayerPrefs.Save();
            GameEventLog.Instance?.Add("Tự động trú phòng: " + (AutoGarrison ? "BẬT" : "TẮT"));
        }
        public int MobilizeGarrison()
        {
            // Candidate posts are living, garrisonable team 0 watch towers and town centers.
            // Towers come first, then the emptiest.
            var posts = FindObjectsByType<RtsBuilding>()
                .Where(b => b != null && b.Team == 0 && b.IsAlive && b.CanGarrison)
                .Where(b => b.Type == RtsBuildingType.WatchTower || b.Type == RtsBuildingType.TownCenter)
                .OrderByDescending(b => b.Type == RtsBuildingType.WatchTower)
                .ThenBy(b => b.GarrisonedCount).ToList();
            if (posts.Count == 0) { LastMobilizedCount = 0; return 0; }
            // Candidates are free, living military units other than siege. They are sorted by role
            // priority, and ties go to the unit closest to any post.
            var units = FindObjectsByType<RtsUnit>()
                .Where(u => u != null && u.Exists && u.Team == 0 && u.IsAlive && !u.IsGarrisoned &&
                            u.Role != RtsUnitRole.Worker && u.Role != RtsUnitRole.Siege)
                .OrderByDescending(u => GarrisonPriority(u.Role))
                .ThenBy(u => posts.Min(p => (u.transform.position - p.transform.position).sqrMagnitude)).ToList();
            int moved = 0;
            foreach (var unit in units)
            {
                // The best post is chosen again for each unit, after earlier units have entered:
                // accepting towers first, then the nearest.
                var post = posts.Where(p => p.CanAcceptGarrison(unit))
                    .OrderByDescending(p => p.Type == RtsBuildingType.WatchTower)
                    .ThenBy(p => (unit.transform.position - p.transform.position).sqrMagnitude).FirstOrDefault();
                // The first unit that no post accepts ends the loop, and lower-priority units
                // after it are not tried.
                if (post == null) break;
                if (unit.EnterGarrison(post)) moved++;
            }
            LastMobilizedCount = moved;
            if (moved > 0) GameEventLog.Instance?.Add($"TRÚ PHÒNG: {moved} quân vào Tiễn Tháp/Phủ Thành.");
            return moved;
        }

        /// <summary>
        /// This has no alarm check and no cap: every non-worker in every living team 0 post leaves,
        /// at radius 3.8.
        /// </summary>
        public int ReleaseMilitaryGarrison()
        {
            int released = 0;
            var posts = FindObjectsByType<RtsBuilding>()
                .Where(b => b != null && b.Team == 0 && b.IsAlive && b.GarrisonedCount > 0).ToArray();
            foreach (var post in posts)
            {
                var units = FindObjectsByType<RtsUnit>().Where(u => u != null && u.Exists && u.IsGarrisoned &&
                    u.GarrisonHost == post && u.Role != RtsUnitRole.Worker).ToArray();
                foreach (var u in units)
                {
                    // The angle uses the running total, so the spread continues across posts
                    // instead of restarting at zero for each.
                    float a = released * 137.5f * Mathf.Deg2Rad;
                    Vector3 exit = post.transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 3.8f;
                    u.ExitGarrison(exit);
                    released++;
                }
            }
            if (released > 0) GameEventLog.Instance?.Add($"Xuất thành {released} quân trú phòng.");
            return released;
        }

        /// <summary>
        /// A higher value enters first. For example, an archer (90) is placed before a pikeman
        /// (55), and any unlisted role gets 25.
        /// </summary>
        private static int GarrisonPriority(RtsUnitRole role)
        {
            if (role == RtsUnitRole.LongbowRanger) return 100;
            if (role == RtsUnitRole.Crossbowman) return 95;
            if (role == RtsUnitRole.Archer || role == RtsUnitRole.FemaleArcher) return 90;
            if (role == RtsUnitRole.RoyalGuard) return 65;
            if (role == RtsUnitRole.Pikeman || role == RtsUnitRole.FemalePikeman) return 55;
            if (role == RtsUnitRole.Swordsman || role == RtsUnitRole.FemaleSwordsman) return 50;
            return 25;
        }
    }
}

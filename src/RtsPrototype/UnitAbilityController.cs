/*
 * Handles three player abilities (an arrow volley, a battle cry and a town bell) triggered by F6,
 * F7 and Shift+B in Update; battle cry and bell can also be triggered through the HUD wrapper
 * methods. Each cast checks its own ready timestamp, validates the selection or buildings, applies
 * the effect, pushes that timestamp ahead by its cooldown and writes the outcome into Status,
 * which is also sent to the event log on success. Initialize must supply the selection controller
 * and camera before F6 or F7 is pressed, because those paths read both.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class UnitAbilityController : MonoBehaviour
    {
        private RtsSelectionController selection;
        private Camera worldCamera;
        /// <summary>
        /// Each ready time is an absolute Time.time value; the default of zero means every ability
        /// is castable from the start.
        /// </summary>
        private float volleyReadyTime;
        private float battleCryReadyTime;
        private float townBellReadyTime;

        public string Status { get; private set; } = "Abilities ready";
        /// <summary>
        /// Rounds the remaining seconds up and floors at zero: 4.2 s left shows 5, and an elapsed
        /// timer gives a negative difference that shows 0.
        /// </summary>
        public int VolleyCooldown => Mathf.Max(0, Mathf.CeilToInt(volleyReadyTime - Time.time));
        public int BattleCryCooldown => Mathf.Max(0, Mathf.CeilToInt(battleCryReadyTime - Time.time));
        public int TownBellCooldown => Mathf.Max(0, Mathf.CeilToInt(townBellReadyTime - Time.time));

        /// <summary>
        /// Uses the same role list as CastBattleCry, so a role added in one place must be added in
        /// the other or the HUD state and the cast disagree.
        /// </summary>
        public bool CanCastBattleCry => BattleCryCooldown <= 0 && selection != null && selection.SelectedUnits.Any(unit =>
            unit != null && unit.IsAlive && unit.Team == RtsTeam.Player &&
            (unit.Role == RtsUnitRole.Swordsman || unit.Role == RtsUnitRole.FemaleSwordsman || unit.Role == RtsUnitRole.Cavalry ||
             unit.Role == RtsUnitRole.RoyalGuard || unit.Role == RtsUnitRole.IronJuggernaut || unit.Role == RtsUnitRole.SteppeLancer));

        /// <summary>
        /// Scans every RtsBuilding in the scene on each read, so it is true whenever any living
        /// player Town Center exists and the cooldown has run out.
        /// </summary>
        public bool CanRingTownBell => TownBellCooldown <= 0 && Object.FindObjectsByType<RtsBuilding>().Any(building =>
            building.Team == RtsTeam.Player && building.Type == RtsBuildingType.TownCenter && building.IsAlive);

        public void Initialize(RtsSelectionController selectionController, Camera cameraToUse)
        {
            selection = selectionController;
            worldCamera = cameraToUse;
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F6))
                CastVolley();
            if (Input.GetKeyDown(KeyCode.F7))
                CastBattleCry();
            // Either shift key must already be held at the moment B goes down.
            if (Input.GetKeyDown(KeyCode.B) && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
                RingTownBell();
        }

        private void CastVolley()
        {
            // A failed check returns before the timer is touched, so only successful casts start
            // the 20 s cooldown.
            if (Time.time < volleyReadyTime)
            {
                Status = $"Volley cooldown: {VolleyCooldown}s";
                return;
            }

            // Counts only living player archers in the selection; this count scales the damage
            // below.
            var archers = selection.SelectedUnits.Count(unit =>
                unit != null && unit.IsAlive && unit.Team == RtsTeam.Player &&
                (unit.Role == RtsUnitRole.Archer || unit.Role == RtsUnitRole.FemaleArcher));
            if (archers == 0)
            {
                Status = "Select at least one Archer for Volley";
                return;
            }

            // Targets whatever collider the mouse ray hits within 500 units; a miss cancels the
            // cast without starting the cooldown.
            var ray = worldCamera.ScreenPointToRay(Input.mousePosition);
            if (!Physics.Raycast(ray, out var hit, 500f))
            {
                Status = "Volley target is invalid";
                return;
            }

            // Damage grows by 5 per archer from a base of 20 and caps at 60: 3 archers give 35,
            // and 8 or more give 60.
            var damage = Mathf.Min(60f, 20f + archers * 5f);
            var hitCount = 0;
            foreach (var unit in Object.FindObjectsByType<RtsUnit>())
            {
                // Every living unit not on the player team is a candidate, whatever its team.
                if (!unit.IsAlive || unit.Team == RtsTeam.Player)
                    continue;
                // 25 is a squared distance, so the blast radius is 5 units, measured in 3D
                // including height.
                if ((unit.transform.position - hit.point).sqrMagnitude > 25f)
                    continue;

                unit.TakeDamage(damage);
                hitCount++;
            }

            // The cooldown starts even when hitCount is 0, because the target point itself was
            // valid.
            volleyReadyTime = Time.time + 20f;
            RtsBootstrap.Instance?.ShowAttackMarker(hit.point);
            SpriteCombatVfx.Create(hit.point + Vector3.up * 2.5f, CombatSpriteEffect.ArrowVolley, 7f, 1.15f);
            Status = $"Arrow Volley hit {hitCount} enemies";
            GameEventLog.Instance?.Add(Status);
        }

        private void CastBattleCry()
        {
            if (Time.time < battleCryReadyTime)
            {
                Status = $"Battle Cry cooldown: {BattleCryCooldown}s";
                return;
            }

            var candidates = selection.SelectedUnits.Where(unit =>
                unit != null && unit.IsAlive && unit.Team == RtsTeam.Player &&
                (unit.Role == RtsUnitRole.Swordsman || unit.Role == RtsUnitRole.FemaleSwordsman || unit.Role == RtsUnitRole.Cavalry ||
                 unit.Role == RtsUnitRole.RoyalGuard || unit.Role == RtsUnitRole.IronJuggernaut || unit.Role == RtsUnitRole.SteppeLancer)).ToArray();
            if (candidates.Length == 0)
            {
                Status = "Select Swordsmen or Cavalry for Battle Cry";
                return;
            }

            foreach (var unit in candidates)
                unit.ApplyBattleCry(10f, 1.35f);
            // The effect is centred on the average position of the boosted units.
            var center = candidates.Aggregate(Vector3.zero, (sum, unit) => sum + unit.transform.position) / candidates.Length;
            SpriteCombatVfx.Create(center + Vector3.up * 0.25f, CombatSpriteEffect.BattleCry, 5f, 1.2f);
            battleCryReadyTime = Time.time + 25f;
            Status = $"Battle Cry boosts {candidates.Length} units for 10s";
            GameEventLog.Instance?.Add(Status);
        }

        public void CastBattleCryFromHud() => CastBattleCry();

        private void RingTownBell()
        {
            if (Time.time < townBellReadyTime)
            {
                Status = $"Town Bell cooldown: {TownBellCooldown}s";
                return;
            }

            // Takes the first matching Town Center the scan returns, so scan order decides which
            // one is used when several exist.
            var center = Object.FindObjectsByType<RtsBuilding>().FirstOrDefault(building =>
                building.Team == RtsTeam.Player && building.Type == RtsBuildingType.TownCenter && building.IsAlive);
            if (center == null)
            {
                Status = "Town Center is unavailable";
                return;
            }

            // Recalls every living player worker in the scene, not only the selection; the count
            // may be zero, and the cooldown still starts.
            var workers = Object.FindObjectsByType<RtsUnit>()
                .Where(unit => unit.Team == RtsTeam.Player && unit.Role == RtsUnitRole.Worker && unit.IsAlive)
                .ToArray();
            // Grid slots start 5 units behind the Town Center on the world -z side at 1.2 spacing,
            // and slots are paired with workers by index.
            var positions = FormationPlanner.CreateGrid(center.transform.position + Vector3.back * 5f, workers.Length, 1.2f, Vector3.back);
            for (var index = 0; index < workers.Length; index++)
                workers[index].ApplyTownBell(15f, 6f, positions[index]);
            townBellReadyTime = Time.time + 60f;
            Status = $"Town Bell: {workers.Length} workers gain armor and retreat for 15s";
            GameEventLog.Instance?.Add(Status);
        }

        public void RingTownBellFromHud() => RingTownBell();
    }
}

/*
 * Keeps one army grain pool per side and drains it every five seconds according to the living
 * combat units on the field. Update drives the consumption ticks and a repeating starvation
 * warning. GetStarvationFactor turns the remaining grain into a combat multiplier, and AddGrain
 * refills a pool up to a cap. A small panel shows the player's grain while the nation strategy
 * window is open.
 */
using UnityEngine;
namespace RtsPrototype
{
    public sealed class ArmyGrainController : MonoBehaviour
    {
        public static ArmyGrainController Instance { get; private set; }
        /// <summary>
        /// Time.time of the next consumption tick; because it starts at 0, the first tick runs on
        /// the first Update.
        /// </summary>
        private float nextConsume;
        /// <summary>
        /// Limits the starvation warning to one every 15 seconds while the player's grain stays at
        /// zero.
        /// </summary>
        private float nextWarning;

        public float PlayerArmyGrain { get; private set; } = 3200f;
        public float EnemyArmyGrain { get; private set; } = 3200f;
        public bool PlayerStarving => PlayerArmyGrain <= 0f;
        private void Awake()
        {
            Instance = this;
        }
        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
        private void Update()
        {
            if (Time.time >= nextConsume)
            {
                nextConsume = Time.time + 5f;
                ConsumeArmyGrain(RtsTeam.Player);
                ConsumeArmyGrain(RtsTeam.Enemy);
            }
            if (PlayerStarving && Time.time >= nextWarning)
            {
                nextWarning = Time.time + 15f;
                GameEventLog.Instance?.Add("ĐÓI QUÂN: quân lương đã cạn! Sĩ khí và chiến lực đang suy giảm mạnh.");
            }
        }
        private void ConsumeArmyGrain(RtsTeam team)
        {
            var consumption = 0f;
            // Each tick scans all RtsUnit objects once per team, and dead units and workers eat
            // nothing. For example, 10 units costing 1, 4 cavalry and 1 siege unit use 19.7 per
            // tick, so 3200 grain lasts about 163 ticks, roughly 815 seconds.
            foreach (var unit in FindObjectsByType<RtsUnit>())
            {
                if (unit == null || !unit.IsAlive || unit.Team != team || unit.Role == RtsUnitRole.Worker)
                {
                    continue;
                }

                consumption += RoleConsumption(unit.Role);
                var hero = unit.GetComponent<RtsHero>();
                if (hero != null && string.Equals(hero.CharacterClass, "quan_su", System.StringComparison.OrdinalIgnoreCase))
                {
                    // A quan_su hero still pays its own role's cost, but trims 0.12 off the team
                    // total.
                    consumption -= 0.12f;
                }
            }
            // Stops a team with many quan_su heroes from gaining grain on a tick.
            consumption = Mathf.Max(0f, consumption);
            // Any team other than Player draws from the enemy pool.
            if (team == RtsTeam.Player)
            {
                PlayerArmyGrain = Mathf.Max(0f, PlayerArmyGrain - consumption);
            }
            else
            {
                EnemyArmyGrain = Mathf.Max(0f, EnemyArmyGrain - consumption);
            }
        }
        private static float RoleConsumption(RtsUnitRole role)
        {
            return role == RtsUnitRole.Cavalry || role == RtsUnitRole.SteppeLancer ? 2f :
                role == RtsUnitRole.Siege || role == RtsUnitRole.IronJuggernaut ? 1.7f :
                role == RtsUnitRole.RoyalGuard ? 1.3f : 1f;
        }
        public float GetStarvationFactor(RtsTeam team)
        {
            var value = team == RtsTeam.Player ? PlayerArmyGrain : EnemyArmyGrain;
            if (value <= 0f)
            {
                return .68f;
            }

            // Below 500 grain the factor is .84, and at zero it is .68.
            return value < 500f ? .84f : 1f;
        }
        /// <summary>
        /// Negative amounts count as 0, so this only adds, and both pools are capped at 6000.
        /// </summary>
        public void AddGrain(RtsTeam team, float amount) { if (team == RtsTeam.Player) PlayerArmyGrain = Mathf.Min(6000, PlayerArmyGrain + Mathf.Max(0, amount)); else EnemyArmyGrain = Mathf.Min(6000, EnemyArmyGrain + Mathf.Max(0, amount)); }

        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible || !RtsUiWindowManager.IsVisible("nation_strategy", true))
                return;

            GUI.Box(new Rect(Screen.width - 250f, 380f, 230f, 64f), "QUÂN LƯƠNG");
            GUI.Label(new Rect(Screen.width - 238f, 406f, 210f, 20f),
                "Lương quân ta: " + Mathf.CeilToInt(PlayerArmyGrain));
            GUI.Label(new Rect(Screen.width - 238f, 424f, 210f, 20f),
                PlayerStarving ? "⚠ ĐÓI QUÂN" : "Trạng thái: đủ lương");
        }
    }
}

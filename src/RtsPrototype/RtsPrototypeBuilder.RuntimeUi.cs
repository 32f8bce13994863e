/*
 * Defines per-unit stat assets, resolves unit costs and required ages, and runs a self-starting
 * guard over the player's units. Cost and age lookups try the game-data record first, then
 * faction-unique content, then built-in per-role values. The guard creates itself after the first
 * scene load and survives later loads. While gameplay UI is visible it checks player units every
 * 2.5 unscaled seconds, warns when the living count falls, and moves units whose agent stays off
 * the NavMesh onto the nearest valid point.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    [CreateAssetMenu(fileName = "UnitData", menuName = "RTS/Unit Data")]
    public sealed class RtsUnitData : ScriptableObject
    {
        public RtsUnitRole role;

        [Min(1f)] public float maxHealth = 100f;
        [Min(0.1f)] public float moveSpeed = 5f;
        [Min(0.1f)] public float stoppingDistance = 0.15f;
        [Min(0.1f)] public float selectionRadius = 0.65f;
        [Min(0.1f)] public float attackDamage = 16f;
        [Min(0.1f)] public float attackRange = 1.6f;
        [Min(0.1f)] public float attackCooldown = 1.0f;
        [Min(0f)] public float armor = 0f;
        [Min(1f)] public float aggroRange = 14f;
        public bool usesProjectile;
        [Min(1f)] public float projectileSpeed = 12f;
    }

    public static class RtsUnitEconomyRules
    {
        public static void GetCost(RtsUnitRole role, out int food, out int wood, out int gold)
        {
            // Data-driven costs first.
            var record = ThreeKingdomsGameData.GetUnit(role);
            if (record != null)
            {
                food = record.foodCost;
                wood = record.woodCost;
                gold = record.goldCost;
                return;
            }

            if (FactionUniqueContent.IsUniqueRole(role))
            {
                FactionUniqueContent.GetCost(role, out food, out wood, out gold);
                return;
            }

            switch (role)
            {
                case RtsUnitRole.Worker: food = 50; wood = 0; gold = 0; return;
                case RtsUnitRole.FemaleArcher: food = 40; wood = 30; gold = 30; return;
                case RtsUnitRole.Archer: food = 40; wood = 30; gold = 30; return;
                case RtsUnitRole.Cavalry: food = 80; wood = 0; gold = 60; return;
                case RtsUnitRole.Scout: food = 40; wood = 0; gold = 20; return;
                case RtsUnitRole.Healer: food = 60; wood = 0; gold = 50; return;
                case RtsUnitRole.FemalePikeman: food = 60; wood = 30; gold = 20; return;
                case RtsUnitRole.Pikeman: food = 60; wood = 30; gold = 20; return;
                case RtsUnitRole.Crossbowman: food = 50; wood = 40; gold = 40; return;
                case RtsUnitRole.Siege: food = 0; wood = 100; gold = 100; return;
                // Roles without a built-in case get 50 food and 20 gold.
                default: food = 50; wood = 0; gold = 20; return;
            }
        }

        public static int GetRequiredAge(RtsUnitRole role)
        {
            var record = ThreeKingdomsGameData.GetUnit(role);
            // A data record with requiredAge 0 or below still yields age 1.
            if (record != null) return Mathf.Max(1, record.requiredAge);
            if (FactionUniqueContent.IsUniqueRole(role)) return FactionUniqueContent.GetRequiredAge(role);
            // Built-in fallback: pikemen need age 2, crossbowmen and siege need age 3, and all
            // other roles need age 1.
            switch (role)
            {
                case RtsUnitRole.FemalePikeman: case RtsUnitRole.Pikeman: return 2;
                case RtsUnitRole.Crossbowman: case RtsUnitRole.Siege: return 3;
                default: return 1;
            }
        }
    }
    /// <summary>
    /// Late runtime safety net for player units. It periodically checks active units,
    /// warns when the alive count drops, and moves units whose enabled NavMesh agent
    /// stayed off the NavMesh for more than a short grace period.
    /// </summary>
    public sealed class RtsUnitIntegrityGuardV17 : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time at which each unit was first seen off the NavMesh; a unit is removed when
        /// it returns to the mesh or is handled.
        /// </summary>
        private readonly Dictionary<RtsUnit, float> offMeshSince = new Dictionary<RtsUnit, float>();
        private float nextProbe;
        /// <summary>
        /// Set to -1 so the first probe only records a baseline and never warns.
        /// </summary>
        private int lastAlive = -1;
        /// <summary>
        /// Holds the time of the last drop warning, so warnings are at least 1.5 seconds apart.
        /// </summary>
        private float lastDropWarningV25;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Skips creation if a guard already exists, so only one instance is made.
            if (FindAnyObjectByType<RtsUnitIntegrityGuardV17>() != null) return;
            var go = new GameObject("RTS Unit Integrity Guard V17");
            DontDestroyOnLoad(go);
            go.AddComponent<RtsUnitIntegrityGuardV17>();
        }

        private void Update()
        {
            // Uses unscaled time, so probes continue while timeScale is zero.
            if (!RtsGameplayUiGate.Visible || Time.unscaledTime < nextProbe) return;
            nextProbe = Time.unscaledTime + 2.5f;

            var units = FindObjectsByType<RtsUnit>(FindObjectsInactive.Include)
                .Where(u => u != null && u.Team == RtsTeam.Player && u.IsAlive)
                .ToArray();
            int alive = units.Length;
            // For example, going from 12 to 10 living units between probes logs "12->10".
            if (lastAlive >= 0 && alive < lastAlive && Time.unscaledTime - lastDropWarningV25 > 1.5f)
            {
                lastDropWarningV25 = Time.unscaledTime;
                Debug.LogWarning($"[UnitIntegrity V25] PLAYER ALIVE COUNT DROP • {lastAlive}->{alive} • verify combat/death vs unexpected disappearance");
            }
            lastAlive = alive;
            foreach (var u in units)
            {
                // Inactive units are found by the query but skipped here, and any off-mesh record
                // they had is dropped.
                if (u == null || !u.gameObject.activeInHierarchy) { offMeshSince.Remove(u); continue; }
                var agent = u.GetComponent<UnityEngine.AI.NavMeshAgent>();
                if (agent == null || !agent.enabled)
                {
                    continue;
                }

                if (agent.isOnNavMesh) { offMeshSince.Remove(u); continue; }
                // The first off-mesh sighting only starts the timer, and recovery waits for a
                // later probe.
                if (!offMeshSince.TryGetValue(u, out float since)) { offMeshSince[u] = Time.unscaledTime; continue; }
                // Because probes are 2.5 seconds apart, a unit first seen off the mesh at t=10 is
                // moved at the t=12.5 probe.
                if (Time.unscaledTime - since < 2f) continue;

                // Searches up to 18 units away for the closest NavMesh point in any area.
                if (UnityEngine.AI.NavMesh.SamplePosition(u.transform.position, out var hit, 18f, UnityEngine.AI.NavMesh.AllAreas))
                {
                    u.TeleportForRegion(hit.position);
                    Debug.LogWarning($"[UnitIntegrity V17] RECOVERED ACTIVE OFFMESH • {u.name} • role={u.Role} • {hit.position}");
                    GameEventLog.Instance?.Add("Recovered unit from invalid NavMesh: " + u.name);
                }
                // The record is cleared even when no point was found, so the wait starts again on
                // the next probe.
                offMeshSince.Remove(u);
            }

            // Drop records for destroyed units.
            foreach (var dead in offMeshSince.Keys.Where(k => k == null || !k.IsAlive).ToList()) offMeshSince.Remove(dead);
        }
    }
}

/*
 * Wraps the faction rules into three things: an attack check, a nearest-hostile search and a
 * guarded damage call for units. The attack check, search and damage call reject null or self
 * targets before deferring to FactionCombatRules.
 */
using UnityEngine;

namespace RtsPrototype
{
    // Combat bridge. Provides local faction-safe combat targeting/damage.
    // No Unity physics LayerMask is used.
    public static class MultiFactionCombatBridge
    {
        public static bool CanAttack(GameObject attacker, GameObject target)
        {
            if (attacker == null || target == null || attacker == target) return false;
            return FactionCombatRules.CanDamage(attacker, target);
        }

        public static RtsUnit FindNearestHostileUnit(GameObject seeker, float radius)
        {
            if (seeker == null) return null;
            Vector3 origin = seeker.transform.position;
            // The search compares squared distances against radius squared. Because the test is
            // strictly less-than, a unit exactly at the radius is excluded: with radius 10, a
            // squared distance of 99 is accepted but 100 is not.
            float best = radius * radius;
            RtsUnit result = null;
            // Every call scans all RtsUnit objects in the scene.
            var units = Object.FindObjectsByType<RtsUnit>();
            for (int i = 0; i < units.Length; i++)
            {
                var u = units[i];
                if (u == null || !u.IsAlive || u.gameObject == seeker) continue;
                if (!CanAttack(seeker, u.gameObject)) continue;
                float d = (u.transform.position - origin).sqrMagnitude;
                if (d < best) { best = d; result = u; }
            }
            return result;
        }

        public static bool TryDamage(GameObject attacker, RtsUnit target, float damage)
        {
            if (attacker == null || target == null || !target.IsAlive) return false;
            if (!CanAttack(attacker, target.gameObject)) return false;
            // Negative damage is clamped to zero, and the method still returns true once the
            // checks pass.
            target.TakeDamage(Mathf.Max(0f, damage));
            return true;
        }

        public static string DescribeRelation(GameObject a, GameObject b)
        {
            string af = FactionCombatRules.GetFaction(a);
            string bf = FactionCombatRules.GetFaction(b);
            // Same faction is tested first, then non-hostility; any remaining pair gets the last
            // label.
            if (af == bf) return "Cùng phe";
            if (!FactionCombatRules.AreHostile(af, bf)) return "Không giao chiến";
            return "Thù địch";
        }
    }
}

/*
 * Moves this object toward the nearest hostile unit found through MultiFactionCombatBridge and
 * damages it on a cooldown once within attack range. The target is kept between searches and
 * replaced only when it is gone, dead or no longer attackable.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class FactionBattleAgent : MonoBehaviour
    {
        public float SearchRadius = 18f;
        public float AttackRange = 2.2f;
        public float Damage = 7f;
        public float AttackCooldown = 0.9f;
        public float MoveSpeed = 3.4f;

        float nextAttack;
        float nextSearch;
        RtsUnit target;

        void Update()
        {
            if (Time.time >= nextSearch)
            {
                // Searches run at most every 0.45 seconds, so an invalid target can persist that
                // long before replacement.
                nextSearch = Time.time + 0.45f;
                if (target == null || !target.IsAlive || !MultiFactionCombatBridge.CanAttack(gameObject, target.gameObject))
                {
                    target = MultiFactionCombatBridge.FindNearestHostileUnit(gameObject, SearchRadius);
                }
            }

            if (target == null)
            {
                return;
            }

            Vector3 delta = target.transform.position - transform.position;
            // Distance is measured on the ground plane, ignoring height.
            delta.y = 0f;
            if (delta.sqrMagnitude > AttackRange * AttackRange)
            {
                // Avoids normalizing a near-zero vector, which matters only when AttackRange is
                // below 0.1.
                if (delta.sqrMagnitude > 0.01f)
                {
                    transform.position += delta.normalized * MoveSpeed * Time.deltaTime;
                }
                return;
            }

            if (Time.time >= nextAttack)
            {
                // The cooldown starts when a hit is attempted, whatever TryDamage does.
                nextAttack = Time.time + AttackCooldown;
                MultiFactionCombatBridge.TryDamage(gameObject, target, Damage);
            }
        }
    }
}

/*
 * Tracks how much damage in-flight projectiles are expected to deal to each combat target, so
 * callers can see the pending damage on a target. Entries are grouped by the target's CombatId in
 * one static dictionary shared by all callers. Reserve adds an entry with an expiry time. Release
 * removes one entry whose amount matches. Expired entries are dropped lazily whenever a target is
 * queried, reserved or released, and a target's list is removed once it is empty.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public static class ProjectileReservationTracker
    {
        /// <summary>
        /// A single pending hit: its expected damage and the Time.time at which it stops counting.
        /// </summary>
        private sealed class Reservation
        {
            public float damage;
            public float expiresAt;
        }

        private static readonly Dictionary<int, List<Reservation>> Reservations = new();

        public static float GetReservedDamage(ICombatTarget target)
        {
            if (target == null)
            {
                return 0f;
            }

            // Expired entries are pruned first, so the total counts only live ones; for example,
            // entries of 10 and 5 with the 5 expired sum to 10.
            Cleanup(target.CombatId);
            if (!Reservations.TryGetValue(target.CombatId, out var list))
            {
                return 0f;
            }

            float total = 0f;
            foreach (var reservation in list)
            {
                total += reservation.damage;
            }
            return total;
        }

        public static void Reserve(ICombatTarget target, float expectedDamage, float lifetime = 3f)
        {
            // Zero or negative damage is ignored, so every stored entry is positive.
            if (target == null || expectedDamage <= 0f)
            {
                return;
            }

            Cleanup(target.CombatId);
            if (!Reservations.TryGetValue(target.CombatId, out var list))
            {
                list = new List<Reservation>();
                Reservations[target.CombatId] = list;
            }

            // Lifetime is clamped to at least 0.25 s, so a lifetime of 0 still keeps the entry
            // until Time.time + 0.25.
            list.Add(new Reservation
            {
                damage = expectedDamage,
                expiresAt = Time.time + Mathf.Max(0.25f, lifetime)
            });
        }

        public static void Release(ICombatTarget target, float expectedDamage)
        {
            if (target == null)
            {
                return;
            }

            if (!Reservations.TryGetValue(target.CombatId, out var list))
            {
                return;
            }

            Cleanup(target.CombatId);
            for (int i = 0; i < list.Count; i++)
            {
                // Entries are matched by amount, not identity: the first entry within 0.05 of
                // expectedDamage is removed, so releasing 9.97 removes a stored 10, and with no
                // match nothing is removed.
                if (Mathf.Abs(list[i].damage - expectedDamage) <= 0.05f)
                {
                    list.RemoveAt(i);
                    break;
                }
            }

            if (list.Count == 0)
            {
                Reservations.Remove(target.CombatId);
            }
        }

        private static void Cleanup(int combatId)
        {
            if (!Reservations.TryGetValue(combatId, out var list))
            {
                return;
            }

            // An entry whose expiry equals the current time already counts as expired.
            list.RemoveAll(reservation => reservation.expiresAt <= Time.time);
            if (list.Count == 0)
            {
                Reservations.Remove(combatId);
            }
        }
    }
}

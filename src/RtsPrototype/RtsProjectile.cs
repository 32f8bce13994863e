using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// A shot in flight: it homes on its target at a fixed speed and, on arrival, deals its damage
    /// the way a melee hit does (CombatBalance.ResolveDamage, then the building or target
    /// TakeDamage), then destroys its own GameObject. Kill experience goes to the shooter when
    /// one is given; tower shots pass none.
    /// </summary>
    public sealed class RtsProjectile : MonoBehaviour
    {
        /// <summary>
        /// A shot that has not arrived after this many seconds is dropped, so one chasing a target
        /// it can never reach does not live forever.
        /// </summary>
        const float MaxFlightSeconds = 6f;
        /// <summary>
        /// Height above the target's combat position that the shot aims at, the height the shooter
        /// launches from.
        /// </summary>
        const float AimHeight = 0.65f;

        ICombatTarget target;
        RtsUnit owner;
        RtsDamageType damageType;
        float damage, speed, reservedDamage, expiresAt;
        bool initialized;

        public void Initialize(ICombatTarget combatTarget, float baseDamage, float flightSpeed, Color color, RtsUnit shooter, RtsDamageType type)
        {
            target = combatTarget; damage = baseDamage; speed = Mathf.Max(0.5f, flightSpeed); owner = shooter; damageType = type;
            Renderer body = GetComponent<Renderer>(); if (body != null) body.material.color = color;
            SpriteCombatVfx.AttachProjectile(gameObject, CombatSpriteEffect.Arrow);
            expiresAt = Time.time + MaxFlightSeconds;
            initialized = true;
            if (!TargetAlive()) return;
            // The damage is promised to the target while the shot flies, so other archers can skip
            // a target that these shots will already kill. It is released on hit or loss.
            float eta = Vector3.Distance(transform.position, AimPoint()) / speed;
            reservedDamage = CombatBalance.ResolveDamage(damage, damageType, target);
            ProjectileReservationTracker.Reserve(target, reservedDamage, Mathf.Min(MaxFlightSeconds, eta + 0.5f));
        }

        void Update()
        {
            if (!initialized) return;
            if (!TargetAlive() || Time.time >= expiresAt) { Finish(); return; }
            Vector3 aim = AimPoint();
            Vector3 next = Vector3.MoveTowards(transform.position, aim, speed * Time.deltaTime);
            Vector3 travel = next - transform.position;
            if (travel.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(travel);
            transform.position = next;
            if ((aim - next).sqrMagnitude <= 0.04f) Hit();
        }

        /// <summary>
        /// A building is hit at the point of its collider nearest the shot, the same point melee
        /// range is measured to, so a shot at a large building stops at its wall.
        /// </summary>
        Vector3 AimPoint()
        {
            if (target is Component component)
            {
                Collider collider = component.GetComponent<Collider>();
                if (target is RtsBuilding && collider != null) return collider.ClosestPoint(transform.position);
            }
            return target.CombatPosition + Vector3.up * AimHeight;
        }

        void Hit()
        {
            // The alive state is read before the hit, so a kill is detected and rewarded once.
            bool targetWasAlive = target.IsAlive;
            float resolvedDamage = CombatBalance.ResolveDamage(damage, damageType, target);
            RtsBuilding targetBuilding = target as RtsBuilding;
            if (owner != null && owner.Role == RtsUnitRole.Siege && targetBuilding != null)
            {
                SiegeEngineSpecialization spec = owner.GetComponent<SiegeEngineSpecialization>();
                float modifiedDamage = spec != null ? spec.ModifyBuildingDamage(targetBuilding, resolvedDamage) : resolvedDamage;
                targetBuilding.TakeSiegeDamage(modifiedDamage, owner, 1f);
                if (spec != null) spec.OnBuildingHit(targetBuilding, modifiedDamage);
            }
            else if (targetBuilding != null) targetBuilding.TakeDamage(resolvedDamage, owner);
            else target.TakeDamage(resolvedDamage);
            // The shooter may have died while the shot flew; AwardExperience ignores a dead one.
            if (owner != null && targetWasAlive && !target.IsAlive) owner.AwardExperience(35);
            Finish();
        }

        void Finish()
        {
            initialized = false;
            Destroy(gameObject);
        }

        /// <summary>
        /// The promised damage is released however the shot ends, also when the match end or a
        /// load destroys it in flight.
        /// </summary>
        void OnDestroy()
        {
            if (reservedDamage > 0f && target != null) ProjectileReservationTracker.Release(target, reservedDamage);
            reservedDamage = 0f;
        }

        /// <summary>
        /// A target that is a destroyed engine object compares equal to null only through
        /// UnityEngine.Object, not through the interface, so it is checked that way first.
        /// </summary>
        bool TargetAlive()
        {
            if (target == null) return false;
            if (target is Object engineObject && engineObject == null) return false;
            return target.IsAlive;
        }
    }
}

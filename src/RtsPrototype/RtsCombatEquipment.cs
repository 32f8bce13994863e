/*
 * Maps unit roles to a damage type and an armor class, then turns a base damage value into dealt
 * damage by scaling it with a multiplier chosen from that pair. ResolveDamage is the entry point:
 * it picks the target's armor class, looks up the multiplier in GetMultiplier and raises the
 * result to at least 1. GetDamageType and GetArmorClass are pure role lookups with no shared
 * state. GetCounterHint returns a short display string for each damage type.
 */
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// GetArmorClass never returns Fortified; ResolveDamage assigns it to buildings only.
    /// </summary>
    public enum RtsArmorClass
    {
        Light,
        Heavy,
        Mounted,
        Fortified
    }

    public enum RtsDamageType
    {
        Normal,
        Slash,
        Pierce,
        Spear,
        Bolt,
        Siege
    }

    public static class CombatBalance
    {
        /// <summary>
        /// Any role not listed falls to Normal, which GetMultiplier reduces only against Fortified.
        /// </summary>
        public static RtsDamageType GetDamageType(RtsUnitRole role)
        {
            switch (role)
            {
                case RtsUnitRole.FemaleArcher:
                case RtsUnitRole.Archer:
                case RtsUnitRole.LongbowRanger:
                    return RtsDamageType.Pierce;
                case RtsUnitRole.FemalePikeman:
                case RtsUnitRole.Pikeman:
                case RtsUnitRole.SteppeLancer:
                    return RtsDamageType.Spear;
                case RtsUnitRole.Crossbowman:
                    return RtsDamageType.Bolt;
                case RtsUnitRole.Siege:
                    return RtsDamageType.Siege;
                case RtsUnitRole.FemaleSwordsman:
                case RtsUnitRole.Swordsman:
                case RtsUnitRole.Cavalry:
                case RtsUnitRole.Scout:
                case RtsUnitRole.RoyalGuard:
                case RtsUnitRole.IronJuggernaut:
                    return RtsDamageType.Slash;
                default:
                    return RtsDamageType.Normal;
            }
        }

        /// <summary>
        /// Any role not matched here is Light, so archers, pikemen and Siege all take the Light
        /// multipliers when hit.
        /// </summary>
        public static RtsArmorClass GetArmorClass(RtsUnitRole role)
        {
            switch (role)
            {
                case RtsUnitRole.FemaleSwordsman:
                case RtsUnitRole.Swordsman:
                case RtsUnitRole.Crossbowman:
                    return RtsArmorClass.Heavy;
                case RtsUnitRole.Cavalry:
                case RtsUnitRole.Scout:
                case RtsUnitRole.SteppeLancer:
                    return RtsArmorClass.Mounted;
                case RtsUnitRole.RoyalGuard:
                case RtsUnitRole.IronJuggernaut:
                    return RtsArmorClass.Heavy;
                default:
                    return RtsArmorClass.Light;
            }
        }

        public static float ResolveDamage(float baseDamage, RtsDamageType damageType, ICombatTarget target)
        {
            // Zero or negative damage and a null target return 0 before the floor below, so only
            // positive damage is raised to the minimum of 1.
            if (baseDamage <= 0f || target == null) return 0f;

            // The building test runs first. A target that is neither a building nor a unit counts
            // as Light.
            RtsArmorClass armorClass = target is RtsBuilding
                ? RtsArmorClass.Fortified
                : target is RtsUnit unit ? GetArmorClass(unit.Role) : RtsArmorClass.Light;

            // Example: a Pikeman's Spear hit of 10 on Cavalry gives 10 × 1.65 = 16.5. A Pierce hit
            // of 1.5 on a building gives 1.5 × 0.45 = 0.675, which is raised to 1.
            return Mathf.Max(1f, baseDamage * GetMultiplier(damageType, armorClass));
        }

        /// <summary>
        /// Values above 1 are counters and values below 1 are resistances. Each _ arm catches enum
        /// values that are not listed.
        /// </summary>
        public static float GetMultiplier(RtsDamageType damageType, RtsArmorClass armorClass)
        {
            switch (damageType)
            {
                case RtsDamageType.Slash:
                    return armorClass switch
                    {
                        RtsArmorClass.Light => 1.15f,
                        RtsArmorClass.Heavy => 1.00f,
                        RtsArmorClass.Mounted => 0.90f,
                        RtsArmorClass.Fortified => 0.50f,
                        _ => 1f
                    };
                case RtsDamageType.Pierce:
                    return armorClass switch
                    {
                        RtsArmorClass.Light => 1.30f,
                        RtsArmorClass.Heavy => 0.80f,
                        RtsArmorClass.Mounted => 0.90f,
                        RtsArmorClass.Fortified => 0.45f,
                        _ => 1f
                    };
                case RtsDamageType.Spear:
                    return armorClass switch
                    {
                        RtsArmorClass.Light => 0.95f,
                        RtsArmorClass.Heavy => 0.85f,
                        RtsArmorClass.Mounted => 1.65f,
                        RtsArmorClass.Fortified => 0.40f,
                        _ => 1f
                    };
                case RtsDamageType.Bolt:
                    return armorClass switch
                    {
                        RtsArmorClass.Light => 0.95f,
                        RtsArmorClass.Heavy => 1.45f,
                        RtsArmorClass.Mounted => 1.05f,
                        RtsArmorClass.Fortified => 0.60f,
                        _ => 1f
                    };
                // Siege has no Light arm, so Light takes the 0.75 catch-all. Siege is weakest
                // against Mounted at 0.70 and strongest against Fortified at 1.85.
                case RtsDamageType.Siege:
                    return armorClass switch
                    {
                        RtsArmorClass.Fortified => 1.85f,
                        RtsArmorClass.Heavy => 0.85f,
                        RtsArmorClass.Mounted => 0.70f,
                        _ => 0.75f
                    };
                default:
                    // Normal damage is neutral against every class except Fortified.
                    return armorClass == RtsArmorClass.Fortified ? 0.65f : 1f;
            }
        }

        /// <summary>
        /// Each damage type maps to a fixed display string that names its counters in the terms of
        /// the GetMultiplier table. Unlisted types get a generic hint.
        /// </summary>
        public static string GetCounterHint(RtsDamageType damageType)
        {
            switch (damageType)
            {
                case RtsDamageType.Slash: return "Tốt vs Light • yếu vs Fortified";
                case RtsDamageType.Pierce: return "Tốt vs Light • yếu vs Heavy/Fortified";
                case RtsDamageType.Spear: return "Khắc chế Mounted";
                case RtsDamageType.Bolt: return "Khắc chế Heavy";
                case RtsDamageType.Siege: return "Khắc chế công trình";
                default: return "Không có khắc chế mạnh";
            }
        }
    }
}

/*
 * Resolves each faction's unique unit role and the name, producing building, required age, cost
 * and training time for a role. Each lookup first asks ThreeKingdomsGameData for a unit record and
 * uses its values when one exists. Hard-coded defaults apply only when the record is null.
 * GetUniqueUnitName and IsRoleForCurrentFaction both go through GetUniqueRole.
 */
using System;
using UnityEngine;

namespace RtsPrototype
{
    public static class FactionUniqueContent
    {
        public static RtsUnitRole GetUniqueRole(RtsFaction faction)
        {
            switch (faction)
            {
                case RtsFaction.Wei: return RtsUnitRole.IronJuggernaut;
                case RtsFaction.Shu: return RtsUnitRole.LongbowRanger;
                case RtsFaction.Wu: return RtsUnitRole.SteppeLancer;
                // Any faction other than Wei, Shu and Wu maps to RoyalGuard.
                default: return RtsUnitRole.RoyalGuard;
            }
        }

        public static string GetUniqueUnitName(RtsFaction faction)
        {
            UnitTypeDataRecord record = ThreeKingdomsGameData.GetUnit(GetUniqueRole(faction), faction);
            // A record whose name is null, empty or whitespace counts as missing, so the fixed
            // name below is used.
            if (record != null && !string.IsNullOrWhiteSpace(record.name)) return record.name;
            switch (faction)
            {
                case RtsFaction.Wei: return "HỔ BÁO KỴ";
                case RtsFaction.Shu: return "VÔ ĐƯƠNG PHI QUÂN";
                case RtsFaction.Wu: return "GIẢI PHIỀN QUÂN";
                default: return "CẤM VỆ HÁN";
            }
        }

        public static string GetMasteryName(RtsFaction faction)
        {
            switch (faction)
            {
                case RtsFaction.Wei: return "Ngụy Võ Quân Chính";
                case RtsFaction.Shu: return "Thục Hán Nhân Chính";
                case RtsFaction.Wu: return "Giang Đông Thủy Lục";
                default: return "Hán Thất Quân Chế";
            }
        }

        public static RtsBuildingType GetProducerType(RtsUnitRole role)
        {
            UnitTypeDataRecord record = ThreeKingdomsGameData.GetUnit(role);
            // Enum.IsDefined guards the cast, so a stored producerType outside RtsBuildingType
            // falls back to the role-based default instead of yielding an undefined enum value.
            if (record != null && Enum.IsDefined(typeof(RtsBuildingType), record.producerType))
                return (RtsBuildingType)record.producerType;
            return role == RtsUnitRole.SteppeLancer || role == RtsUnitRole.IronJuggernaut ? RtsBuildingType.Stable : RtsBuildingType.Barracks;
        }

        public static int GetRequiredAge(RtsUnitRole role)
        {
            UnitTypeDataRecord record = ThreeKingdomsGameData.GetUnit(role);
            // Record values are clamped to at least 1, so a stored 0 yields 1; without a record,
            // unique roles need age 3 and all others age 1.
            return record != null ? Math.Max(1, record.requiredAge) : IsUniqueRole(role) ? 3 : 1;
        }

        public static bool IsUniqueRole(RtsUnitRole role)
        {
            return role == RtsUnitRole.RoyalGuard || role == RtsUnitRole.IronJuggernaut || role == RtsUnitRole.LongbowRanger || role == RtsUnitRole.SteppeLancer;
        }

        public static bool IsRoleForCurrentFaction(RtsUnitRole role)
        {
            // False when no FactionController instance exists.
            return FactionController.Instance != null && GetUniqueRole(FactionController.Instance.CurrentFaction) == role;
        }

        public static void GetCost(RtsUnitRole role, out int food, out int wood, out int gold)
        {
            UnitTypeDataRecord record = ThreeKingdomsGameData.GetUnit(role);
            if (record != null)
            {
                food = record.foodCost; wood = record.woodCost; gold = record.goldCost; return;
            }
            // Zeroing first assigns every out parameter on each path, so roles not listed below
            // cost nothing and unmentioned resources stay 0, e.g. RoyalGuard costs 90 food, 0
            // wood, 90 gold.
            food = 0; wood = 0; gold = 0;
            switch (role)
            {
                case RtsUnitRole.RoyalGuard: food = 90; gold = 90; break;
                case RtsUnitRole.IronJuggernaut: food = 110; gold = 100; break;
                case RtsUnitRole.LongbowRanger: food = 70; wood = 75; gold = 60; break;
                case RtsUnitRole.SteppeLancer: food = 95; wood = 30; gold = 80; break;
            }
        }

        public static float GetTrainingTime(RtsUnitRole role)
        {
            UnitTypeDataRecord record = ThreeKingdomsGameData.GetUnit(role);
            // A record's time is floored at 0.1 seconds, so a stored 0 becomes 0.1; without a
            // record, unlisted roles get 0.
            if (record != null) return Mathf.Max(0.1f, record.trainingSeconds);
            switch (role)
            {
                case RtsUnitRole.RoyalGuard: return 11f;
                case RtsUnitRole.IronJuggernaut: return 12f;
                case RtsUnitRole.LongbowRanger: return 10f;
                case RtsUnitRole.SteppeLancer: return 11f;
                default: return 0f;
            }
        }
    }
}

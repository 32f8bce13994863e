/*
 * Turns faction values, age levels and building types into Vietnamese display text, and holds a
 * serializable record of a hero's historical profile. Each lookup first checks a data source and
 * falls back to fixed labels when that yields nothing usable, so every method returns a non-null
 * string. The hero profile class is plain data and is not used by the lookups.
 */
using System;
using UnityEngine;

namespace RtsPrototype
{
    public static class ThreeKingdomsCatalog
    {
        /// <summary>
        /// If the faction record is missing or its name is null, the default label is used.
        /// </summary>
        public static string GetFactionName(RtsFaction faction) => FactionDataCatalogV63.Get(faction)?.name ?? "HÁN TRIỀU";
        public static string GetFactionShortName(RtsFaction faction) => FactionDataCatalogV63.Get(faction)?.shortName ?? "HÁN";
        public static string GetFactionDescription(RtsFaction faction)
        {
            var p = FactionDataCatalogV63.Get(faction);
            if (p == null) return "Thế lực trung lập";
            // Multipliers print with two decimals, so a gather value of 1.2 shows as "x1.20".
            return $"{p.theme} • Thu thập x{p.gather:0.00} • Công x{p.damage:0.00} • HP x{p.health:0.00}";
        }

        public static string GetAgeName(int ageLevel)
        {
            // Levels 1 to 3 have their own names; any other value, including 0, negative numbers
            // or anything above 3, gets the last label.
            return ageLevel switch
            {
                1 => "Thôn Làng",
                2 => "Quận Huyện",
                3 => "Chư Hầu",
                _ => "Bá Nghiệp"
            };
        }

        public static string GetBuildingName(RtsBuildingType type)
        {
            BuildingTypeDataRecord row = ThreeKingdomsGameData.GetBuildingType(type);
            // Names that are empty or only whitespace count as missing and fall through to the
            // fixed labels below.
            if (row != null && !string.IsNullOrWhiteSpace(row.name))
            {
                // Uppercased to match the style of the fallback labels.
                return row.name.ToUpperInvariant();
            }

            // Types with no entry here show their enum name in uppercase.
            return type switch
            {
                RtsBuildingType.TownCenter => "PHỦ THÀNH",
                RtsBuildingType.Cooperative => "HỢP TÁC XÃ",
                RtsBuildingType.AgriculturalExtensionCenter => "KHUYẾN NÔNG TRANG",
                RtsBuildingType.House => "NHÀ DÂN",
                RtsBuildingType.Farm => "NÔNG TRẠI",
                RtsBuildingType.Barracks => "DOANH BỘ BINH",
                RtsBuildingType.WatchTower => "TIỄN THÁP",
                RtsBuildingType.Stable => "DOANH KỴ BINH",
                RtsBuildingType.Market => "CHỢ",
                RtsBuildingType.Wall => "TƯỜNG THÀNH",
                RtsBuildingType.Gate => "CỔNG THÀNH",
                RtsBuildingType.Blacksmith => "LÒ RÈN",
                RtsBuildingType.Granary => "KHO LƯƠNG",
                RtsBuildingType.LumberCamp => "TRẠI GỖ",
                RtsBuildingType.MiningCamp => "TRẠI MỎ",
                RtsBuildingType.Temple => "THÁI HỌC",
                RtsBuildingType.SiegeWorkshop => "CÔNG THÀNH XƯỞNG",
                RtsBuildingType.Wonder => "ĐẠI KỲ QUAN",
                RtsBuildingType.RecruitmentHall => "CHIÊU HIỀN QUÁN",
                RtsBuildingType.HouseholdOffice => "HỘ TÀO PHỦ",
                RtsBuildingType.Armory => "QUÂN KHÍ KHỐ",
                _ => type.ToString().ToUpperInvariant()
            };
        }
    }

    /// <summary>
    /// Unity's serializer can store the public fields of a class marked Serializable.
    /// </summary>
    [Serializable]
    public sealed class HeroHistoryProfileV110
    {
        public string courtesyName = "";
        public string years = "";
        public string origin = "";
        public string biography = "";
        public string legacy = "";

        /// <summary>
        /// Arguments are assigned by position: life fills years and place fills origin.
        /// </summary>
        public HeroHistoryProfileV110(string courtesy, string life, string place, string bio, string legacyText)
        {
            courtesyName = courtesy;
            years = life;
            origin = place;
            biography = bio;
            legacy = legacyText;
        }
    }
}

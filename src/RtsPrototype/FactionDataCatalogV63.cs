/*
 * Holds a fixed, read-only catalog of twelve playable factions, each with its display text, banner
 * colours and pattern, gameplay multipliers, starting resources and officer names. The static
 * constructor fills two dictionaries through Add, one keyed by the faction enum and one by a short
 * text code, so both lookups return the same profile object. Get, Code and Officers read from
 * these dictionaries and fall back to null, "han" or an empty array when a faction is missing.
 * Selectable and Count come from a separately written list rather than from the dictionaries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public static class FactionDataCatalogV63
    {
        static readonly Dictionary<RtsFaction, FactionDataProfileV63> byFaction = new Dictionary<RtsFaction, FactionDataProfileV63>();
        /// <summary>
        /// Keys are compared ordinal-ignoring-case, so "HAN", "Han" and "han" all find the same
        /// profile.
        /// </summary>
        static readonly Dictionary<string, FactionDataProfileV63> byCode = new Dictionary<string, FactionDataProfileV63>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs once, before the first use of any member, so both lookups are full before any
        /// caller reads them.
        /// </summary>
        static FactionDataCatalogV63()
        {
            // Arguments after the pattern are, in order, the gather, damage, health, move and
            // building-health multipliers, then starting food, wood and gold. For Wei below, that
            // is gather 1.00, damage 1.08, building health 1.12 and a start of 40 food, 75 wood
            // and 40 gold.
            Add(RtsFaction.HanCourt, "han", "HÁN TRIỀU", "HÁN", "Hán Hiến Đế", "Lạc Dương", "Hán thất • chính thống", C("808080"), C(""), FactionBannerPatternV63.Solid, 1.05f, 1.00f, 1.05f, 1.00f, 1.03f, 50, 50, 50,
                new[] { "Hoàng Phủ Tung", "Chu Tuấn", "Lư Thực", "Hà Tiến", "Vương Doãn", "Hán Linh Đế", "Hán Thiếu Đế", "Hán Hiến Đế", "Hà Hoàng hậu", "Phục Thọ", "Tào Tiết" });
            Add(RtsFaction.Wei, "wei", "TÀO NGỤY", "NGỤY", "Tào Tháo", "Hứa Xương", "Kỷ luật • công thành", C("315FA8"), C(""), FactionBannerPatternV63.Border, 1.00f, 1.08f, 1.00f, 1.00f, 1.12f, 40, 75, 40,
                new[] { "Tào Tháo", "Hạ Hầu Đôn", "Trương Liêu", "Quách Gia", "Tư Mã Ý" });
            Add(RtsFaction.Shu, "shu", "THỤC HÁN", "THỤC", "Lưu Bị", "Thành Đô", "Nhân nghĩa • bộ cung", C("278C45"), C("E6D38A"), FactionBannerPatternV63.CenterBand, 1.12f, 1.05f, 1.04f, 1.00f, 1.00f, 60, 60, 40,
                new[] { "Lưu Bị", "Quan Vũ", "Trương Phi", "Triệu Vân", "Gia Cát Lượng" });
            Add(RtsFaction.Wu, "wu", "ĐÔNG NGÔ", "NGÔ", "Tôn Quyền", "Kiến Nghiệp", "Giang Đông • cơ động", C("B9342C"), C("E9C86A"), FactionBannerPatternV63.HorizontalStripe, 1.05f, 1.05f, 1.00f, 1.08f, 1.00f, 80, 40, 40,
                new[] { "Tôn Quyền", "Chu Du", "Lữ Mông", "Cam Ninh", "Lỗ Túc" });
            Add(RtsFaction.Jin, "jin", "TÂY TẤN", "TẤN", "Tư Mã Viêm", "Lạc Dương", "Thống nhất • hậu kỳ", C("D8D8D8"), C("101010"), FactionBannerPatternV63.Quartered, 1.06f, 1.06f, 1.06f, 1.00f, 1.05f, 55, 55, 55,
                new[] { "Tư Mã Chiêu", "Tư Mã Sư", "Đặng Ngải", "Chung Hội", "Dương Hỗ" });
            Add(RtsFaction.LuBu, "lu_bu", "LỮ BỐ", "LỮ", "Lữ Bố", "Hạ Bì", "Kỵ chiến • đột kích", C("7A1821"), C("D8B35A"), FactionBannerPatternV63.Diagonal, 1.00f, 1.14f, 1.00f, 1.10f, 1.00f, 55, 35, 45, new[] { "Lữ Bố", "Trần Cung", "Cao Thuận", "Ngụy Tục", "Hầu Thành" });
            Add(RtsFaction.DongZhuo, "dong_zhuo", "ĐỔNG TRÁC", "ĐỔNG", "Đổng Trác", "Trường An", "Tây Lương • áp chế", C("252525"), C("B78A3C"), FactionBannerPatternV63.DoubleStripe, 1.00f, 1.09f, 1.08f, 0.98f, 1.08f, 50, 55, 45, new[] { "Đổng Trác", "Lý Nho", "Hoa Hùng", "Lý Thôi", "Quách Dĩ" });
            Add(RtsFaction.YuanShao, "yuan_shao", "VIÊN THIỆU", "VIÊN THIỆU", "Viên Thiệu", "Nghiệp Thành", "Hà Bắc • đại quân", C("D8C14A"), C("9E1618"), FactionBannerPatternV63.Border, 1.08f, 1.04f, 1.05f, 1.00f, 1.00f, 60, 45, 45, new[] { "Viên Thiệu", "Nhan Lương", "Văn Xú", "Điền Phong", "Thư Thụ" });
            Add(RtsFaction.YuanShu, "yuan_shu", "VIÊN THUẬT", "VIÊN THUẬT", "Viên Thuật", "Thọ Xuân", "Hoài Nam • xa xỉ", C("D9A62E"), C("7B1732"), FactionBannerPatternV63.CenterBand, 1.03f, 1.04f, 1.00f, 1.00f, 1.03f, 45, 45, 65, new[] { "Viên Thuật", "Kỷ Linh", "Trương Huân", "Dương Hoằng", "Trần Lan" });
            Add(RtsFaction.LiuBiao, "liu_biao", "LƯU BIỂU", "KINH CHÂU", "Lưu Biểu", "Tương Dương", "Kinh Châu • phòng thủ", C("3C708F"), C("D8D8D8"), FactionBannerPatternV63.VerticalStripe, 1.08f, 1.00f, 1.04f, 1.00f, 1.10f, 55, 55, 40, new[] { "Lưu Biểu", "Thái Mạo", "Khoái Việt", "Hoàng Tổ", "Văn Sính" });
            Add(RtsFaction.LiuZhang, "liu_zhang", "LƯU CHƯƠNG", "ÍCH CHÂU", "Lưu Chương", "Thành Đô", "Ích Châu • hậu cần", C("78913A"), C("E0C36A"), FactionBannerPatternV63.HorizontalStripe, 1.12f, 1.00f, 1.03f, 0.98f, 1.05f, 65, 60, 35, new[] { "Lưu Chương", "Trương Nhậm", "Nghiêm Nhan", "Pháp Chính", "Hoàng Quyền" });
            Add(RtsFaction.MengHuo, "meng_huo", "MẠNH HOẠCH", "NAM TRUNG", "Mạnh Hoạch", "Nam Trung", "Sơn lâm • phục kích", C("3D7A35"), C("C1992D"), FactionBannerPatternV63.Diagonal, 1.06f, 1.08f, 1.05f, 1.06f, 1.00f, 65, 45, 35, new[] { "Mạnh Hoạch", "Chúc Dung", "Đái Lai Động Chủ", "Mộc Lộc Đại Vương", "Mạnh Ưu" });
        }

        /// <summary>
        /// Adds the leading '#' so the table can list bare hex digits. The bool result of
        /// TryParseHtmlString is not checked.
        /// </summary>
        static Color C(string h) { ColorUtility.TryParseHtmlString("#" + h, out Color c); return c; }
        /// <summary>
        /// Sets description to the same text as theme. Both maps are written by indexer, so a
        /// repeated faction or code replaces the earlier profile instead of throwing.
        /// </summary>
        static void Add(RtsFaction f, string code, string name, string shortName, string ruler, string capital, string theme, Color p, Color s, FactionBannerPatternV63 pat, float gather, float dmg, float hp, float move, float bh, int food, int wood, int gold, string[] officers)
        {
            var profile = new FactionDataProfileV63 { faction = f, code = code, name = name, shortName = shortName, ruler = ruler, capital = capital, theme = theme, description = theme, primary = p, secondary = s, bannerPattern = pat, gather = gather, damage = dmg, health = hp, move = move, buildingHealth = bh, startFood = food, startWood = wood, startGold = gold, officers = officers };
            byFaction[f] = profile; byCode[code] = profile;
        }
        /// <summary>
        /// Returns null for a faction that was never registered.
        /// </summary>
        public static FactionDataProfileV63 Get(RtsFaction f) { return byFaction.TryGetValue(f, out var p) ? p : null; }
        /// <summary>
        /// The null check comes first because Dictionary.TryGetValue throws on a null key, so a
        /// null code yields null instead.
        /// </summary>
        public static FactionDataProfileV63 Get(string code) { return code != null && byCode.TryGetValue(code, out var p) ? p : null; }
        /// <summary>
        /// Builds a new array on every call, so a caller can change it without affecting the
        /// catalog. The list is typed by hand in registration order and is not read from byFaction.
        /// </summary>
        public static RtsFaction[] Selectable()
        {
            return new[]
            {
                RtsFaction.HanCourt, RtsFaction.Wei, RtsFaction.Shu, RtsFaction.Wu, RtsFaction.Jin,
                RtsFaction.LuBu, RtsFaction.DongZhuo, RtsFaction.YuanShao, RtsFaction.YuanShu,
                RtsFaction.LiuBiao, RtsFaction.LiuZhang, RtsFaction.MengHuo
            };
        }
        /// <summary>
        /// Returns "han" when the faction has no profile, so callers always get a non-null code.
        /// </summary>
        public static string Code(RtsFaction f) { return Get(f)?.code ?? "han"; }
        /// <summary>
        /// Each read allocates the Selectable array, and the result is 12 because that list names
        /// twelve factions.
        /// </summary>
        public static int Count => Selectable().Length;
        /// <summary>
        /// Returns an empty array instead of null for an unregistered faction, so callers can loop
        /// over the result without a null check.
        /// </summary>
        public static string[] Officers(RtsFaction f) { return Get(f)?.officers ?? Array.Empty<string>(); }
    }
}

/*
 * Supplies Vietnamese historical text for heroes and units, kept apart from gameplay numbers. A
 * static table maps hero codes such as cao_cao to profiles. Hero looks a code up without regard to
 * case. If the code is null, empty or not in the table, Hero builds a placeholder profile instead,
 * so it never returns null. UnitHistory turns a unit catalog record into one line of text, using
 * default wording when the description is blank and the unit class when the battlefield role is
 * blank.
 */
using System;
using System.Collections.Generic;

namespace RtsPrototype
{
    /// <summary>
    /// Holds only static state, so the table is built once when the class is first used and is
    /// shared by every caller.
    /// </summary>
    public static class ThreeKingdomsCodexV110
    {
        /// <summary>
        /// The OrdinalIgnoreCase comparer makes "Cao_Cao" and "cao_cao" find the same entry, so two
        /// keys that differ only in case would make Add throw during type initialization. Each
        /// entry passes five strings: a courtesy name, a life span such as 155–220 (with ? for an
        /// unknown year), a place of origin, a career summary and a legacy note. The meng_huo entry
        /// leaves the first string empty and gives a century instead of a year range.
        /// </summary>
        static readonly Dictionary<string, HeroHistoryProfileV110> heroes = new Dictionary<string, HeroHistoryProfileV110>(StringComparer.OrdinalIgnoreCase)
        {
            {"cao_cao", new HeroHistoryProfileV110("Mạnh Đức","155–220","Tiêu, Bái quốc","Cuối Đông Hán, Tào Tháo gây dựng thế lực tại Trung Nguyên, nắm triều đình Hán và đặt nền móng cho nước Ngụy.","Nổi bật về tổ chức, dụng binh và xây dựng chính quyền; là nhân vật trung tâm của thời kỳ quần hùng.")},
            {"xiahou_dun", new HeroHistoryProfileV110("Nguyên Nhượng","?–220","Bái quốc","Tướng thân tín của Tào Tháo, theo quân từ giai đoạn đầu và nhiều lần trấn giữ hậu phương quan trọng.","Được ghi nhớ bởi lòng trung thành với Tào thị và vai trò ổn định các vùng căn cứ.")},
            {"zhang_liao", new HeroHistoryProfileV110("Văn Viễn","169–222","Nhạn Môn","Từng phục vụ nhiều thế lực trước khi theo Tào Tháo; nổi danh nhất với chiến công phòng thủ Hợp Phì trước quân Đông Ngô.","Một trong những danh tướng tiêu biểu của Tào Ngụy, mạnh về chỉ huy và tác chiến cơ động.")},
            {"guo_jia", new HeroHistoryProfileV110("Phụng Hiếu","170–207","Dĩnh Xuyên","Mưu sĩ quan trọng của Tào Tháo trong giai đoạn thống nhất miền Bắc; tham gia hoạch định nhiều chiến dịch lớn.","Được đánh giá cao về khả năng phán đoán thế cục và chiến lược.")},
            {"sima_yi", new HeroHistoryProfileV110("Trọng Đạt","179–251","Hà Nội quận","Quan lại và thống soái Tào Ngụy, nhiều lần đối đầu Thục Hán ở phía tây và dần nắm quyền lực lớn trong triều Ngụy.","Đặt nền tảng quyền lực cho họ Tư Mã, dẫn tới sự hình thành nhà Tấn.")},

            {"liu_bei", new HeroHistoryProfileV110("Huyền Đức","161–223","Trác quận","Từ một thế lực nhỏ cuối Đông Hán, Lưu Bị nhiều lần chuyển địa bàn trước khi chiếm Ích Châu và lập Thục Hán.","Là hoàng đế khai quốc Thục Hán, gắn với lý tưởng phục hưng Hán thất.")},
            {"guan_yu", new HeroHistoryProfileV110("Vân Trường","?–220","Hà Đông","Theo Lưu Bị từ rất sớm, từng trấn Kinh Châu và tiến hành chiến dịch Phàn Thành khiến phương Bắc chấn động.","Danh tiếng về võ dũng và trung nghĩa phát triển rất mạnh trong văn hóa hậu thế.")},
            {"zhang_fei", new HeroHistoryProfileV110("Ích Đức","?–221","Trác quận","Danh tướng theo Lưu Bị từ buổi đầu, tham gia nhiều chiến dịch từ Kinh Châu đến Ích Châu và Hán Trung.","Nổi tiếng về sức chiến đấu và khả năng chỉ huy bộ quân trong nhiều trận đánh.")},
            {"zhao_yun", new HeroHistoryProfileV110("Tử Long","?–229","Thường Sơn","Ban đầu thuộc Công Tôn Toản, sau theo Lưu Bị và phục vụ Thục Hán trong nhiều chiến dịch.","Được hậu thế biết đến rộng rãi nhờ hình tượng dũng tướng, trung thành và điềm tĩnh.")},
            {"zhuge_liang", new HeroHistoryProfileV110("Khổng Minh","181–234","Lang Nha","Thừa tướng Thục Hán, phụ tá Lưu Bị xây dựng chính quyền ở Ích Châu rồi nhiếp chính cho Lưu Thiện.","Nổi bật về hành chính, hậu cần và các cuộc Bắc phạt; trở thành biểu tượng trí tuệ trong văn hóa Đông Á.")},

            {"sun_jian", new HeroHistoryProfileV110("Văn Đài","155–191","Ngô quận","Tướng cuối Đông Hán, tham gia đàn áp Khăn Vàng và liên quân chống Đổng Trác; gây dựng nền móng ban đầu cho họ Tôn ở Giang Đông.","Được xem là người mở đầu cơ nghiệp quân sự của Đông Ngô.")},
            {"sun_ce", new HeroHistoryProfileV110("Bá Phù","175–200","Ngô quận","Con trưởng Tôn Kiên, nhanh chóng chinh phục nhiều quận huyện Giang Đông và xây nền cho thế lực họ Tôn.","Khả năng tiến công nhanh và thu phục nhân tài giúp Giang Đông hình thành một chính quyền mạnh.")},
            {"sun_quan", new HeroHistoryProfileV110("Trọng Mưu","182–252","Ngô quận","Kế nghiệp Tôn Sách, duy trì Giang Đông qua nhiều thập kỷ và sau cùng xưng đế nước Ngô.","Thành công trong cân bằng tướng lĩnh, sĩ tộc và chiến lược đối ngoại giữa Ngụy–Thục.")},
            {"zhou_yu", new HeroHistoryProfileV110("Công Cẩn","175–210","Lư Giang","Đại tướng Đông Ngô, góp vai trò chủ chốt trong chiến thắng Xích Bích chống quân Tào Tháo.","Một trong những thống soái nổi bật nhất của Đông Ngô giai đoạn đầu.")},
            {"lu_su", new HeroHistoryProfileV110("Tử Kính","172–217","Lâm Hoài","Mưu thần và tướng Đông Ngô, chủ trương liên minh với Lưu Bị để cân bằng thế lực Tào Tháo.","Nổi bật trong ngoại giao và hoạch định chiến lược dài hạn cho Giang Đông.")},

            {"lu_bu", new HeroHistoryProfileV110("Phụng Tiên","?–199","Ngũ Nguyên","Võ tướng cuối Đông Hán, từng phục vụ Đinh Nguyên, Đổng Trác và tự lập thế lực trước khi bị Tào Tháo tiêu diệt tại Hạ Bì.","Nổi tiếng về võ lực và kỵ chiến nhưng thế lực thiếu nền tảng chính trị bền vững.")},
            {"dong_zhuo", new HeroHistoryProfileV110("Trọng Dĩnh","?–192","Lũng Tây","Quân phiệt Lương Châu tiến vào Lạc Dương năm 189, khống chế triều đình và phế lập hoàng đế.","Sự chuyên quyền của Đổng Trác góp phần thúc đẩy cục diện chư hầu cát cứ.")},
            {"yuan_shao", new HeroHistoryProfileV110("Bản Sơ","?–202","Nhữ Nam","Xuất thân danh môn họ Viên, trở thành thế lực mạnh nhất Hà Bắc trước khi thất bại trước Tào Tháo tại Quan Độ.","Từng kiểm soát lãnh thổ và nhân lực rất lớn ở miền Bắc cuối Đông Hán.")},
            {"liu_biao", new HeroHistoryProfileV110("Cảnh Thăng","142–208","Sơn Dương","Được triều đình bổ nhiệm cai quản Kinh Châu và duy trì khu vực tương đối ổn định trong nhiều năm loạn lạc.","Kinh Châu dưới thời Lưu Biểu là trung tâm nhân lực và học thuật quan trọng.")},
            {"meng_huo", new HeroHistoryProfileV110("","thế kỷ III","Nam Trung","Nhân vật thủ lĩnh Nam Trung được ghi trong sử liệu liên quan chiến dịch phương nam của Gia Cát Lượng; hình tượng được tiểu thuyết hóa mạnh về sau.","Trong văn hóa Tam Quốc, Mạnh Hoạch trở thành đại diện nổi bật cho các thế lực Nam Trung.")}
        };

        /// <summary>
        /// For a known code this returns the same shared instance from the table on every call.
        /// Each miss creates a new placeholder object.
        /// </summary>
        public static HeroHistoryProfileV110 Hero(string code)
        {
            HeroHistoryProfileV110 p;
            // The null or empty check runs first because TryGetValue throws on a null key. An
            // empty code is treated as a miss without doing a lookup.
            if (!string.IsNullOrEmpty(code) && heroes.TryGetValue(code, out p)) return p;
            // The placeholder keeps the same five-string shape as a real entry, with an empty
            // first string and "not yet edited" text in the date and place slots. A caller can
            // therefore display it exactly as it displays a real profile.
            return new HeroHistoryProfileV110("","Chưa biên tập","Chưa biên tập","Hồ sơ lịch sử của nhân vật này chưa được biên tập trong Codex V110. Chỉ số gameplay vẫn lấy trực tiếp từ Game Data.","Có thể bổ sung nguồn, niên đại và sự kiện lịch sử sau mà không thay đổi chỉ số chiến đấu.");
        }

        public static string UnitHistory(FactionUnitCatalogDataRecord u)
        {
            // A null record gives an empty string, not the default description text.
            if (u == null) return "";
            // Example: description "Bộ binh", a blank battlefieldRole and unitClass "Infantry"
            // give the description, two spaces, the role label, "Infantry" and a period. If
            // unitClass is also null, string concatenation treats it as empty, so the label is
            // followed directly by the period.
            return (string.IsNullOrWhiteSpace(u.description) ? "Chưa có mô tả lịch sử/biên chế riêng." : u.description) + "  Vai trò chiến trường: " + (string.IsNullOrWhiteSpace(u.battlefieldRole) ? u.unitClass : u.battlefieldRole) + ".";
        }
    }
}

/*
 * Holds a fixed table of ten authored city presets and resolves them by id. Lookups match ids
 * case-insensitively with ordinal comparison and fall back to the first entry, chengdu, when
 * nothing matches. As a result neither Get nor IndexOf reports a miss, and callers that must
 * detect an unknown id have to compare the returned id themselves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Authored city presets.
    /// </summary>
    public static class RtsMapTemplateCatalogV4
    {
        /// <summary>
        /// Order matters because index 0 is the fallback for both lookups and IndexOf positions
        /// point into this array. Each entry takes an id, a display name, a region, a Vector2 whose
        /// components here all lie between 0 and 1, an integer, Vietnamese descriptive text and a
        /// trailing empty string.
        /// </summary>
        private static readonly RtsCityMapTemplateV4[] cities =
        {
            new RtsCityMapTemplateV4("chengdu", "THÀNH ĐÔ", "Ích Châu", new Vector2(0.215f, .535f), 5,
                "Bồn địa Thành Đô", "Trung tâm Ích Châu, vùng hậu phương giàu nông nghiệp và nhân lực.",
                "Bồn địa • sông • đồi thấp", "Lương thực • Gỗ • Đá • Sắt • Dược", ""),
            new RtsCityMapTemplateV4("hanzhong", "HÁN TRUNG", "Hán Trung", new Vector2(.315f, .405f), 6,
                "Cửa ngõ Tần-Thục", "Địa bàn chiến lược nối Quan Trung với Ích Châu, thường là hành lang tranh chấp quân sự.",
                "Thung lũng • núi • cửa ải", "Lương thực • Gỗ • Đá • Sắt", ""),
            new RtsCityMapTemplateV4("tianshui", "THIÊN THỦY", "Lương Châu", new Vector2(.315f, .245f), 7,
                "Tây bắc", "Khu vực tây bắc trên trục Lũng Hữu, thích hợp cho chiến dịch cơ động và kỵ binh.",
                "Cao nguyên • đồi khô • khe núi", "Gỗ • Đá • Sắt • Ngựa", ""),
            new RtsCityMapTemplateV4("xiangyang", "TƯƠNG DƯƠNG", "Kinh Châu", new Vector2(.570f, .505f), 4,
                "Thành của Lưu Biểu trong mốc kịch bản",
                "Tương Dương giữ vị trí then chốt ở Kinh Châu, là nút nối miền Bắc với lưu vực Trường Giang.",
                "Đồng bằng sông • thành kiên cố • ngã đường", "Lương thực • Gỗ • Đá • Sắt • Dược", ""),
            new RtsCityMapTemplateV4("xuchang", "HỨA XƯƠNG", "Dự Châu", new Vector2(.615f, .425f), 1,
                "Trung Nguyên", "Hứa Xương từng là trung tâm chính trị quan trọng khi triều đình Đông Hán đặt dưới ảnh hưởng Tào Tháo.",
                "Đồng bằng • quan đạo • ruộng lớn", "Lương thực • Gỗ • Vàng • Sắt", ""),
            new RtsCityMapTemplateV4("luoyang", "LẠC DƯƠNG", "Tư Lệ", new Vector2(.565f, .340f), 0,
                "Đông đô", "Lạc Dương là kinh đô lâu đời của Đông Hán và biểu tượng quyền lực ở Trung Nguyên.",
                "Đồng bằng • sông • đô thị", "Lương thực • Gỗ • Đá • Vàng • Sắt", ""),
            new RtsCityMapTemplateV4("changan", "TRƯỜNG AN", "Quan Trung", new Vector2(.475f, .365f), 7,
                "Tây đô", "Trường An nằm trong lòng chảo Quan Trung, có hệ thống cửa ải bảo vệ và giá trị chiến lược rất cao.",
                "Đồng bằng lòng chảo • cửa ải • núi", "Lương thực • Đá • Sắt • Vàng", ""),
            new RtsCityMapTemplateV4("jianye", "KIẾN NGHIỆP", "Dương Châu", new Vector2(.775f, .535f), 3,
                "Hạ lưu Trường Giang", "Căn cứ trọng yếu của Giang Đông, dựa vào sông lớn và mạng lưới thủy vận.",
                "Sông lớn • hồ • đồng bằng ẩm", "Lương thực • Gỗ • Vàng • Dược", ""),
            new RtsCityMapTemplateV4("ye", "NGHIỆP THÀNH", "Ký Châu", new Vector2(.625f, .220f), 1,
                "Hà Bắc", "Nghiệp Thành là đầu mối quyền lực lớn ở Hà Bắc trong thời quần hùng cuối Đông Hán.",
                "Đồng bằng rộng • thành thị • sông", "Lương thực • Gỗ • Đá • Sắt", ""),
            new RtsCityMapTemplateV4("changsha", "TRƯỜNG SA", "Kinh Nam", new Vector2(.615f, .650f), 4,
                "Nam Kinh Châu", "Trường Sa đại diện Kinh Nam, địa hình sông hồ và đồi núi tạo nhiều hướng tiến quân khác nhau.",
                "Đồi • sông hồ • đồng bằng", "Lương thực • Gỗ • Đá • Dược", "")
        };

        /// <summary>
        /// Returns the backing array itself, typed as read-only, rather than a copy.
        /// </summary>
        public static IReadOnlyList<RtsCityMapTemplateV4> All => cities;

        public static RtsCityMapTemplateV4 Get(string id)
        {
            // Null, empty or whitespace-only ids return the first entry without scanning.
            if (string.IsNullOrWhiteSpace(id)) return cities[0];
            // Linear scan that ignores case, so Get("HanZhong") returns the hanzhong entry, while
            // Get("han zhong") matches nothing.
            foreach (var c in cities) if (string.Equals(c.id, id, StringComparison.OrdinalIgnoreCase)) return c;
            // An unknown id quietly yields chengdu, the same result as asking for it by name.
            return cities[0];
        }

        public static int IndexOf(string id)
        {
            // Unlike Get, there is no whitespace guard here, and a null id never equals any entry,
            // so it falls through.
            for (int i = 0; i < cities.Length; i++) if (string.Equals(cities[i].id, id, StringComparison.OrdinalIgnoreCase)) return i;
            // Zero also serves as the not-found result, so a miss cannot be told apart from a real
            // match on chengdu.
            return 0;
        }
    }
}

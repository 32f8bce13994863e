/*
 * Keeps a roster of officers for each faction and turns it into battle numbers. Every public
 * method calls Seed first, so rosters can be queried before Start runs. Query methods such as
 * GetOfficer, CommandMultiplier and StrategyMultiplier read officer state. Event methods such as
 * ResolveDefeat, AttemptAssassination, ReduceLoyalty and RecruitCapturedOfficer change an
 * officer's loyalty, state or faction. All of them share the staffs dictionary through the
 * singleton Instance. An on-screen panel shows three factions' rosters, each with a reward button.
 */
using System.Collections.Generic;
using UnityEngine;
namespace RtsPrototype
{
    public sealed class ArmyCommandStaffController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this component, so
        /// destroying an older component does not wipe a newer one.
        /// </summary>
        public static ArmyCommandStaffController Instance { get; private set; }
        /// <summary>
        /// Maps a faction key to its roster, and keys compare case-insensitively, so "Wei" and
        /// "wei" reach the same list. Roster order matters because lookups that return one officer
        /// take the first match.
        /// </summary>
        private readonly Dictionary<string, List<Officer>> staffs = new Dictionary<string, List<Officer>>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A mutable class shared by reference, so callers holding an Officer see later state and
        /// loyalty changes. Seeded officers keep the enum's default state, while EnsureSuccessor
        /// and RecruitCapturedOfficer set Active explicitly.
        /// </summary>
        public sealed class Officer { public string code = ""; public string name = ""; public string faction = ""; public CommandStaffRole role; public int command; public int martial; public int intelligence; public int loyalty; public OfficerBattleState state; }
        private void Awake()
        {
            Instance = this;
        }
        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
        private void Start()
        {
            Seed();
        }
        private static Officer O(string c, string n, string f, CommandStaffRole r, int cmd, int mar, int intel, int loy)
        {
            return new Officer { code = c, name = n, faction = f, role = r, command = cmd, martial = mar, intelligence = intel, loyalty = loy };
        }
        private void Seed()
        {
            // Makes Seed run only once. It is called from Start and from every public method, and
            // it must not reset rosters that battles have already changed. No key is ever removed,
            // so the check stays true once the rosters are filled.
            if (staffs.Count > 0)
            {
                return;
            }
            // Stats are given in the order command, martial, intelligence, loyalty, and each
            // roster lists its Commander first.
            staffs["han"] = new List<Officer> { O("huangfu_song", "Hoàng Phủ Tung", "han", CommandStaffRole.Commander, 91, 84, 86, 96) };
            staffs["wei"] = new List<Officer> { O("cao_cao", "Tào Tháo", "wei", CommandStaffRole.Commander, 94, 72, 92, 92), O("xiahou_dun", "Hạ Hầu Đôn", "wei", CommandStaffRole.Deputy, 84, 90, 68, 95), O("guo_jia", "Quách Gia", "wei", CommandStaffRole.Strategist, 72, 35, 97, 90), O("sima_yi", "Tư Mã Ý", "wei", CommandStaffRole.Strategist, 91, 48, 99, 84) };
            staffs["shu"] = new List<Officer> { O("liu_bei", "Lưu Bị", "shu", CommandStaffRole.Commander, 86, 74, 82, 96), O("guan_yu", "Quan Vũ", "shu", CommandStaffRole.Deputy, 91, 97, 78, 99), O("zhuge_liang", "Gia Cát Lượng", "shu", CommandStaffRole.Strategist, 95, 38, 100, 98) };
            staffs["wu"] = new List<Officer> { O("sun_quan", "Tôn Quyền", "wu", CommandStaffRole.Commander, 88, 67, 86, 94), O("zhou_yu", "Chu Du", "wu", CommandStaffRole.Deputy, 94, 86, 96, 95), O("lu_su", "Lỗ Túc", "wu", CommandStaffRole.Strategist, 83, 42, 94, 93), O("zhang_zhao", "Trương Chiêu", "wu", CommandStaffRole.Strategist, 78, 31, 95, 96) };
            staffs["jin"] = new List<Officer> { O("sima_zhao", "Tư Mã Chiêu", "jin", CommandStaffRole.Commander, 90, 68, 91, 88), O("deng_ai", "Đặng Ngải", "jin", CommandStaffRole.Deputy, 91, 87, 88, 91), O("zhong_hui", "Chung Hội", "jin", CommandStaffRole.Strategist, 88, 62, 94, 82) };
            staffs["lu_bu"] = new List<Officer> { O("lu_bu", "Lữ Bố", "lu_bu", CommandStaffRole.Commander, 88, 100, 45, 58), O("gao_shun", "Cao Thuận", "lu_bu", CommandStaffRole.Deputy, 84, 88, 70, 93), O("chen_gong", "Trần Cung", "lu_bu", CommandStaffRole.Strategist, 82, 48, 93, 90) };
            staffs["dong_zhuo"] = new List<Officer> { O("dong_zhuo", "Đổng Trác", "dong_zhuo", CommandStaffRole.Commander, 82, 87, 68, 70), O("hua_xiong", "Hoa Hùng", "dong_zhuo", CommandStaffRole.Deputy, 78, 92, 52, 84), O("li_ru", "Lý Nho", "dong_zhuo", CommandStaffRole.Strategist, 79, 34, 94, 89) };
            staffs["yuan_shao"] = new List<Officer> { O("yuan_shao", "Viên Thiệu", "yuan_shao", CommandStaffRole.Commander, 86, 72, 78, 82), O("yan_liang", "Nhan Lương", "yuan_shao", CommandStaffRole.Deputy, 80, 94, 48, 88), O("tian_feng", "Điền Phong", "yuan_shao", CommandStaffRole.Strategist, 83, 35, 95, 86) };
            staffs["yuan_shu"] = new List<Officer> { O("yuan_shu", "Viên Thuật", "yuan_shu", CommandStaffRole.Commander, 74, 62, 70, 68), O("ji_ling", "Kỷ Linh", "yuan_shu", CommandStaffRole.Deputy, 76, 86, 58, 89), O("yang_hong", "Dương Hoằng", "yuan_shu", CommandStaffRole.Strategist, 70, 30, 86, 84) };
            staffs["liu_biao"] = new List<Officer> { O("liu_biao", "Lưu Biểu", "liu_biao", CommandStaffRole.Commander, 78, 55, 82, 88), O("wen_ping", "Văn Sính", "liu_biao", CommandStaffRole.Deputy, 82, 84, 72, 91), O("kuai_yue", "Khoái Việt", "liu_biao", CommandStaffRole.Strategist, 79, 31, 91, 90) };
            staffs["liu_zhang"] = new List<Officer> { O("liu_zhang", "Lưu Chương", "liu_zhang", CommandStaffRole.Commander, 70, 48, 72, 84), O("zhang_ren", "Trương Nhậm", "liu_zhang", CommandStaffRole.Deputy, 83, 88, 75, 96), O("fa_zheng", "Pháp Chính", "liu_zhang", CommandStaffRole.Strategist, 82, 44, 95, 78) };
            staffs["meng_huo"] = new List<Officer> { O("meng_huo", "Mạnh Hoạch", "meng_huo", CommandStaffRole.Commander, 79, 91, 60, 88), O("zhu_rong", "Chúc Dung", "meng_huo", CommandStaffRole.Deputy, 76, 90, 68, 94), O("mulu", "Mộc Lộc Đại Vương", "meng_huo", CommandStaffRole.Strategist, 70, 72, 82, 83) };
        }
        /// <summary>
        /// Active and Wounded officers both count as usable. The result is a new list, so callers
        /// may change it without touching the roster. An unknown faction yields an empty list.
        /// </summary>
        public List<Officer> GetActiveStaff(string faction) { Seed(); var result = new List<Officer>(); if (staffs.TryGetValue(faction, out var list)) foreach (var o in list) if (o.state == OfficerBattleState.Active || o.state == OfficerBattleState.Wounded) result.Add(o); return result; }
        /// <summary>
        /// Returns the first usable officer with the role, in roster order. A successor appended by
        /// EnsureSuccessor is chosen only once earlier commanders are neither Active nor Wounded.
        /// Returns null when none match.
        /// </summary>
        public Officer GetOfficer(string faction, CommandStaffRole role) { Seed(); if (staffs.TryGetValue(faction, out var list)) foreach (var o in list) if (o.role == role && (o.state == OfficerBattleState.Active || o.state == OfficerBattleState.Wounded)) return o; return null; }
        /// <summary>
        /// Matches officerCode case-sensitively within the given faction and stops at the first
        /// match. A win adds 2 loyalty, up to 100. A loss sets Wounded with an 18% chance,
        /// otherwise leaves the state as it was, and removes 1 loyalty without going below 1.
        /// </summary>
        public void ApplyDuelResult(string faction, string officerCode, bool won) { Seed(); if (!staffs.TryGetValue(faction, out var list)) return; foreach (var o in list) if (o.code == officerCode) { if (won) o.loyalty = Mathf.Min(100, o.loyalty + 2); else { o.state = Random.value < .18f ? OfficerBattleState.Wounded : o.state; o.loyalty = Mathf.Max(1, o.loyalty - 1); } return; } }
        /// <summary>
        /// Maps a weighted staff score into the range .72 to 1.32. Each usable officer adds a blend
        /// of stats times a role weight: .52 for a Commander, .3 for a Deputy, .18 otherwise. The
        /// weights are summed, not averaged, so a larger staff scores higher. For the seeded wei
        /// roster with all four usable: 45.81 + 24.69 + 12.20 + 14.73 = 97.43, and .72 + 97.43 /
        /// 330 ≈ 1.015.
        /// </summary>
        public float CommandMultiplier(string faction)
        {
            Seed();
            if (!staffs.TryGetValue(faction, out var list))
            {
                // An unknown faction gets a neutral 1.0.
                return 1f;
            }

            var value = 0f;
            var count = 0;
            foreach (var o in list)
            {
                if (o.state != OfficerBattleState.Active && o.state != OfficerBattleState.Wounded)
                {
                    continue;
                }

                var weight = o.role == CommandStaffRole.Commander ? .52f : o.role == CommandStaffRole.Deputy ? .3f : .18f;
                value += (o.command * .55f + o.martial * .25f + o.intelligence * .2f) * weight;
                count++;
            }
            // With no usable officer the result is .62, below the clamp floor, so a known faction
            // that has lost its whole staff fights worse than any staffed one. Reaching the 1.32
            // top needs a summed score of 198.
            return count == 0 ? .62f : Mathf.Clamp(.72f + value / 330f, .72f, 1.32f);
        }
        /// <summary>
        /// Only the single smartest Active officer counts, so unlike CommandMultiplier, Wounded
        /// officers are ignored. On a tie the earlier officer is kept.
        /// </summary>
        public float StrategyMultiplier(string faction)
        {
            Seed();
            Officer best = null;
            if (staffs.TryGetValue(faction, out var list))
                foreach (var o in list)
                    if (o.state == OfficerBattleState.Active && (best == null || o.intelligence > best.intelligence))
                        best = o;
            // Intelligence 100 gives .75 + 100 / 300 ≈ 1.083, and reaching the 1.12 cap would need
            // more than 100. An unknown faction, or one with no Active officer, gets .72.
            return best == null ? .72f : Mathf.Clamp(.75f + best.intelligence / 300f, .75f, 1.12f);
        }
        /// <summary>
        /// Lists every officer whatever their state, as name plus the role's enum name, joined by
        /// bullets. An unknown faction returns a fixed text.
        /// </summary>
        public string StaffSummary(string faction) { Seed(); if (!staffs.TryGetValue(faction, out var list)) return "Không có bộ chỉ huy"; string s = ""; foreach (var o in list) s += (s.Length > 0 ? " • " : "") + o.name + " " + o.role; return s; }
        /// <summary>
        /// Each Active officer gets one roll, tested against rising thresholds, and the first band
        /// it falls under wins. Below severity×.035 the officer falls, below severity×.1 is
        /// captured, then defects if loyalty is under 82 and the roll is below severity×(.1 +
        /// risk×.22), and otherwise is wounded below severity×.32. At severity 1 with loyalty 58,
        /// risk is .42, so the defection band runs from .1 to .1924 and a roll of .15 defects.
        /// Severity 0 changes nobody.
        /// </summary>
        public void ResolveDefeat(string faction, float severity) { Seed(); if (!staffs.TryGetValue(faction, out var list)) return; severity = Mathf.Clamp01(severity); foreach (var o in list) { if (o.state != OfficerBattleState.Active) continue; float defectionRisk = (100 - o.loyalty) / 100f, roll = Random.value; if (roll < severity * .035f) { o.state = OfficerBattleState.Fallen; Log(o, "tử trận"); } else if (roll < severity * .1f) { o.state = OfficerBattleState.Captured; Log(o, "bị bắt"); } else if (defectionRisk > .18f && roll < severity * (.1f + defectionRisk * .22f)) { o.state = OfficerBattleState.Defected; Log(o, "đào tẩu"); } else if (roll < severity * .32f) { o.state = OfficerBattleState.Wounded; Log(o, "bị thương"); } } }
        /// <summary>
        /// Looks the code up in every faction, case-insensitively. An existing officer is returned
        /// unchanged, even if it belongs to another faction or is not Active, so repeated calls add
        /// no duplicates. Otherwise a new Active Commander is appended, creating the roster if the
        /// faction has none.
        /// </summary>
        public Officer EnsureSuccessor(string faction, string code, string name, int command, int martial, int intelligence, int loyalty) { Seed(); var existing = FindOfficerByCode(code); if (existing != null) return existing; var o = new Officer { code = code, name = name, faction = faction, role = CommandStaffRole.Commander, command = command, martial = martial, intelligence = intelligence, loyalty = loyalty, state = OfficerBattleState.Active }; if (!staffs.ContainsKey(faction)) staffs[faction] = new List<Officer>(); staffs[faction].Add(o); return o; }
        /// <summary>
        /// Searches all rosters in dictionary enumeration order, and the first match wins.
        /// </summary>
        public Officer FindOfficerByCode(string officerCode)
        {
            Seed();
            foreach (var kv in staffs)
                foreach (var o in kv.Value)
                    if (string.Equals(o.code, officerCode, System.StringComparison.OrdinalIgnoreCase))
                        return o;
            return null;
        }
        /// <summary>
        /// Gathers Captured officers from every faction into a new list. Each one stays in its
        /// original roster until RecruitCapturedOfficer moves it.
        /// </summary>
        public List<Officer> GetCapturedOfficers()
        {
            Seed();
            var result = new List<Officer>();
            foreach (var kv in staffs)
                foreach (var o in kv.Value)
                    if (o.state == OfficerBattleState.Captured)
                        result.Add(o);
            return result;
        }
        /// <summary>
        /// Matches the code case-sensitively within one faction. Returns false when the faction or
        /// the officer is missing, so callers can detect that nothing changed.
        /// </summary>
        public bool SetOfficerState(string faction, string officerCode, OfficerBattleState state)
        {
            Seed();
            if (!staffs.TryGetValue(faction, out var list))
            {
                return false;
            }

            foreach (var o in list)
            {
                if (o.code != officerCode)
                {
                    continue;
                }

                o.state = state;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Moves a Captured officer from its old roster to the end of newFaction's roster, so it is
        /// not chosen ahead of existing officers with the same role.
        /// </summary>
        public bool RecruitCapturedOfficer(string originalFaction, string officerCode, string newFaction)
        {
            Seed();
            if (!staffs.TryGetValue(originalFaction, out var src))
                return false;
            Officer cap = null;
            foreach (var o in src)
                if (o.code == officerCode && o.state == OfficerBattleState.Captured)
                {
                    cap = o;
                    break;
                }
            if (cap == null)
                return false;
            src.Remove(cap);
            cap.faction = newFaction;
            // Integer division halves loyalty before the bonus is added: 58 becomes 29 + 20 = 49,
            // 99 becomes 69, and 1 becomes 20, which the clamp raises to 25.
            cap.loyalty = Mathf.Clamp(cap.loyalty / 2 + 20, 25, 70);
            cap.state = OfficerBattleState.Active;
            if (!staffs.ContainsKey(newFaction))
                staffs[newFaction] = new List<Officer>();
            staffs[newFaction].Add(cap);
            return true;
        }
        /// <summary>
        /// Only Active officers lose loyalty. A missing controller falls back to a neutral value:
        /// shield 0 and modifiers 1.
        /// </summary>
        public void ReduceLoyalty(string faction, int amount) {
            Seed();
            if (!staffs.TryGetValue(faction, out var list))
                return;
            foreach (var o in list)
            {
                if (o.state != OfficerBattleState.Active)
                    continue;
                var shield = OfficerRelationshipController.Instance != null ? OfficerRelationshipController.Instance.LoyaltyShield(o.code) : 0f;
                var succession = DynastySuccessionController.Instance != null ? DynastySuccessionController.Instance.LoyaltyModifier(faction) : 1f;
                var imperial = ImperialCourtController.Instance != null ? ImperialCourtController.Instance.StrategicModifier(faction) : 1f;
                // Each modifier enters as 2 minus itself, so a value above 1 shrinks the loss and
                // one below 1 enlarges it. Amount 10, shield 2, succession 1.2 and imperial .9
                // give 8 × .8 × 1.1 = 7.04, rounded to 7. A negative product is raised to 0, so
                // loyalty never rises here.
                var reduced = Mathf.Max(0, Mathf.RoundToInt((amount - shield) * (2f - succession) * (2f - imperial)));
                o.loyalty = Mathf.Max(1, o.loyalty - reduced);
            }
        }
        /// <summary>
        /// Targets the Active officer with the highest threat score: a Strategist scores
        /// intelligence × 1.12 and any other role scores command, and ties keep the earlier
        /// officer. In the seeded wei roster with all officers Active, sima_yi's 99 × 1.12 = 110.88
        /// beats cao_cao's 94.
        /// </summary>
        public bool AttemptAssassination(string faction, float chance) {
            Seed();
            if (!staffs.TryGetValue(faction, out var list))
                return false;
            Officer target = null;
            var best = float.MinValue;
            foreach (var o in list)
            {
                if (o.state != OfficerBattleState.Active)
                    continue;
                var value = o.role == CommandStaffRole.Strategist ? o.intelligence * 1.12f : o.command;
                if (value <= best)
                    continue;
                best = value;
                target = o;
            }
            // The success roll is made only once a target exists. Chance is clamped to 0..1, so a
            // chance of 1 always succeeds.
            if (target == null || Random.value > Mathf.Clamp01(chance))
                return false;
            // A hit kills with a 25% chance and otherwise wounds, and the log text is chosen from
            // the resulting state.
            target.state = Random.value < .25f ? OfficerBattleState.Fallen : OfficerBattleState.Wounded;
            GameEventLog.Instance?.Add("ÁM SÁT: " + target.name + " của " + FactionVisualRegistry.ShortName(faction) + " " + (target.state == OfficerBattleState.Fallen ? "tử trận" : "bị trọng thương") + ".");
            return true;
        }
        /// <summary>
        /// Adds 4 loyalty, capped at 100, to Active and Wounded officers. The log entry is written
        /// even when no officer qualifies.
        /// </summary>
        public void RewardOfficers(string faction)
        {
            Seed();
            if (!staffs.TryGetValue(faction, out var list))
                return;
            foreach (var o in list)
                if (o.state == OfficerBattleState.Active || o.state == OfficerBattleState.Wounded)
                    o.loyalty = Mathf.Min(100, o.loyalty + 4);
            GameEventLog.Instance?.Add("BAN THƯỞNG: " + FactionVisualRegistry.ShortName(faction) + " tăng Trung Thành bộ chỉ huy.");
        }
        /// <summary>
        /// Writes nothing when no event log exists, and takes the faction name from the officer's
        /// own faction field.
        /// </summary>
        private static void Log(Officer o, string r)
        {
            if (GameEventLog.Instance != null)
                GameEventLog.Instance.Add("TƯỚNG LĨNH: " + o.name + " của " + FactionVisualRegistry.ShortName(o.faction) + " " + r + ".");
        }

        /// <summary>
        /// Drawn only while the gameplay UI and the nation_strategy window are both visible. The
        /// rows are fixed to wei, shu and wu, 39 pixels apart, which fits three rows into the
        /// 158-pixel box starting 27 pixels down.
        /// </summary>
        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible || !RtsUiWindowManager.IsVisible("nation_strategy", true))
                return;

            Rect panel = new Rect(Screen.width - 455f, 335f, 435f, 158f);
            GUI.Box(panel, "QUÂN ĐOÀN • CHỦ TƯỚNG • QUÂN SƯ");
            float y = panel.y + 27f;
            foreach (var faction in new[] { "wei", "shu", "wu" })
            {
                GUI.Label(new Rect(panel.x + 12f, y, 335f, 20f),
                    FactionVisualRegistry.ShortName(faction) + " • " + StaffSummary(faction));
                if (GUI.Button(new Rect(panel.x + 350f, y - 2f, 72f, 22f),
                    RtsUiIconRegistry.ContentWithText(UiIconId.Gold, "THƯỞNG", "Ban thưởng cho bộ tham mưu")))
                    RewardOfficers(faction);
                y += 39f;
            }
        }
    }
}

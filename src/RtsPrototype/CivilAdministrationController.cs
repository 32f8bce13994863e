/*
 * Runs the civil administration: recruited heroes are appointed to the enabled civil offices from
 * game data, and each appointment is saved to PlayerPrefs under a per-office key and restored in
 * Awake. Update pays each staffed office's resource yield into the PlayerEconomy on that office's
 * own timer. The same hero stats that size those yields also produce the recruitment and
 * construction multipliers read through the public getters. The OnGUI window, shown only once a
 * recruitment hall exists, is where offices are chosen and heroes appointed or removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class CivilAdministrationController : MonoBehaviour
    {
        public static CivilAdministrationController Instance { get; private set; }
        /// <summary>
        /// Office code to hero code, ignoring case. Appoint keeps each hero in at most one office.
        /// </summary>
        private readonly Dictionary<string,string> appointments = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Time.time at which each office next pays out. The entry is kept when an office is
        /// vacated, and Update skips it until the office is filled again.
        /// </summary>
        private readonly Dictionary<string,float> nextTick = new Dictionary<string,float>(StringComparer.OrdinalIgnoreCase);
        private Rect windowRect = new Rect(500, 76, 640, 590);
        private Vector2 scroll;
        private bool panelOpen;
        private string selectedOffice = "governor";
        public string LastStatus { get; private set; } = "Nội chính chưa phân công";

        private void Awake()
        {
            Instance = this;
            foreach (var office in ThreeKingdomsGameData.GetCivilOffices())
            {
                // Disabled or null offices get no restored appointment and no timer, so Update
                // never reaches them.
                if (office == null || office.enabled == 0) continue;
                string saved = PlayerPrefs.GetString(PrefKey(office.officeCode), string.Empty);
                if (!string.IsNullOrWhiteSpace(saved)) appointments[office.officeCode] = saved;
                // The first payout comes one full interval after load, never sooner than 10
                // seconds even if tickSeconds is smaller or zero.
                nextTick[office.officeCode] = Time.time + Mathf.Max(10f, office.tickSeconds);
            }
        }
        private void OnDestroy() { if (Instance == this) Instance = null; }
        public void TogglePanel(bool visible) { panelOpen = visible; }
        private void Update()
        {
            var economy = FindAnyObjectByType<PlayerEconomy>();
            // With no economy in the scene, due offices are not paid and their timers are not
            // moved forward. They then pay once on the first frame an economy exists.
            if (economy == null) return;
            foreach (var office in ThreeKingdomsGameData.GetCivilOffices())
            {
                if (office == null || office.enabled == 0) continue;
                if (!appointments.ContainsKey(office.officeCode)) continue;
                if (!nextTick.TryGetValue(office.officeCode, out float due) || Time.time < due) continue;
                // The next due time is counted from now, not from the old due time, so a late
                // frame delays the later ticks instead of paying twice.
                nextTick[office.officeCode] = Time.time + Mathf.Max(10f, office.tickSeconds);
                ApplyTick(economy, office);
            }
        }
        public string GetHeroCode(string officeCode) { return appointments.TryGetValue(officeCode, out string hero) ? hero : string.Empty; }
        public bool Appoint(string officeCode, string heroCode)
        {
            var office = ThreeKingdomsGameData.GetCivilOffice(officeCode); var hero = ThreeKingdomsGameData.GetHeroByCode(heroCode); var heroController = HeroController.Instance;
            // Fails without changing anything when the office or hero code is unknown, the hero
            // controller is missing, or the hero is not recruited.
            if (office == null || hero == null || heroController == null || !heroController.IsHeroRecruited(heroCode)) return false;
            // Clears any office the hero already holds, so a hero sits in one office at a time.
            // ToArray copies the keys first because removing entries while enumerating the
            // dictionary would throw.
            foreach (var key in appointments.Where(k => string.Equals(k.Value, heroCode, StringComparison.OrdinalIgnoreCase)).Select(k => k.Key).ToArray()) { appointments.Remove(key); PlayerPrefs.DeleteKey(PrefKey(key)); }
            // The hero's canonical code from the data record is stored, not the caller's spelling.
            // The office timer restarts, so a new appointee waits a full interval before the first
            // payout.
            appointments[officeCode] = hero.code; PlayerPrefs.SetString(PrefKey(officeCode), hero.code); PlayerPrefs.Save(); nextTick[officeCode] = Time.time + Mathf.Max(10f, office.tickSeconds);
            LastStatus = hero.name + " nhậm chức " + office.name; GameEventLog.Instance?.Add("NỘI CHÍNH: " + LastStatus + ".");
            return true;
        }
        public void Vacate(string officeCode)
        {
            // Works even when the office is already empty.
            appointments.Remove(officeCode); PlayerPrefs.DeleteKey(PrefKey(officeCode)); PlayerPrefs.Save();
            var office = ThreeKingdomsGameData.GetCivilOffice(officeCode); LastStatus = office != null ? "Bãi nhiệm " + office.name : "Đã bãi nhiệm";
        }
        public float GetRecruitmentEfficiency() { return OfficeEfficiency("military_officer"); }
        public float GetConstructionEfficiency() { return OfficeEfficiency("works_officer"); }
        /// <summary>
        /// Multiplier for an office: 1 when it is unstaffed or unknown, otherwise capped at 1.35.
        /// For example, flatBonus 0.05 plus stat 80 × 0.003 gives 1.29.
        /// </summary>
        private float OfficeEfficiency(string officeCode)
        {
            var office = ThreeKingdomsGameData.GetCivilOffice(officeCode); var hero = ThreeKingdomsGameData.GetHeroByCode(GetHeroCode(officeCode));
            if (office == null || hero == null) return 1f;
            int stat = PreferredStat(hero, office.preferredStat);
            return Mathf.Clamp(1f + office.flatBonus + stat * office.efficiencyPerPoint, 1f, 1.35f);
        }
        private void ApplyTick(PlayerEconomy economy, CivilOfficeDataRecord office)
        {
            var hero = ThreeKingdomsGameData.GetHeroByCode(GetHeroCode(office.officeCode)); if (hero == null) return;
            // The same bonus as OfficeEfficiency but without the base 1, clamped to 0–0.35.
            int stat = PreferredStat(hero, office.preferredStat); float bonus = Mathf.Clamp(office.flatBonus + stat * office.efficiencyPerPoint, 0f, 0.35f);
            // The yield runs from 4 at zero bonus to round(4 + 6.3) = 10 at the 0.35 cap.
            int amount = Mathf.Max(1, Mathf.RoundToInt(4f + 18f * bonus));
            if (office.economyType == "food" || office.economyType == "supply") economy.Add(ResourceType.Food, amount);
            else if (office.economyType == "construction") economy.Add(ResourceType.Wood, amount);
            else if (office.economyType == "general") { economy.Add(ResourceType.Food, Mathf.Max(1, amount / 2)); economy.Add(ResourceType.Wood, Mathf.Max(1, amount / 2)); economy.Add(ResourceType.Gold, Mathf.Max(1, amount / 3)); }
            else if (office.economyType == "recruitment") economy.Add(ResourceType.Gold, Mathf.Max(1, amount / 2));
            // Unknown economy types pay nothing, but the status line still updates.
            LastStatus = office.name + " " + hero.name + " • hiệu suất +" + Mathf.RoundToInt(bonus*100f) + "%";
        }
        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            if (!panelOpen) return;
            windowRect = GUI.Window(8261, windowRect, DrawWindow, "CHIÊU HIỀN QUÁN — NỘI CHÍNH");
        }
        private void DrawWindow(int id)
        {
            // Without a recruitment hall the window shows only a notice, a close button and the
            // drag bar.
            var heroes = HeroController.Instance; if (heroes == null || !heroes.HasRecruitmentHall)
            {
                GUI.Label(new Rect(18,38,590,40),"Cần Chiêu Hiền Quán để bổ nhiệm quan Nội Chính.");
                if (GUI.Button(new Rect(495,535,120,32), RtsUiIconRegistry.ContentWithText(UiIconId.Close, "ĐÓNG", "Đóng bảng nội chính"))) panelOpen=false;
                GUI.DragWindow(new Rect(0,0,640,28)); return;
            }
            var offices = ThreeKingdomsGameData.GetCivilOffices().Where(o => o != null && o.enabled != 0).ToArray();
            GUI.Label(new Rect(18,34,590,22),"QUAN CHỨC DÂN SỰ — dữ liệu chức vụ lấy từ Server DB");
            for (int i=0;i<offices.Length;i++)
            {
                // Office buttons sit in a three-column grid: column i%3 is 198 px apart and row
                // i/3 is 58 px apart.
                var office = offices[i]; var x = 18f + (i%3)*198f; var y=62f + (i/3)*58f;
                var hero = ThreeKingdomsGameData.GetHeroByCode(GetHeroCode(office.officeCode));
                bool selectedOffice = string.Equals(this.selectedOffice, office.officeCode, StringComparison.OrdinalIgnoreCase);
                var oldColor = GUI.color;
                if (selectedOffice) GUI.color = RtsUiIconRegistry.StateTint(RtsUiVisualState.Selected);
                var officeContent = RtsUiIconRegistry.ContentWithText(UiIconId.HouseholdOffice, office.name + "\n" + (hero != null ? hero.name : "[Trống]"), selectedOffice ? "Chức vụ đang chọn" : "Chọn chức vụ");
                if (GUI.Button(new Rect(x,y,188,50), officeContent)) this.selectedOffice=office.officeCode;
                GUI.color = oldColor;
            }
            var current = ThreeKingdomsGameData.GetCivilOffice(selectedOffice);
            if (current != null)
                GUI.Label(new Rect(18,180,590,44), current.description + "\nHiệu quả hiện tại: x" + OfficeEfficiency(current.officeCode).ToString("0.00"));
            var allHeroes = heroes.FactionHeroes ?? Array.Empty<HeroDataRecord>();
            // The scroll content is 56 px per hero and never shorter than the 235 px view, so
            // short lists do not scroll.
            var viewHero=new Rect(16,235,608,245); var content=new Rect(0,0,580,Mathf.Max(235,allHeroes.Length*56));
            scroll=GUI.BeginScrollView(viewHero,scroll,content);
            // The finally block makes sure EndScrollView always pairs with BeginScrollView and
            // that GUI.enabled is restored, even if drawing a row throws.
            try
            {
                for(int i=0;i<allHeroes.Length;i++)
                {
                    var hero=allHeroes[i]; if(hero==null)continue; var y=i*56f; var recruited=heroes.IsHeroRecruited(hero.code);
                    bool assigned = string.Equals(GetHeroCode(selectedOffice), hero.code, StringComparison.OrdinalIgnoreCase);
                    GUI.Box(new Rect(0,y,565,51),GUIContent.none);
                    GUI.Label(new Rect(7,y+5,350,20),hero.name+" • Võ "+hero.martial+" • Trí "+hero.intelligence+" • Thống "+hero.command);
                    GUI.Label(new Rect(7,y+27,350,18),"Phù hợp: "+BestCivilStat(hero));
                    // The button is greyed out for heroes not yet recruited. Appoint checks
                    // recruitment again on its own.
                    GUI.enabled=recruited;
                    // The button is evaluated before the !assigned test, so it is drawn for every
                    // hero. Clicking the hero who already holds the office does nothing.
                    if(GUI.Button(new Rect(400,y+8,150,34), assigned ? RtsUiIconRegistry.ContentWithText(UiIconId.Selected, "ĐANG NHẬM CHỨC", "Võ tướng đang giữ chức vụ") : RtsUiIconRegistry.ContentWithText(UiIconId.Confirm, "BỔ NHIỆM", "Bổ nhiệm võ tướng vào chức vụ")) && !assigned)
                        Appoint(selectedOffice,hero.code);
                    GUI.enabled=true;
                }
            }
            finally { GUI.enabled=true; GUI.EndScrollView(); }
            GUI.Label(new Rect(18,490,590,22),LastStatus);
            if(GUI.Button(new Rect(18,520,170,32), RtsUiIconRegistry.ContentWithText(UiIconId.Cancel, "BÃI NHIỆM", "Bãi nhiệm chức vụ hiện tại"))) Vacate(selectedOffice);
            if(GUI.Button(new Rect(495,535,120,32), RtsUiIconRegistry.ContentWithText(UiIconId.Close, "ĐÓNG", "Đóng bảng nội chính"))) panelOpen=false;
            GUI.DragWindow(new Rect(0,0,640,28));
        }
        /// <summary>
        /// Any stat name other than command or martial, including null, falls back to intelligence.
        /// </summary>
        private static int PreferredStat(HeroDataRecord h,string stat){ if(string.Equals(stat,"command",StringComparison.OrdinalIgnoreCase))return h.command; if(string.Equals(stat,"martial",StringComparison.OrdinalIgnoreCase))return h.martial; return h.intelligence; }
        /// <summary>
        /// Ties go to intelligence.
        /// </summary>
        private static string BestCivilStat(HeroDataRecord h){ return h.intelligence>=h.command?"Trí "+h.intelligence:"Thống "+h.command; }
        private static string PrefKey(string officeCode){ return "RTS.CivilOffice."+officeCode; }
    }
}

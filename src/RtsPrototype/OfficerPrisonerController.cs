/*
 * Tracks captured officers as prisoners and decides their fate, alongside a table of officer
 * relationships that shapes those decisions. OfficerPrisonerController polls the command staff
 * every 4 seconds for captured officers and assigns each a captor faction. Every 14 seconds it
 * advances time held and may resolve at most one prisoner by recruiting, ransoming, releasing or
 * exchanging; the panel lets the player do the same or execute. A resolution pushes a state change
 * to the command staff and drops the prisoner only when that change succeeds.
 * OfficerRelationshipController answers recruitment, rescue, loyalty and duel queries from a small
 * seeded list of officer pairs, and periodically raises the loyalty of survivors whose bonded
 * partner has fallen.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class OfficerPrisonerController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently awakened component wins; OnDestroy clears it only if
        /// it still points at this component.
        /// </summary>
        public static OfficerPrisonerController Instance { get; private set; }
        /// <summary>
        /// Keyed by origin faction and officer code joined with a bar, compared case-insensitively,
        /// so the same code in two factions gives two prisoners.
        /// </summary>
        private readonly Dictionary<string, Prisoner> prisoners = new Dictionary<string, Prisoner>(System.StringComparer.OrdinalIgnoreCase);
        private string lastEvent = "Chưa có tù binh danh tướng.";
        /// <summary>
        /// Both timers start at zero, so the first Update runs a sync and an AI pass at once.
        /// </summary>
        private float nextSync;
        private float nextAi;

        /// <summary>
        /// Loyalty is copied once at capture; later changes here, such as refused recruitment, do
        /// not flow back to the command staff.
        /// </summary>
        private sealed class Prisoner
        {
            public string officerCode = "";
            public string name = "";
            public string originFaction = "";
            public string captorFaction = "";
            public int loyalty;
            public int turnsHeld;
            public PrisonerDisposition disposition;
        }

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Update()
        {
            // Sync runs every 4 seconds and AI every 14, so a new prisoner normally exists for a
            // few sync passes before its first turn is counted.
            if (Time.time >= nextSync) { nextSync = Time.time + 4f; SyncCaptured(); }
            if (Time.time >= nextAi) { nextAi = Time.time + 14f; AiProcess(); }
        }

        private void SyncCaptured()
        {
            var staff = ArmyCommandStaffController.Instance;
            if (staff == null) return;
            // Officers already keyed are skipped, so a captured officer is added, and its captor
            // chosen, only once while it stays in the dictionary.
            foreach (var officer in staff.GetCapturedOfficers())
            {
                string key = officer.faction + "|" + officer.code;
                if (prisoners.ContainsKey(key)) continue;
                string captor = ChooseCaptor(officer.faction);
                prisoners[key] = new Prisoner { officerCode = officer.code, name = officer.name, originFaction = officer.faction, captorFaction = captor, loyalty = officer.loyalty };
                lastEvent = officer.name + " bị giam tại " + FactionVisualRegistry.ShortName(captor) + ".";
                GameEventLog.Instance?.Add("TÙ BINH: " + lastEvent);
            }
        }

        /// <summary>
        /// Picks the nearest hostile faction among the three fixed candidates by standing army
        /// position. Ties go to the earlier candidate because the comparison is strict; without the
        /// army controller every position is zero, so the first hostile candidate wins.
        /// </summary>
        private string ChooseCaptor(string origin)
        {
            string best = "";
            float dist = float.MaxValue;
            Vector3 from = StandingFactionArmyController.Instance != null ? StandingFactionArmyController.Instance.GetArmyPosition(origin) : Vector3.zero;
            string[] candidates = { "wei", "shu", "wu" };
            foreach (string f in candidates)
            {
                // The origin faction and any non-hostile faction cannot be captors.
                if (f == origin || !FactionCombatRules.AreHostile(origin, f)) continue;
                Vector3 pos = StandingFactionArmyController.Instance != null ? StandingFactionArmyController.Instance.GetArmyPosition(f) : Vector3.zero;
                float d = Vector3.Distance(from, pos);
                if (d < dist) { dist = d; best = f; }
            }
            if (!string.IsNullOrEmpty(best)) return best;
            // With no hostile candidate, a wei officer goes to shu and every other origin,
            // including unknown ones, goes to wei.
            return origin == "wei" ? "shu" : "wei";
        }

        /// <summary>
        /// Only one prisoner is resolved per pass: each branch breaks after Resolve, so prisoners
        /// later in the snapshot keep their turn count unchanged that pass.
        /// </summary>
        private void AiProcess()
        {
            // Iterates a copy because Resolve removes entries from the dictionary during the loop.
            var snapshot = new List<KeyValuePair<string, Prisoner>>(prisoners);
            foreach (var pair in snapshot)
            {
                var p = pair.Value;
                p.turnsHeld++;
                var rel = OfficerRelationshipController.Instance;
                // A rescue needs at least two turns held, a bonded officer still active in the
                // origin faction, and a 22% roll.
                if (p.turnsHeld >= 2 && rel != null && rel.HasRescueBond(p.officerCode, p.originFaction) && UnityEngine.Random.value < 0.22f)
                {
                    Resolve(pair.Key, p, PrisonerDisposition.Exchange);
                    // Written after Resolve has already logged its own message, so the panel shows
                    // the rescue text while the log shows the exchange text.
                    lastEvent = "Thân hữu gây sức ép cứu " + p.name + " khỏi nhà lao.";
                    break;
                }
                // Low-loyalty prisoners get a recruitment attempt; each refusal adds 3 loyalty, so
                // one at 55 rises to 58 and is no longer tried by this rule.
                if (p.loyalty <= 55 && p.turnsHeld >= 2) { Resolve(pair.Key, p, PrisonerDisposition.Recruit); break; }
                // Very loyal prisoners (92 or more) are freed after three turns.
                if (p.loyalty >= 92 && p.turnsHeld >= 3) { Resolve(pair.Key, p, PrisonerDisposition.Release); break; }
                // After four turns any remaining prisoner has a 28% chance each pass of being
                // ransomed.
                if (p.turnsHeld >= 4 && UnityEngine.Random.value < 0.28f) { Resolve(pair.Key, p, PrisonerDisposition.Ransom); break; }
            }
        }

        /// <summary>
        /// Returns true only when the command staff accepted the change; on false the prisoner
        /// stays and can be resolved again later. The event log is written whether or not anything
        /// changed.
        /// </summary>
        private bool Resolve(string key, Prisoner p, PrisonerDisposition action)
        {
            var staff = ArmyCommandStaffController.Instance;
            if (staff == null || p == null) return false;
            bool changed = false;
            switch (action)
            {
                case PrisonerDisposition.Recruit:
                    // Base chance falls with loyalty: loyalty 30 gives 0.68 - 0.2 = 0.48, and
                    // loyalty 102 or more would give zero.
                    float chance = Mathf.Clamp01(0.68f - p.loyalty / 150f);
                    var recruitRel = OfficerRelationshipController.Instance;
                    // The relationship modifier lies between 0.18 and 1.25, so bonds to officers
                    // outside the captor faction can cut the 0.48 above to about 0.09.
                    if (recruitRel != null) chance *= recruitRel.RecruitmentModifier(p.officerCode, p.captorFaction);
                    // A failed roll keeps the prisoner and raises its stored loyalty by 3, capped
                    // at 100, which lowers the next chance.
                    if (UnityEngine.Random.value <= chance)
                    {
                        changed = staff.RecruitCapturedOfficer(p.originFaction, p.officerCode, p.captorFaction);
                        if (changed) lastEvent = p.name + " quy hàng " + FactionVisualRegistry.ShortName(p.captorFaction) + ".";
                    }
                    else { p.loyalty = Mathf.Min(100, p.loyalty + 3); lastEvent = p.name + " cự tuyệt chiêu hàng."; }
                    break;
                case PrisonerDisposition.Ransom:
                    changed = staff.SetOfficerState(p.originFaction, p.officerCode, OfficerBattleState.Active);
                    // Ransom returns the officer to active service and gives the captor 5 morale.
                    if (changed) { StandingFactionArmyController.Instance?.RestoreMorale(p.captorFaction, 5f); lastEvent = p.name + " được chuộc về; " + FactionVisualRegistry.ShortName(p.captorFaction) + " nhận lợi ích chiến phí."; }
                    break;
                case PrisonerDisposition.Release:
                    changed = staff.SetOfficerState(p.originFaction, p.officerCode, OfficerBattleState.Active);
                    // Release and execution move the captor's legitimacy by +2 and -3
                    // respectively.
                    if (changed) { FactionCollapseRestorationController.Instance?.AdjustLegitimacy(p.captorFaction, 2f, "Phóng thích danh tướng"); lastEvent = p.name + " được phóng thích để lấy danh nghĩa."; }
                    break;
                case PrisonerDisposition.Execute:
                    changed = staff.SetOfficerState(p.originFaction, p.officerCode, OfficerBattleState.Fallen);
                    if (changed) { FactionCollapseRestorationController.Instance?.AdjustLegitimacy(p.captorFaction, -3f, "Xử trảm tù binh"); lastEvent = p.name + " bị xử trảm."; }
                    break;
                case PrisonerDisposition.Exchange:
                    changed = staff.SetOfficerState(p.originFaction, p.officerCode, OfficerBattleState.Active);
                    if (changed) lastEvent = p.name + " được trao đổi tù binh.";
                    break;
                default: return false;
            }
            // Removal happens only here, after a successful state change.
            if (changed) prisoners.Remove(key);
            GameEventLog.Instance?.Add("TÙ BINH: " + lastEvent);
            return changed;
        }

        /// <summary>
        /// Drawn only when gameplay UI is visible and the strategy window is open; the panel sits
        /// 238 pixels above the bottom edge.
        /// </summary>
        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            if (!RtsUiWindowManager.IsVisible("nation_strategy", true)) return;
            Rect panel = new Rect(20f, Screen.height - 238f, 555f, 218f);
            GUI.Box(panel, "NHÀ LAO • TÙ BINH DANH TƯỚNG");
            GUI.Label(new Rect(panel.x + 12f, panel.y + 26f, 525f, 20f), lastEvent);
            float y = panel.y + 51f;
            int shown = 0;
            foreach (var pair in new List<KeyValuePair<string, Prisoner>>(prisoners))
            {
                // At most four prisoners get rows; the rest are held but not shown.
                if (shown >= 4) break;
                var p = pair.Value;
                GUI.Label(new Rect(panel.x + 12f, y, 235f, 20f), p.name + " • " + FactionVisualRegistry.ShortName(p.originFaction) + " → " + FactionVisualRegistry.ShortName(p.captorFaction) + " • Trung " + p.loyalty);
                float x = panel.x + 252f;
                // Each button breaks the loop after resolving, so at most one action runs per GUI
                // event.
                if (GUI.Button(new Rect(x, y - 2f, 60f, 22f), RtsUiIconRegistry.ContentWithText(UiIconId.RecruitmentHall, "CHIÊU", "Chiêu mộ tù tướng"))) { Resolve(pair.Key, p, PrisonerDisposition.Recruit); break; }
                if (GUI.Button(new Rect(x + 64f, y - 2f, 58f, 22f), RtsUiIconRegistry.ContentWithText(UiIconId.Gold, "CHUỘC", "Nhận tiền chuộc tù tướng"))) { Resolve(pair.Key, p, PrisonerDisposition.Ransom); break; }
                if (GUI.Button(new Rect(x + 126f, y - 2f, 58f, 22f), RtsUiIconRegistry.ContentWithText(UiIconId.Friendly, "THẢ", "Thả tù tướng"))) { Resolve(pair.Key, p, PrisonerDisposition.Release); break; }
                if (GUI.Button(new Rect(x + 188f, y - 2f, 68f, 22f), RtsUiIconRegistry.ContentWithText(UiIconId.Critical, "XỬ TRẢM", "Xử trảm tù tướng"))) { Resolve(pair.Key, p, PrisonerDisposition.Execute); break; }
                y += 35f;
                shown++;
            }
            // Shown only when no prisoners are held at all.
            if (prisoners.Count == 0) GUI.Label(new Rect(panel.x + 12f, panel.y + 76f, 500f, 20f), "Nhà lao hiện không có danh tướng bị bắt.");
        }
    }

    public sealed class OfficerRelationshipController : MonoBehaviour
    {
        public static OfficerRelationshipController Instance { get; private set; }
        private readonly List<Relation> relations = new List<Relation>();
        private string lastEvent = "Quan hệ danh tướng ổn định.";
        private float nextTick;

        /// <summary>
        /// A relation is undirected for most queries; only the loyalty tick treats a as the fallen
        /// partner and b as the survivor.
        /// </summary>
        private sealed class Relation
        {
            public string a = "";
            public string b = "";
            public OfficerRelationType type;
            public int strength;
        }

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }
        /// <summary>
        /// Seed also runs at the start of every query, so callers reaching this component before
        /// Start still see the relations.
        /// </summary>
        private void Start() { Seed(); }

        private void Seed()
        {
            // The count guard makes repeated Seed calls a no-op.
            if (relations.Count > 0) return;
            Add("liu_bei", "guan_yu", OfficerRelationType.OathBrother, 100);
            Add("liu_bei", "zhuge_liang", OfficerRelationType.LordRetainer, 96);
            Add("cao_cao", "xiahou_dun", OfficerRelationType.LordRetainer, 96);
            Add("cao_cao", "guo_jia", OfficerRelationType.Friend, 91);
            Add("sun_quan", "zhou_yu", OfficerRelationType.LordRetainer, 94);
            Add("zhou_yu", "zhuge_liang", OfficerRelationType.Rival, 88);
            Add("cao_cao", "liu_bei", OfficerRelationType.Rival, 82);
            Add("guan_yu", "cao_cao", OfficerRelationType.Rival, 76);
        }

        /// <summary>
        /// Strength is clamped to 1..100 before storing.
        /// </summary>
        private void Add(string a, string b, OfficerRelationType type, int strength) { relations.Add(new Relation { a = a, b = b, type = type, strength = Mathf.Clamp(strength, 1, 100) }); }

        /// <summary>
        /// Starts at 1 and multiplies a penalty for each relation of the officer whose partner is
        /// found. Oath or lord bonds outside the captor faction cost 0.45, friends outside it 0.75,
        /// rivals inside it 0.7. Two such bonds plus a rival give 0.45 × 0.45 × 0.7 ≈ 0.14, clamped
        /// up to 0.18.
        /// </summary>
        public float RecruitmentModifier(string officerCode, string captorFaction)
        {
            Seed();
            float m = 1f;
            foreach (var r in relations)
            {
                if (r.a != officerCode && r.b != officerCode) continue;
                string other = r.a == officerCode ? r.b : r.a;
                var o = ArmyCommandStaffController.Instance?.FindOfficerByCode(other);
                if (o == null) continue;
                bool sameCaptor = string.Equals(o.faction, captorFaction, System.StringComparison.OrdinalIgnoreCase);
                // Oath and lord bonds skip the friend and rival checks even when the partner
                // serves the captor.
                if (r.type == OfficerRelationType.OathBrother || r.type == OfficerRelationType.LordRetainer)
                {
                    if (!sameCaptor) m *= 0.45f;
                    continue;
                }
                if (r.type == OfficerRelationType.Friend && !sameCaptor) m *= 0.75f;
                else if ((r.type == OfficerRelationType.Rival || r.type == OfficerRelationType.Nemesis) && sameCaptor) m *= 0.7f;
            }
            // Every factor is below 1, so the result never exceeds 1 despite the upper clamp.
            return Mathf.Clamp(m, 0.18f, 1.25f);
        }

        /// <summary>
        /// Uses the strongest oath or lord bond only, scaled by 0.06: strength 100 gives 6, 96
        /// gives 5.76, and no such bond gives 0.
        /// </summary>
        public float LoyaltyShield(string officerCode)
        {
            Seed();
            float shield = 0f;
            foreach (var r in relations)
            {
                if (r.a != officerCode && r.b != officerCode) continue;
                if (r.type == OfficerRelationType.OathBrother || r.type == OfficerRelationType.LordRetainer) shield = Mathf.Max(shield, r.strength * 0.06f);
            }
            return shield;
        }

        public float DuelModifier(string a, string b)
        {
            Seed();
            foreach (var r in relations)
            {
                // The first relation matching the pair in either order decides: nemesis 1.18,
                // rival 1.10, oath brother 0.72, anything else 1.
                if ((r.a == a && r.b == b) || (r.a == b && r.b == a))
                    return r.type == OfficerRelationType.Nemesis ? 1.18f : r.type == OfficerRelationType.Rival ? 1.10f : r.type == OfficerRelationType.OathBrother ? 0.72f : 1f;
            }
            return 1f;
        }

        /// <summary>
        /// True if any oath, lord or friend partner of the officer is active in the given faction.
        /// Unlike RecruitmentModifier, the faction match here is case-sensitive.
        /// </summary>
        public bool HasRescueBond(string officerCode, string faction)
        {
            Seed();
            foreach (var r in relations)
            {
                if (r.a != officerCode && r.b != officerCode) continue;
                if (r.type != OfficerRelationType.OathBrother && r.type != OfficerRelationType.LordRetainer && r.type != OfficerRelationType.Friend) continue;
                string other = r.a == officerCode ? r.b : r.a;
                var o = ArmyCommandStaffController.Instance?.FindOfficerByCode(other);
                if (o != null && o.faction == faction && o.state == OfficerBattleState.Active) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs every 18 seconds; the first frame runs at once because the timer starts at zero.
        /// </summary>
        private void Update()
        {
            if (Time.time < nextTick) return;
            nextTick = Time.time + 18f;
            Seed();
            foreach (var r in relations)
            {
                if (r.type != OfficerRelationType.OathBrother && r.type != OfficerRelationType.LordRetainer) continue;
                var staff = ArmyCommandStaffController.Instance;
                var a = staff?.FindOfficerByCode(r.a);
                var b = staff?.FindOfficerByCode(r.b);
                // Only the partner stored second gains loyalty, and only while the first has
                // fallen and the second is active.
                if (a != null && b != null && a.state == OfficerBattleState.Fallen && b.state == OfficerBattleState.Active)
                {
                    // Repeats every tick while the condition holds, adding 2 each time up to 100.
                    b.loyalty = Mathf.Min(100, b.loyalty + 2);
                    lastEvent = b.name + " ghi nhớ cái chết của " + a.name + ".";
                }
            }
        }

        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            if (!RtsUiWindowManager.IsVisible("nation_strategy", true)) return;
            Rect panel = new Rect(590f, Screen.height - 238f, 500f, 218f);
            GUI.Box(panel, "QUAN HỆ DANH TƯỚNG • TRUNG NGHĨA");
            float y = panel.y + 28f; int shown = 0;
            foreach (var r in relations)
            {
                // Only the first six seeded relations are listed.
                if (shown >= 6) return;
                var a = ArmyCommandStaffController.Instance?.FindOfficerByCode(r.a); var b = ArmyCommandStaffController.Instance?.FindOfficerByCode(r.b);
                // Unknown officers fall back to their raw code; the relation type prints as its
                // enum name.
                GUI.Label(new Rect(panel.x + 12f, y, 470f, 20f), (a != null ? a.name : r.a) + " ↔ " + (b != null ? b.name : r.b) + " • " + r.type + " " + r.strength);
                y += 25f; shown++;
            }
        }
    }
}

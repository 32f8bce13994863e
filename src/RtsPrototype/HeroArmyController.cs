/*
 * Manages the army tied to the active hero: which player units belong to it, how much command they
 * use against a capacity built from the hero's command, level and faction rule, and which
 * formation and tactical order the army follows. Membership is not stored here. Members() rescans
 * every RtsUnit on each call and matches ArmyHeroCode against the active hero code, so all other
 * methods see the current set. Initialize must supply the selection, hero and faction controllers;
 * until it does, the hero is null and the hero-dependent actions do nothing. Update applies a
 * periodic aura to nearby members and, every 0.8 s, regroups the army under the follow and guard
 * orders, while OnGUI draws the panel that calls these actions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Sprint 2: mỗi Thống soái có PHE PHÁI + tên + quân đoàn command-capacity riêng.
    /// </summary>
    public sealed class HeroArmyController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently awoken instance is the one exposed.
        /// </summary>
        public static HeroArmyController Instance { get; private set; }

        private RtsSelectionController selection;
        private HeroController heroController;
        private FactionController faction;
        /// <summary>
        /// "fang_zhen" is also the fallback used by Formation and RestoreFormation.
        /// </summary>
        private string formationCode = "fang_zhen";
        /// <summary>
        /// Recognised values are follow, hold, charge, retreat and guard. SetTacticalOrder and
        /// TacticalOrderName treat any other value like follow, but UpdateTacticalOrder ignores it.
        /// </summary>
        private string tacticalOrder = "follow";
        private bool panelOpen = true;
        /// <summary>
        /// Both fields hold Time.time thresholds: the next aura tick and the next follow/guard
        /// check.
        /// </summary>
        private float nextAuraAt;
        private float nextOrderUpdate;

        public string FormationCode => formationCode;
        /// <summary>
        /// An unknown code falls back to fang_zhen, but this can still be null if that record is
        /// also missing, so callers null-check it.
        /// </summary>
        public FormationDataRecord Formation => ThreeKingdomsGameData.GetFormation(formationCode) ?? ThreeKingdomsGameData.GetFormation("fang_zhen");
        private string ActiveCode => heroController != null ? heroController.ActiveHeroCode : string.Empty;
        private RtsHero Hero => heroController != null ? heroController.ActiveHero : null;
        /// <summary>
        /// With no faction controller the HanCourt rule is used; the result itself may be null,
        /// which triggers the hard-coded defaults.
        /// </summary>
        private HeroCommandRuleRecord Rule => ThreeKingdomsGameData.GetCommandRule(faction != null ? faction.CurrentFaction : RtsFaction.HanCourt);

        private void Awake() => Instance = this;
        public void Initialize(RtsSelectionController s, HeroController h, FactionController f) => (selection, heroController, faction) = (s, h, f);

        /// <summary>
        /// Capacity uses integer division. With default values (base 4, 8 command per slot, 5
        /// levels per slot), a command 60, level 11 hero gets 4 + 60/8 + 10/5 = 4 + 7 + 2 = 13,
        /// clamped to [base, max].
        /// </summary>
        public int Capacity
        {
            get
            {
                int command = Hero != null ? Hero.Command : 60, level = Hero != null ? Hero.Level : 1;
                // max is raised to at least the base and both divisors to at least 1, so the clamp
                // range is valid and there is no division by zero.
                var r = Rule; int b = r != null ? r.baseCapacity : 4, per = Mathf.Max(1, r != null ? r.commandPointsPerSlot : 8), lvl = Mathf.Max(1, r != null ? r.heroLevelsPerBonusSlot : 5), max = Mathf.Max(b, r != null ? r.maxCapacity : 36);
                return Mathf.Clamp(b + command / per + Mathf.Max(0, level - 1) / lvl, b, max);
            }
        }

        public int UsedCommand
        {
            get
            {
                int used = 0;
                // Each member costs its unit type's commandCost, and at least 1 even when the
                // record is missing or zero.
                foreach (RtsUnit u in Members()) { UnitTypeDataRecord d = ThreeKingdomsGameData.GetUnit(u.Role); used += Mathf.Max(1, d != null ? d.commandCost : 1); }
                return used;
            }
        }

        public List<RtsUnit> Members()
        {
            string code = ActiveCode;
            var result = new List<RtsUnit>();
            if (string.IsNullOrEmpty(code)) return result;
            // Gatherers, enemies, dead units and hero units are excluded; the hero code match is
            // case-insensitive.
            foreach (RtsUnit u in FindObjectsByType<RtsUnit>())
                if (u != null && u.IsAlive && u.Team == RtsTeam.Player && !u.CanGather && u.GetComponent<RtsHero>() == null && string.Equals(u.ArmyHeroCode, code, System.StringComparison.OrdinalIgnoreCase)) result.Add(u);
            // Sorting by UnitId keeps the order stable between calls, so RallyArmy and MoveArmyTo
            // give each unit the same formation slot index each time.
            result.Sort((a, b) => a.UnitId.CompareTo(b.UnitId));
            return result;
        }

        public void AssignSelected()
        {
            if (selection == null || string.IsNullOrEmpty(ActiveCode)) return;
            // used is a running total updated inside the loop, so a group of selected units cannot
            // overshoot capacity together. Example: with capacity 13, used 11 and costs 3 then 2,
            // the first unit is skipped and the second is added.
            int used = UsedCommand, capacity = Capacity, added = 0;
            foreach (RtsUnit u in selection.SelectedUnits)
            {
                // Units already in this army are skipped so their cost is not counted twice.
                if (u == null || !u.IsAlive || u.Team != RtsTeam.Player || u.CanGather || u.GetComponent<RtsHero>() != null || string.Equals(u.ArmyHeroCode, ActiveCode, System.StringComparison.OrdinalIgnoreCase)) continue;
                UnitTypeDataRecord d = ThreeKingdomsGameData.GetUnit(u.Role); int cost = Mathf.Max(1, d != null ? d.commandCost : 1);
                if (used + cost <= capacity) { u.AssignToHeroArmy(ActiveCode); used += cost; added++; }
            }
            // UsedCommand is recomputed after the assignments, so the log shows the new total.
            GameEventLog.Instance?.Add($"Quân đoàn {ActiveCode}: +{added} quân • Lệnh {UsedCommand}/{capacity}");
        }

        public void RemoveSelected()
        {
            if (selection == null) return;
            int removed = 0;
            // Only selected units in the active hero's army are released; units in other armies
            // are left alone.
            foreach (RtsUnit u in selection.SelectedUnits) if (u != null && string.Equals(u.ArmyHeroCode, ActiveCode, System.StringComparison.OrdinalIgnoreCase)) { u.AssignToHeroArmy(string.Empty); removed++; }
            GameEventLog.Instance?.Add("Rời quân đoàn: " + removed + " quân");
        }

        public void SelectArmy()
        {
            if (selection == null) return;
            selection.SelectHeroArmy(Members());
            // Selection comes first, so the formation is applied to the newly selected army.
            FormationDataRecord f = Formation; if (f != null) selection.ApplyHeroArmyFormation(f);
        }

        public bool SetFormation(string code)
        {
            FormationDataRecord f = ThreeKingdomsGameData.GetFormation(code); if (f == null) return false;
            // With no hero, command counts as 0, so any formation with a positive requirement is
            // refused.
            if ((Hero != null ? Hero.Command : 0) < f.requiredCommand) { GameEventLog.Instance?.Add($"Cần Thống soái {f.requiredCommand} để dùng {f.name}"); return false; }
            // The record's own code is stored, not the argument, so a differently cased request is
            // normalised.
            formationCode = f.code; selection?.ApplyHeroArmyFormation(f); GameEventLog.Instance?.Add("Trận hình: " + f.name); return true;
        }

        /// <summary>
        /// Maps a saved planner type back to the first formation with that plannerType, which is
        /// the inverse of CaptureFormationType. It only sets the code and does not move units.
        /// </summary>
        public void RestoreFormation(int plannerType)
        {
            foreach (FormationDataRecord f in ThreeKingdomsGameData.GetFormations()) if (f != null && f.plannerType == plannerType) { formationCode = f.code; return; }
            formationCode = "fang_zhen";
        }

        /// <summary>
        /// Returns 0 when no formation resolves, which RestoreFormation then matches against a
        /// formation with plannerType 0, if any.
        /// </summary>
        public int CaptureFormationType() => Formation == null ? 0 : Formation.plannerType;

        public void RallyArmy()
        {
            RtsHero hero = Hero; var members = Members(); FormationDataRecord f = Formation; if (hero == null || members.Count == 0 || f == null) return;
            // Base spacing is 1.55 times the multiplier clamped to [0.65, 1.5]. A multiplier of 2
            // gives 2.325, and 0.5 gives about 1.01.
            float spacing = 1.55f * Mathf.Clamp(f.spacingMultiplier, 0.65f, 1.5f);
            RtsFormationType planner = PlannerType(f.plannerType);
            // The formation is centred 3.2 units ahead of the hero and faces the hero's forward
            // direction.
            var points = FormationPlanner.CreateFormation(hero.transform.position + hero.transform.forward * 3.2f, members.Count, spacing, hero.transform.forward, planner);
            // Both counts bound the loop in case the planner returns fewer points than members.
            for (int i = 0; i < members.Count && i < points.Count; i++) members[i].TacticalMoveTo(points[i]);
        }

        /// <summary>Sprint 3: lệnh chiến thuật rõ ràng cho cả quân đoàn.</summary>
        public void SetTacticalOrder(string order)
        {
            // The order is stored before the hero/member check, so it is kept even when nothing
            // can be commanded yet.
            tacticalOrder = string.IsNullOrEmpty(order) ? "follow" : order;
            var members = Members(); RtsHero hero = Hero;
            if (hero == null || members.Count == 0) return;
            // Hold also stops each unit's current command so they stay put; charge attack-moves to
            // a point 22 units ahead of the hero.
            if (tacticalOrder == "hold") { foreach (RtsUnit u in members) { u.SetStance(RtsCombatStance.HoldGround); u.StopCurrentCommand(); } }
            else if (tacticalOrder == "charge") { foreach (RtsUnit u in members) u.SetStance(RtsCombatStance.Aggressive); Vector3 target = hero.transform.position + hero.transform.forward * 22f; foreach (RtsUnit u in members) u.AttackMoveTo(target); }
            else if (tacticalOrder == "retreat") { foreach (RtsUnit u in members) u.SetStance(RtsCombatStance.Defensive); MoveArmyTo(hero.transform.position - hero.transform.forward * 10f); }
            else if (tacticalOrder == "guard") { foreach (RtsUnit u in members) u.SetStance(RtsCombatStance.Defensive); RallyArmy(); }
            else { foreach (RtsUnit u in members) u.SetStance(RtsCombatStance.Defensive); RallyArmy(); }
            // Logged only when the order was actually issued to a hero with members.
            GameEventLog.Instance?.Add("Quân đoàn: " + TacticalOrderName());
        }

        private string TacticalOrderName() => tacticalOrder == "hold" ? "Giữ trận" : tacticalOrder == "charge" ? "Xung phong" : tacticalOrder == "retreat" ? "Rút lui" : tacticalOrder == "guard" ? "Hộ vệ tướng" : "Theo tướng";

        /// <summary>
        /// Lays out members in the current formation around a given centre, using world forward
        /// when there is no hero.
        /// </summary>
        private void MoveArmyTo(Vector3 center)
        {
            var members = Members(); FormationDataRecord f = Formation; if (members.Count == 0 || f == null) return;
            float spacing = 1.55f * Mathf.Clamp(f.spacingMultiplier, 0.65f, 1.5f);
            Vector3 forward = Hero != null ? Hero.transform.forward : Vector3.forward;
            var points = FormationPlanner.CreateFormation(center, members.Count, spacing, forward, PlannerType(f.plannerType));
            for (int i = 0; i < members.Count && i < points.Count; i++) members[i].TacticalMoveTo(points[i]);
        }

        private void UpdateTacticalOrder()
        {
            // Throttles the regroup check to once every 0.8 s.
            if (Time.time < nextOrderUpdate) return;
            nextOrderUpdate = Time.time + 0.8f;
            RtsHero hero = Hero; if (hero == null) return;
            if (tacticalOrder == "follow")
            {
                var members = Members(); if (members.Count == 0) return; float far = 0f;
                // Distances are compared squared: 64 means the farthest member is more than 8
                // units away, which triggers a regroup 2.2 units behind the hero.
                foreach (RtsUnit u in members) far = Mathf.Max(far, (u.transform.position - hero.transform.position).sqrMagnitude);
                if (far > 64f) MoveArmyTo(hero.transform.position - hero.transform.forward * 2.2f);
            }
            else if (tacticalOrder == "guard")
            {
                var members = Members(); if (members.Count == 0) return; float far = 0f;
                foreach (RtsUnit u in members) far = Mathf.Max(far, (u.transform.position - hero.transform.position).sqrMagnitude);
                // Guard keeps the army tighter: more than 6 units (36 squared) triggers a regroup
                // centred on the hero itself.
                if (far > 36f) MoveArmyTo(hero.transform.position);
            }
        }

        private static RtsFormationType PlannerType(int value)
        {
            // Planner values 1–4 map to named shapes; 0 and any unknown value give Grid.
            switch (value) { case 1: return RtsFormationType.Line; case 2: return RtsFormationType.Wedge; case 3: return RtsFormationType.CraneWing; case 4: return RtsFormationType.GooseWing; default: return RtsFormationType.Grid; }
        }

        private void Update()
        {
            // Ctrl+F4 toggles the panel through the window manager, even when the panel is hidden.
            if (Input.GetKeyDown(KeyCode.F4) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))) RtsUiWindowManager.Toggle("hero_army");
            UpdateTacticalOrder();
            // The aura runs every 0.65 s, independently of the order throttle.
            if (Time.time < nextAuraAt) return;
            RtsHero hero = Hero; FormationDataRecord f = Formation; if (hero == null || f == null) return;
            var r = Rule; float cooldown = 0.65f; nextAuraAt = Time.time + cooldown;
            // Without a rule, attack is 1 + command × 0.00035 and armor is command × 0.012. For
            // command 100 that gives 1.035 and 1.2.
            float attack = r != null ? r.baseAttackMultiplier + r.attackPerCommand * hero.Command : 1f + hero.Command * 0.00035f;
            float armor = r != null ? r.baseArmorBonus + r.armorPerCommand * hero.Command : hero.Command * 0.012f;
            float bonusRadius = r != null && r.bonusRadius > 0f ? r.bonusRadius : 18f;
            // Squared radius for comparing with sqrMagnitude; the default is 18 units unless the
            // rule sets a positive radius.
            float radius = bonusRadius * bonusRadius;
            foreach (RtsUnit u in Members())
            {
                if ((u.transform.position - hero.transform.position).sqrMagnitude > radius) continue;
                // Formation multipliers are floored at 0.5 so a formation record cannot reduce
                // attack below half.
                float unitAttack = attack * Mathf.Max(0.5f, f.attackMultiplier); UnitTypeDataRecord d = ThreeKingdomsGameData.GetUnit(u.Role); string uc = d != null ? d.unitClass ?? string.Empty : string.Empty;
                // A unit counts as ranged by unit class text or by role. A unit that matches both
                // the ranged and cavalry checks gets both multipliers.
                if (uc.IndexOf("ranged", System.StringComparison.OrdinalIgnoreCase) >= 0 || u.Role == RtsUnitRole.Archer || u.Role == RtsUnitRole.FemaleArcher || u.Role == RtsUnitRole.Crossbowman || u.Role == RtsUnitRole.LongbowRanger) unitAttack *= Mathf.Max(0.5f, f.rangedMultiplier);
                if (uc.IndexOf("caval", System.StringComparison.OrdinalIgnoreCase) >= 0 || u.Role == RtsUnitRole.Cavalry || u.Role == RtsUnitRole.Scout || u.Role == RtsUnitRole.SteppeLancer) unitAttack *= Mathf.Max(0.5f, f.cavalryMultiplier);
                // The first argument is 1.8 times the 0.65 s tick (1.17 s), which is longer than
                // the interval between ticks.
                u.ApplyArmyCommand(cooldown * 1.8f, unitAttack, armor + f.armorBonus, f.speedMultiplier);
            }
        }

        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            // panelOpen mirrors the window manager's state each frame, so closing the window
            // elsewhere is respected.
            panelOpen = RtsUiWindowManager.IsVisible("hero_army");
            if (!panelOpen || Hero == null) return;
            var members = Members(); FormationDataRecord f = Formation;
            Rect r = RtsUiWindowManager.GetRect("hero_army", new Rect(Screen.width - 346, 250, 326, 342));
            GUI.Box(r, "QUÂN ĐOÀN VÕ TƯỚNG");
            if (GUI.Button(new Rect(r.xMax - 34, r.y + 4, 26, 22), RtsUiIconRegistry.Content(UiIconId.Close, "Đóng bảng đạo quân", "X"))) RtsUiWindowManager.SetVisible("hero_army", false);
            GUI.Label(new Rect(r.x + 12, r.y + 28, r.width - 24, 22), $"{Hero.HeroName} • Thống {Hero.Command} • Quân {members.Count} • Lệnh {UsedCommand}/{Capacity}");
            GUI.Label(new Rect(r.x + 12, r.y + 50, r.width - 24, 22), "Trận hình: " + (f != null ? f.name : "-") + " • Lệnh: " + TacticalOrderName());
            // Three buttons with 12 px outer margins and two 8 px gaps, which adds up to the 40 px
            // subtracted.
            float w = (r.width - 40f) / 3f;
            if (GUI.Button(new Rect(r.x + 12, r.y + 78, w, 28), RtsUiIconRegistry.ContentWithText(UiIconId.Army, "GÁN QUÂN", "Gán quân đang chọn vào đạo quân"))) AssignSelected();
            if (GUI.Button(new Rect(r.x + 20 + w, r.y + 78, w, 28), RtsUiIconRegistry.ContentWithText(UiIconId.UnloadUnit, "RỜI ĐỘI", "Loại quân đang chọn khỏi đạo quân"))) RemoveSelected();
            if (GUI.Button(new Rect(r.x + 28 + w * 2, r.y + 78, w, 28), RtsUiIconRegistry.ContentWithText(UiIconId.SelectAll, "CHỌN ĐỘI", "Chọn toàn bộ đạo quân"))) SelectArmy();
            if (GUI.Button(new Rect(r.x + 12, r.y + 112, r.width - 24, 28), RtsUiIconRegistry.ContentWithText(UiIconId.Formation, "TẬP HỢP", "Tập hợp đạo quân theo trận hình"))) RallyArmy();
            GUI.Label(new Rect(r.x + 12, r.y + 146, r.width - 24, 20), "MỆNH LỆNH QUÂN ĐOÀN");
            string[] orders = new[] { "follow", "hold", "charge", "retreat", "guard" };
            string[] labels = new[] { "THEO TƯỚNG", "GIỮ TRẬN", "XUNG PHONG", "RÚT LUI", "HỘ VỆ" };
            UiIconId[] orderIcons = new[] { UiIconId.Follow, UiIconId.HoldPosition, UiIconId.AttackMove, UiIconId.Retreat, UiIconId.Guard };
            for (int i = 0; i < orders.Length; i++)
            {
                // Two-column grid: i % 2 picks the column and i / 2 the row, so the five orders
                // fill three rows.
                float bw = (r.width - 36f) / 2f; float x = r.x + 12 + (i % 2) * (bw + 12); float y = r.y + 168 + (i / 2) * 28;
                bool orderActive = tacticalOrder == orders[i]; Color oldOrderColor = GUI.color;
                // The active order is tinted, and the previous GUI.color is restored after each
                // button so the tint does not leak.
                if (orderActive) GUI.color = RtsUiIconRegistry.StateTint(RtsUiVisualState.Selected);
                if (GUI.Button(new Rect(x, y, bw, 24), RtsUiIconRegistry.ContentWithText(orderIcons[i], labels[i], orderActive ? "Mệnh lệnh đang dùng" : "Đặt mệnh lệnh quân đoàn"))) SetTacticalOrder(orders[i]);
                GUI.color = oldOrderColor;
            }
            var formations = ThreeKingdomsGameData.GetFormations(); float fx = r.x + 12; float fy = r.y + 258;
            // Only the first four formations get buttons. The active one differs only in its
            // tooltip, and SetFormation can still refuse a choice for lack of command.
            for (int i = 0; i < formations.Length && i < 4; i++) { FormationDataRecord ff = formations[i]; if (ff == null) continue; bool active = string.Equals(formationCode, ff.code, System.StringComparison.OrdinalIgnoreCase); float bw = (r.width - 36f) / 2f; if (GUI.Button(new Rect(fx + (i % 2) * (bw + 12), fy + (i / 2) * 28, bw, 24), active ? RtsUiIconRegistry.ContentWithText(UiIconId.Formation, ff.name, "Đội hình đang được chọn") : RtsUiIconRegistry.ContentWithText(UiIconId.Formation, ff.name, "Chọn đội hình"))) SetFormation(ff.code); }
            GUI.Label(new Rect(r.x + 12, r.yMax - 22, r.width - 24, 18), RtsUiWindowManager.IsLocked("hero_army") ? "Ctrl+F4: Ẩn/hiện • Panel đang khóa" : "Ctrl+F4: Ẩn/hiện • Kéo tiêu đề / resize góc phải-dưới");
            // Called last so dragging and resizing act on the rect used for this frame's drawing.
            RtsUiWindowManager.HandleWindow("hero_army", r, 30f, 300f, 300f);
        }
    }
}

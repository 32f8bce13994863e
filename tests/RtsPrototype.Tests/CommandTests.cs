/*
 * Covers one player job per test. Each test boots a match, drives it through simulated keys,
 * clicks and drags, then checks component state or drawn text. Shared helpers find the player's
 * live units and Town Center, box-select units by their screen positions, and press buttons
 * filtered by screen area. PanTo steers the camera with held arrow keys until the screen centre
 * looks at a world point. Tests that click in the world pan first or hover a building, so the
 * screen coordinates they use match the current view.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RtsPrototype.Tests
{
    /// <summary>One test a player job: commands (J16–J19), building actions and economy (J23–J25), panels (J28, J30),
    /// settings, sound and day/night (J7, J34).</summary>
    public class CommandTests
    {
        /// <summary>
        /// The lookup runs on every access, so it reflects the controller in the current match.
        /// </summary>
        static RtsSelectionController Selection => Object.FindAnyObjectByType<RtsSelectionController>();
        /// <summary>
        /// The query runs anew on every access, so the result grows as units are trained and drops
        /// dead units.
        /// </summary>
        static RtsUnit[] Mine => Object.FindObjectsByType<RtsUnit>().Where(u => u.Team == RtsTeam.Player && u.IsAlive).ToArray();
        /// <summary>
        /// Single throws unless exactly one player Town Center exists.
        /// </summary>
        static RtsBuilding TownCenter => Object.FindObjectsByType<RtsBuilding>().Single(b => b.Team == RtsTeam.Player && b.Type == RtsBuildingType.TownCenter);

        /// <summary>Drags a screen box around the player's opening units (workers and hero).</summary>
        static void SelectOpeningUnits() => SelectBox(Mine);

        /// <summary>Drags a screen box around the units.</summary>
        static void SelectBox(RtsUnit[] units)
        {
            // Each unit is projected to screen space, and the selection box is their bounding
            // rectangle.
            var points = units.Select(u => Game.ScreenOf(u.transform.position)).ToArray();
            // An 8-pixel margin is added on every side. For example, points from x 100 to 300 give
            // a drag from 92 to 308.
            Game.Drag(points.Min(p => p.x) - 8f, points.Min(p => p.y) - 8f, points.Max(p => p.x) + 8f, points.Max(p => p.y) + 8f);
            // One step lets the selection apply before callers read it.
            Game.Wait(1);
        }

        /// <summary>Clicks the button of the left context panel that shows exactly the text.</summary>
        static void PressLeft(string text) => PressWhere(text, r => r.x < 480f);

        /// <summary>Clicks the first button drawn that shows the text (or starts with it) where the rect holds.</summary>
        static void PressWhere(string text, System.Func<Rect, bool> where)
        {
            // A button matches if its text is exactly the text, or the text followed by a space
            // and more words. A prefix without that space does not match. First throws if no
            // button qualifies.
            var c = Headless.Controls.First(d => d.Kind == "Button" && d.Text != null && (d.Text == text || d.Text.StartsWith(text + " ")) && where(d.Rect));
            Game.Click(c.Rect.center.x, c.Rect.center.y);
        }

        /// <summary>Holds the arrow keys until the middle of the screen shows the world point.</summary>
        static void PanTo(Vector3 world)
        {
            // Off casts a ray through the screen centre to the ground plane y = 0. The ray is
            // scaled by -origin.y / direction.y, so with origin y 30 and direction y -0.5 the
            // ground point lies 60 along the ray. It returns the world point minus that ground
            // point.
            Vector3 Off() { var r = Camera.main.ScreenPointToRay(new Vector3(Screen.width / 2f, Screen.height / 2f, 0f)); return world - (r.origin + r.direction * (-r.origin.y / r.direction.y)); }
            // The set tracks which arrow keys are down, so each key is pressed and released only
            // once.
            var held = new System.Collections.Generic.HashSet<KeyCode>();
            // The loop runs at most 1800 steps and stops once the centre is within 2.5 of the
            // target.
            for (int i = 0; i < 1800 && Off().magnitude > 2.5f; i++)
            {
                Vector3 off = Off(), fwd = Vector3.ProjectOnPlane(Camera.main.transform.forward, Vector3.up).normalized;
                // The offset is split into ahead, along the camera's forward direction flattened
                // onto the ground, and side, along Cross(up, forward), which points right in
                // Unity. For example, forward (0,0,1) gives right (1,0,0).
                float ahead = Vector3.Dot(off, fwd), side = Vector3.Dot(off, Vector3.Cross(Vector3.up, fwd));
                // A dead zone of 1 on each axis maps small offsets to None. For example, ahead -3
                // picks DownArrow, and side 0.5 picks no horizontal key.
                var want = new[] { ahead < -1f ? KeyCode.DownArrow : ahead > 1f ? KeyCode.UpArrow : KeyCode.None, side < -1f ? KeyCode.LeftArrow : side > 1f ? KeyCode.RightArrow : KeyCode.None };
                // Keys no longer wanted are released before new ones go down. ToArray avoids
                // changing the set while it is being read.
                foreach (var k in held.Where(k => !want.Contains(k)).ToArray()) { Headless.KeyUp(k); held.Remove(k); }
                // held.Add returns true only for a key not already held, so KeyDown fires once per
                // key.
                foreach (var k in want.Where(k => k != KeyCode.None && held.Add(k))) Headless.KeyDown(k);
                Headless.Step(1);
            }
            // All keys are released after the loop, so no panning continues into the test.
            foreach (var k in held) Headless.KeyUp(k);
            Game.Wait(2);
            // The 4 tolerance is looser than the loop's 2.5 stop, which allows for drift during
            // the settling steps.
            Assert.True(Off().magnitude < 4f, "the camera does not show " + world + ": off by " + Off());
        }

        [Fact]
        public void J16_StopStancesPatrolAndGuardByKeysAndPanel()
        {
            Game.Boot(); Game.StartMatch();
            SelectOpeningUnits();
            // The box must catch every live player unit, including the hero.
            Assert.Equal(Mine.Length, Selection.SelectedCount);
            // Distinct().Single() fails if the selected units disagree on stance, so each check
            // covers the whole selection.
            RtsCombatStance Stance() => Selection.SelectedUnits.Select(u => u.Stance).Distinct().Single();
            Game.Key(KeyCode.V); Assert.Equal(RtsCombatStance.HoldGround, Stance());
            Game.Key(KeyCode.X); Assert.Equal(RtsCombatStance.Defensive, Stance());
            Game.Key(KeyCode.Z); Assert.Equal(RtsCombatStance.NoAttack, Stance());
            Game.Key(KeyCode.G); Assert.Equal(RtsCombatStance.Aggressive, Stance());
            PressLeft("GIỮ VỊ TRÍ"); Assert.Equal(RtsCombatStance.HoldGround, Stance());

            Headless.MouseMove(1100f, 600f);
            // D arms patrol, and the click on open ground near the Town Center sets the patrol
            // point.
            Game.Key(KeyCode.D); Game.ClickAt(Game.OpenGround(TownCenter.transform.position + new Vector3(14f, 0f, 4f)));
            Assert.All(Selection.SelectedUnits, u => Assert.Equal("Patrol", u.CurrentCommandName));
            // S must clear patrol on every selected unit.
            Game.Key(KeyCode.S);
            Assert.DoesNotContain(Selection.SelectedUnits, u => u.CurrentCommandName == "Patrol");
            // F3 arms guard, and clicking the Town Center makes it the guarded target.
            Game.Key(KeyCode.F3); Game.ClickAt(TownCenter.transform.position);
            Assert.All(Selection.SelectedUnits, u => Assert.Equal("Guard", u.CurrentCommandName));
            PressLeft("DỪNG");
            Assert.DoesNotContain(Selection.SelectedUnits, u => u.CurrentCommandName == "Guard");
        }

        [Fact]
        public void J16_AGuardingWorkerSentToANodeGathersThere()
        {
            Game.Boot(); Game.StartMatch();
            var tc = TownCenter;
            var worker = Mine.First(u => u.Role == RtsUnitRole.Worker);
            Game.ClickAt(worker.transform.position);
            Headless.MouseMove(1100f, 600f);
            Game.Key(KeyCode.F3); Game.ClickAt(tc.transform.position);
            Assert.Equal("Guard", worker.CurrentCommandName);
            // The chosen node is the closest undepleted node that is more than 10 away from the
            // Town Center. That forces the worker to leave the area it guards.
            var node = Object.FindObjectsByType<ResourceNode>()
                .Where(n => !n.IsDepleted && (n.transform.position - tc.transform.position).magnitude > 10f)
                .OrderBy(n => (n.transform.position - tc.transform.position).sqrMagnitude).First();
            // Button 1 is a right-click, which gives the gather order.
            Game.ClickAt(node.transform.position, 1);
            Assert.Same(node, worker.GatherTarget);
            float Off() => (worker.transform.position - node.transform.position).magnitude;
            // The job passes once the worker is within 5 of the node and carries resources, inside
            // 1200 steps. Otherwise both distances are reported.
            Assert.True(Game.WaitUntil(() => Off() < 5f && worker.CarriedAmount > 0, 1200),
                "the worker is " + Off() + " m from the node and " + (worker.transform.position - tc.transform.position).magnitude + " m from the guarded Town Center");
        }

        [Fact]
        public void J17_DigitsAndPanelButtonsSetTheFormation()
        {
            Game.Boot(); Game.StartMatch();
            SelectOpeningUnits();
            Headless.MouseMove(1100f, 600f);
            // Digits 8, 7 and 6 map to Wedge, Line and Grid. The panel buttons below must set the
            // same names.
            Game.Key(KeyCode.Alpha8); Assert.Equal("Wedge", Selection.FormationStatus);
            Game.Key(KeyCode.Alpha7); Assert.Equal("Line", Selection.FormationStatus);
            Game.Key(KeyCode.Alpha6); Assert.Equal("Grid", Selection.FormationStatus);
            PressLeft("ĐỘI HÌNH HÀNG"); Assert.Equal("Line", Selection.FormationStatus);
            PressLeft("ĐỘI HÌNH LƯỚI"); Assert.Equal("Grid", Selection.FormationStatus);
        }

        [Fact]
        public void J18_VolleyBattleCryAndTownBell()
        {
            Game.Boot(); Game.StartMatch();
            var abilities = Object.FindAnyObjectByType<UnitAbilityController>();
            Game.Key(KeyCode.T); Game.Key(KeyCode.Y); Game.Key(KeyCode.Equals);
            // The wait lasts up to 600 steps and looks for any player archer produced by the
            // preceding keys.
            Assert.True(Game.WaitUntil(() => Mine.Any(u => u.Role == RtsUnitRole.Archer), 600), "no archer trained");
            Game.Hold(20, KeyCode.W);
            // Only archers and swordsmen are boxed, so the abilities act on military units alone.
            SelectBox(Mine.Where(u => u.Role == RtsUnitRole.Archer || u.Role == RtsUnitRole.Swordsman).ToArray());
            Headless.MouseMove(1100f, 600f);
            Game.Key(KeyCode.F6);
            Assert.StartsWith("Arrow Volley hit", abilities.Status);
            Assert.True(abilities.VolleyCooldown > 0);
            Game.Key(KeyCode.F7);
            // The status must match exactly, including the count of 1 boosted unit.
            Assert.Equal("Battle Cry boosts 1 units for 10s", abilities.Status);
            Game.Key(KeyCode.LeftShift, KeyCode.B);
            // Shift+B rings the bell. The status must report exactly 12 workers.
            Assert.Equal("Town Bell: 12 workers gain armor and retreat for 15s", abilities.Status);
            Assert.True(abilities.TownBellCooldown > 0);
        }

        [Fact]
        public void J19_RightClickGarrisonsAndASelectedTownCenterTakesARallyByClick()
        {
            Game.Boot(); Game.StartMatch();
            var tc = TownCenter;
            var worker = Mine.First(u => u.Role == RtsUnitRole.Worker);
            Game.ClickAt(worker.transform.position);
            // A single click selects only that worker.
            Assert.Equal(new[] { worker }, Selection.SelectedUnits);
            // A right-click on the Town Center garrisons the worker and moves the selection to the
            // building.
            Game.ClickAt(tc.transform.position, 1);
            Assert.True(worker.IsGarrisoned);
            Assert.Equal(1, tc.GarrisonedCount);
            Assert.Same(tc, Selection.SelectedBuilding);

            // With the Town Center selected, a right-click on open ground sets its rally to
            // ground.
            Game.ClickAt(Game.OpenGround(tc.transform.position + new Vector3(14f, 0f, 4f)), 1);
            Assert.Equal("TownCenter rally: ground", Selection.TacticalStatus);
            Assert.Equal("GROUND", tc.RallyStatus);
        }

        [Fact]
        public void J23_HoverKeysUpgradeSellAndCycleATowerTarget()
        {
            Game.Boot(); Game.StartMatch();
            var economy = Object.FindAnyObjectByType<PlayerEconomy>();
            var buildings = Object.FindObjectsByType<RtsBuilding>().Where(b => b.Team == RtsTeam.Player).ToArray();
            var tc = TownCenter;
            var house = buildings.Single(b => b.name == "Player • Dân Cư Bắc");
            var tower = buildings.Single(b => b.name == "Player • Hầu Đài Bắc");
            // Hover puts the pointer on the building's screen point and waits one step, so the
            // hover keys act on that building.
            void Hover(RtsBuilding b) { var p = Game.ScreenOf(b.transform.position); Headless.MouseMove(p.x, p.y); Game.Wait(1); }

            Hover(tc); Game.Key(KeyCode.L);
            Assert.Equal(1, tc.UpgradeLevel);
            int wood = economy.Wood;
            Hover(house); Game.Key(KeyCode.X);
            // The bool conversion of a Unity object is false once it is destroyed, which proves
            // the sale removed the house.
            Assert.False(house);
            // Selling the house refunds exactly 50 wood.
            Assert.Equal(wood + 50, economy.Wood);
            string mode = tower.TowerTargetingMode;
            Hover(tower); Game.Key(KeyCode.F11);
            // F11 only has to change the tower's targeting mode, whatever the mode it cycles to.
            Assert.NotEqual(mode, tower.TowerTargetingMode);
        }

        [Fact]
        public void J23_SellingAGarrisonedTowerSendsItsUnitsOutAlive()
        {
            Game.Boot(); Game.StartMatch();
            var tower = Object.FindObjectsByType<RtsBuilding>().Single(b => b.name == "Player • Hầu Đài Bắc");
            var worker = Mine.First(u => u.Role == RtsUnitRole.Worker);
            Game.ClickAt(worker.transform.position);
            Game.ClickAt(tower.transform.position, 1);
            Assert.True(worker.IsGarrisoned);
            var p = Game.ScreenOf(tower.transform.position); Headless.MouseMove(p.x, p.y); Game.Wait(1);
            Game.Key(KeyCode.X);
            Assert.False(tower);
            // Thirty steps give the released units time to settle before their state is checked.
            Game.Wait(30);
            Assert.False(worker.IsGarrisoned, "the worker stayed inside the sold tower");
            Assert.True(worker.IsAlive && worker.gameObject.activeInHierarchy);
        }

        [Fact]
        public void J24_MarketTradesResearchAndAgeAdvance()
        {
            Game.Boot(); Game.StartMatch("Lương / Gỗ / Vàng", "Lương / Gỗ / Vàng");
            var economy = Object.FindAnyObjectByType<PlayerEconomy>();
            var age = AgeProgressionController.Instance;
            var tech = TechnologyController.Instance;
            Headless.MouseMove(1100f, 600f);
            // The tuple snapshot allows all three resources to be compared in one assert.
            var before = (economy.Food, economy.Wood, economy.Gold);
            Game.Key(KeyCode.LeftControl, KeyCode.Z);
            Game.Key(KeyCode.Comma);
            // Worked example: with 200 food, wood and gold before, the trade leaves 100 food, 100
            // wood and 310 gold.
            Assert.Equal((before.Food - 100, before.Wood - 100, before.Gold + 50 + 60), (economy.Food, economy.Wood, economy.Gold));
            Game.Key(KeyCode.PageUp);
            // PageUp advances the age from the starting level to 2.
            Assert.Equal(2, age.AgeLevel);

            SelectBox(Mine.Where(u => u.Role == RtsUnitRole.Worker).ToArray());
            Game.Key(KeyCode.B); Game.Key(KeyCode.BackQuote);
            // The Blacksmith is placed at offset (-12, 0, -4) from the Town Center.
            Game.ClickAt(TownCenter.transform.position + new Vector3(-12f, 0f, -4f));
            var smithy = Object.FindObjectsByType<RtsBuilding>().Single(b => b.Type == RtsBuildingType.Blacksmith);
            Game.Key(KeyCode.Equals);
            // Research needs a finished Blacksmith. The wait lasts up to 1200 steps.
            Assert.True(Game.WaitUntil(() => !smithy.IsUnderConstruction, 1200), "the Blacksmith is not built");
            Game.Key(KeyCode.U); Game.Key(KeyCode.I); Game.Key(KeyCode.J);
            Game.Key(KeyCode.LeftShift, KeyCode.U);
            Assert.Equal((1, 1, 1, true), (tech.AttackLevel, tech.HealthLevel, tech.ArmorLevel, tech.MeleeDoctrine));

            // Only buttons below y 800 count, so these presses hit the bottom bar rather than
            // other buttons with the same text.
            PressWhere("CÔNG NGHỆ", r => r.y > 800f);
            PressWhere("LÊN ĐỜI", r => r.y > 800f);
            // The second age advance goes from 2 to 3.
            Assert.Equal(3, age.AgeLevel);
        }

        [Fact]
        public void J25_TabSelectsAnIdleWorkerBackslashesToggleAutomationAndTheSettingsToggleAutoGather()
        {
            Game.Boot(); Game.StartMatch();
            var map = Object.FindAnyObjectByType<StrategicMapController>();
            Headless.MouseMove(1100f, 600f);
            Game.Key(KeyCode.Tab);
            // Assert.Single fails unless Tab selected exactly one unit, and it returns that unit
            // for the role check.
            Assert.Equal(RtsUnitRole.Worker, Assert.Single(Selection.SelectedUnits).Role);
            Assert.Equal("Selected idle Worker", map.Status);
            Game.Key(KeyCode.Backslash);
            Assert.True(map.AutoBuildEnabled);
            Game.Key(KeyCode.LeftShift, KeyCode.Backslash);
            Assert.True(map.AutoProductionEnabled);
            // The static default is read before the toggle, so the assert below only needs it to
            // change.
            bool auto = RtsUnit.DefaultAutoResourceGatherEnabled;
            // Only buttons above y 60 count, which finds the settings button in the top strip.
            PressWhere("SET", r => r.y < 60f);
            // The scroll moves the settings list so the auto-gather option is drawn and can be
            // pressed.
            Headless.MouseMove(900f, 600f); Game.Scroll(-10f);
            Game.Press("Tự tìm node tài nguyên tiếp theo");
            Assert.NotEqual(auto, RtsUnit.DefaultAutoResourceGatherEnabled);
        }

        [Fact]
        public void J25_ReorderingOneTreesWorkersSpreadsThemOverTheGroveAndOneStays()
        {
            Game.Boot(); Game.StartMatch("Multi-Map", "Lộ toàn bản đồ"); Game.Wait(30);
            // Sorting by z then x picks the same four workers every run.
            var workers = Mine.Where(u => u.Role == RtsUnitRole.Worker).OrderBy(u => u.transform.position.z).ThenBy(u => u.transform.position.x).Take(4).ToArray();
            // The chosen tree is the one named "Rừng 27.4" that lies closest to the first worker.
            var tree = Object.FindObjectsByType<ResourceNode>().Where(n => n.name == "Rừng 27.4").OrderBy(n => (n.transform.position - workers[0].transform.position).sqrMagnitude).First();
            PanTo(workers[0].transform.position);
            // KeyCode arithmetic puts worker i in control group i + 1 with Ctrl+Alpha1 to
            // Ctrl+Alpha4. The waits let the camera and the clicks settle.
            for (int i = 0; i < 4; i++) { Game.Wait(30); Game.ClickAt(workers[i].transform.position); Game.Key(KeyCode.LeftControl, KeyCode.Alpha1 + i); }
            // Shift-clicking the first three workers adds them to the last one clicked, giving all
            // four.
            for (int i = 0; i < 3; i++) { Game.Wait(30); var p = Game.ScreenOf(workers[i].transform.position); Game.ClickWith(new[] { KeyCode.LeftShift }, p.x, p.y); }
            Assert.Equal(4, Selection.SelectedCount);
            // Group 5 holds all four workers.
            Game.Key(KeyCode.LeftControl, KeyCode.Alpha5);

            PanTo(tree.transform.position);
            // Each single-worker group is sent to the tree, so all four workers start on the same
            // node.
            for (int i = 0; i < 4; i++) { Game.Key(KeyCode.Alpha1 + i); Game.ClickAt(tree.transform.position, 1); }
            Assert.All(workers, w => Assert.Same(tree, w.GatherTarget));
            // Re-ordering the whole group onto the tree it already gathers must spread the workers
            // out.
            Game.Key(KeyCode.Alpha5); Game.ClickAt(tree.transform.position, 1);
            string targets = string.Join(", ", workers.Select(w => w.GatherTarget ? w.GatherTarget.name : "-"));
            // At least one worker must keep the tree. The message lists every worker's target.
            Assert.True(workers.Any(w => w.GatherTarget == tree), "no worker stays on " + tree.name + ": " + targets);
            // Four distinct targets mean no two workers share a node after the spread.
            Assert.Equal(4, workers.Select(w => w.GatherTarget).Distinct().Count());
        }

        [Fact]
        public void J7_EscSettingsTabsAndTheDayNightOptionIsSavedAndApplied()
        {
            Game.Boot(); Game.StartMatch();
            Game.Key(KeyCode.Escape);
            Assert.True(Game.Shows("CÀI ĐẶT TRÒ CHƠI"));
            Game.Press("ÂM THANH"); Assert.True(Game.Shows("NHẠC NỀN TAM QUỐC"));
            Game.Press("HÌNH ẢNH"); Assert.True(Game.Shows("CHẤT LƯỢNG HÌNH ẢNH"));
            Game.Press("NÂNG CAO"); Assert.True(Game.Shows("CẢNH BÁO THÔNG MINH"));
            Game.Press("OPTION");
            // The match starts in day-only mode before the option is toggled.
            Assert.Equal(RtsDayNightMode.DayOnly, RtsUserSettings.DayNightMode);
            Game.Press("Cho phép chuyển đổi Ngày / Đêm");
            Assert.Equal(RtsDayNightMode.Cycle, RtsUserSettings.DayNightMode);
            Assert.False(DayNightController.Instance.DayOnly);
            // The setting must be stored under its PlayerPrefs key, not just changed in memory.
            Assert.Equal(1, PlayerPrefs.HasKey("RTS.User.DayNightMode") ? 1 : 0);
        }
    }
}

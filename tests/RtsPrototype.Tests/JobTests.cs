/*
 * Each test plays a fresh match as the player would, with keys, clicks and drags on the headless
 * GUI, then checks game state. It checks which units are selected, where units and the camera
 * pivot end up, what the economy and buildings hold, and which texts are drawn. The static helpers
 * query the scene again on every read, so Workers and Mine include units trained since the last
 * call. Screen points come from Game.ScreenOf in GUI coordinates from the top left; GroundUnder
 * converts them to screen space before it casts rays.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace RtsPrototype.Tests
{
    /// <summary>One test a player job: selection and commands (J11–J15), economy (J20–J22), HUD, panels and camera (J27, J29, J31–J33).</summary>
    public class JobTests
    {
        static RtsSelectionController Selection => Object.FindAnyObjectByType<RtsSelectionController>();
        /// <summary>
        /// Keeps only living player units of the given role. The tests below start from 12 workers:
        /// J11 counts them after dropping the hero, and J21 expects 13 after training one more.
        /// </summary>
        static RtsUnit[] Mine(RtsUnitRole role) => Object.FindObjectsByType<RtsUnit>().Where(u => u.Team == RtsTeam.Player && u.IsAlive && u.Role == role).ToArray();
        static RtsUnit[] Workers => Mine(RtsUnitRole.Worker);
        /// <summary>
        /// Single throws unless there is exactly one player Town Center, so every test that uses it
        /// fails early if that changes.
        /// </summary>
        static RtsBuilding TownCenter => Object.FindObjectsByType<RtsBuilding>().Single(b => b.Team == RtsTeam.Player && b.Type == RtsBuildingType.TownCenter);
        static Vector3 Pivot => GameObject.Find("Camera Pivot").transform.position;

        /// <summary>Drags a screen box around the workers of the opening view (the hero stands among them).</summary>
        static void DragAroundWorkers(params KeyCode[] held)
        {
            var points = Workers.Select(w => Game.ScreenOf(w.transform.position)).ToArray();
            // The modifier keys stay down for the whole drag and are let go only after the mouse
            // button comes up.
            foreach (var k in held) Headless.KeyDown(k);
            // The box is the bounding box of the workers' screen points, grown by 8 pixels on each
            // side so units on the edge still fall inside.
            Game.Drag(points.Min(p => p.x) - 8f, points.Min(p => p.y) - 8f, points.Max(p => p.x) + 8f, points.Max(p => p.y) + 8f);
            foreach (var k in held) Headless.KeyUp(k);
            Game.Wait(1);
        }

        static void ClickOn(RtsUnit unit, params KeyCode[] held)
        {
            Vector2 p = Game.ScreenOf(unit.transform.position);
            Game.ClickWith(held, p.x, p.y);
        }

        [Fact]
        public void J11_ClickBoxShiftDoubleAndCtrlClickSelect()
        {
            Game.Boot(); Game.StartMatch();
            var selection = Selection;
            var worker = Workers[0];
            var hero = Object.FindAnyObjectByType<RtsHero>().GetComponent<RtsUnit>();
            ClickOn(worker);
            Assert.Equal(new[] { worker }, selection.SelectedUnits);

            // A plain box also takes the hero, who stands among the workers. The expected set is
            // therefore the 12 workers plus the hero, and both sides are sorted by instance ID so
            // the order of selection does not matter.
            DragAroundWorkers();
            Assert.Equal(Workers.Append(hero).OrderBy(u => u.GetInstanceID()), selection.SelectedUnits.OrderBy(u => u.GetInstanceID()));
            // The 20-frame pauses keep separate clicks apart in time. The back-to-back
            // ClickOn(worker) pair below is where two clicks come in a row.
            Game.Wait(20);
            // Shift-clicking a selected unit removes it: 13 selected minus the hero leaves the 12
            // workers.
            ClickOn(hero, KeyCode.LeftShift);
            Assert.Equal(12, selection.SelectedCount);
            Assert.DoesNotContain(hero, selection.SelectedUnits);

            Game.Wait(20);
            ClickOn(hero);
            Assert.Equal(new[] { hero }, selection.SelectedUnits);
            // Clicking the same worker twice in a row selects every worker but not the hero, which
            // gives 12.
            ClickOn(worker); ClickOn(worker);
            Assert.Equal(12, selection.SelectedCount);
            Assert.DoesNotContain(hero, selection.SelectedUnits);

            Game.Wait(20);
            ClickOn(hero);
            Game.Wait(20);
            // Ctrl-clicking a worker gives the same 12 workers, even when the selection before
            // held only the hero.
            ClickOn(Workers[3], KeyCode.LeftControl);
            Assert.Equal(12, selection.SelectedCount);
            Assert.DoesNotContain(hero, selection.SelectedUnits);
        }

        [Fact]
        public void J12_CtrlDigitAssignsAGroupAndTheDigitRecallsIt()
        {
            Game.Boot(); Game.StartMatch();
            // With Ctrl held, the same box yields 12, one fewer than the plain box in J11, so the
            // hero is left out.
            DragAroundWorkers(KeyCode.LeftControl);
            Assert.Equal(12, Selection.SelectedCount);
            Game.Key(KeyCode.LeftControl, KeyCode.Alpha1);
            // The group button's text is the digit, a line break, then the number of units in the
            // group.
            Assert.Contains(Headless.Controls, c => c.Kind == "Button" && c.Text == "1\n12");
            ClickOn(Workers[0]);
            Assert.Equal(1, Selection.SelectedCount);
            // A single click has cut the selection to one worker; pressing the digit alone
            // restores all 12.
            Game.Key(KeyCode.Alpha1);
            Assert.Equal(12, Selection.SelectedCount);
        }

        [Fact]
        public void J13_RightClickOnGroundMovesTheSelection()
        {
            Game.Boot(); Game.StartMatch();
            var hero = Object.FindAnyObjectByType<RtsHero>().GetComponent<RtsUnit>();
            // A left click on the hero selects only the hero before the right click gives the move
            // order.
            Game.ClickAt(hero.transform.position);
            // OpenGround moves the offset point to a nearby clickable spot on the NavMesh. The
            // distance below is measured to that point, not to the raw offset.
            Vector3 target = Game.OpenGround(hero.transform.position + new Vector3(-14f, 0f, -8f));
            float before = Vector3.Distance(hero.transform.position, target);
            Game.ClickAt(target, 1);
            Game.Wait(60);
            // The test asks for at least 2 units of progress within 60 frames, not arrival. For
            // example, a hero 16 away must end up nearer than 14.
            Assert.True(Vector3.Distance(hero.transform.position, target) < before - 2f, "hero at " + hero.transform.position + ", target " + target);
        }

        [Fact]
        public void J14_YTrainsAnArcherThatAttackMovesWithAThenClick()
        {
            Game.Boot(); Game.StartMatch();
            Game.Key(KeyCode.Y); Game.Key(KeyCode.Equals);
            // Y and then Equals are pressed with nothing selected beforehand. The wait then allows
            // up to 300 frames for exactly one player archer to exist.
            Assert.True(Game.WaitUntil(() => Mine(RtsUnitRole.Archer).Length == 1, 300), "no archer trained");
            var archer = Mine(RtsUnitRole.Archer).Single();
            // The camera pans north for 15 frames, and the recruitment panel is closed because
            // that helper is for units standing under it.
            Game.Hold(15, KeyCode.W); Game.CloseRecruitmentPanel();
            Vector2 at = Game.ScreenOf(archer.transform.position);
            // The box runs from 14 pixels left of and 30 above the archer's foot point to 14 right
            // of and 6 below it. That covers the body drawn above the feet.
            Game.Drag(at.x - 14f, at.y - 30f, at.x + 14f, at.y + 6f);
            Assert.True(Selection.SelectedUnits.Contains(archer), "archer at " + archer.transform.position + " screen " + at);
            Vector3 target = Game.OpenGround(archer.transform.position + new Vector3(-12f, 0f, -8f));
            float before = Vector3.Distance(archer.transform.position, target);
            Game.Key(KeyCode.A);
            Game.ClickAt(target);
            // Either the log line or the selection's status text counts as proof that pressing A
            // and then clicking issued an attack-move.
            Assert.True(Game.Logged("Grid attack-move issued") || Selection.TacticalStatus.Contains("attack-move issued"), Selection.TacticalStatus);
            Game.Wait(30);
            // This asks for only 1 unit of progress in 30 frames, half the frames and half the
            // distance of the J13 move check.
            Assert.True(Vector3.Distance(archer.transform.position, target) < before - 1f, "archer at " + archer.transform.position + ", target " + target);
        }

        [Fact]
        public void J15_AWorkerSentToTheOuterFieldsGathersFood()
        {
            Game.Boot(); Game.StartMatch();
            var economy = Object.FindAnyObjectByType<PlayerEconomy>();
            int food = economy.Food;
            var worker = Workers[0];
            ClickOn(worker);
            // On the x4 map the nearest food the Town Center does not cover is the capital's outer fields, east of it.
            Game.Hold(65, KeyCode.D); Game.Hold(15, KeyCode.S);
            // Objects keeps only active objects, and Single fails unless exactly one outer field
            // matches. The right click sends the selected worker there.
            Game.ClickAt(Game.Objects("Player • Ngoại Thành Điền Trang").Single().transform.position, 1);
            Game.Key(KeyCode.Equals);
            // The test allows up to 900 frames for food to rise above its value from before the
            // order. The failure message names the worker's current command.
            Assert.True(Game.WaitUntil(() => economy.Food > food, 900), "food " + economy.Food + ", worker " + worker.CurrentCommandName);
        }

        [Fact]
        public void J20_BOpensTheBuildMenuAndAHouseIsPlacedOnTheGround()
        {
            Game.Boot(); Game.StartMatch();
            Game.ClickAt(Workers[0].transform.position);
            Game.Key(KeyCode.B);
            Assert.True(WorkerBuildMenuOverlay.IsOpen);
            Game.Press("NHÀ DÂN");
            // The house site is searched near a point 14 units west and 10 south of the Town
            // Center.
            Game.ClickAt(Game.OpenGround(TownCenter.transform.position + new Vector3(-14f, 0f, -10f)));
            Game.Wait(2);
            // The message may be in the log or on screen. The house must also exist, still under
            // construction, two frames after the click.
            Assert.True(Game.Logged("House construction started") || Game.Shows("House construction started"));
            Assert.Contains(Object.FindObjectsByType<RtsBuilding>(), b => b.Team == RtsTeam.Player && b.Type == RtsBuildingType.House && b.IsUnderConstruction);
        }

        [Fact]
        public void J20_ShiftPlacingACooperativeDoesNotStartASecondOne()
        {
            Game.Boot(); Game.StartMatch();
            var placement = Object.FindAnyObjectByType<BuildingPlacementController>();
            Game.ClickAt(Workers[0].transform.position);
            Game.Key(KeyCode.B);
            Game.Press("HỢP TÁC XÃ");
            Game.Hold(40, KeyCode.LeftArrow); // west of the town, where there is room for two
            // The first site is searched 6 units west of the camera pivot after the pan. FreeSite
            // makes sure a whole Cooperative footprint is clear there.
            Vector2 first = Game.ScreenOf(FreeSite(Pivot + new Vector3(-6f, 0f, 0f)));
            // Shift is held on the click. The checks below require that placement still ends after
            // one Cooperative and that the one-per-player message shows.
            Game.ClickWith(new[] { KeyCode.LeftShift }, first.x, first.y);
            Assert.Single(Object.FindObjectsByType<RtsBuilding>(), b => b.Team == RtsTeam.Player && b.Type == RtsBuildingType.Cooperative);
            Assert.False(placement.IsPlacing, "placement restarted: " + placement.Status);
            Assert.True(Game.Shows("Mỗi người chơi chỉ được có 1 Hợp Tác Xã"));
            // A plain click on a second clear site, 6 units east of the pivot, must not add a
            // Cooperative either.
            Game.ClickAt(FreeSite(Pivot + new Vector3(6f, 0f, 0f)));
            Assert.Single(Object.FindObjectsByType<RtsBuilding>(), b => b.Team == RtsTeam.Player && b.Type == RtsBuildingType.Cooperative);
        }

        /// <summary>Open ground near the point with nothing solid within a Cooperative's footprint (9 x 9) around it.</summary>
        static Vector3 FreeSite(Vector3 near)
        {
            // Tries 16 candidates on a 4 by 4 grid with a 2-unit step, going west by i % 4 and
            // north by i / 4; for example, i = 6 gives the offset (-4, 0, 2). If OpenGround finds
            // no ground near a candidate, its exception ends the search at once.
            for (int i = 0; i < 16; i++)
            {
                Vector3 p = Game.OpenGround(near + new Vector3(-2f * (i % 4), 0f, 2f * (i / 4)));
                // The box is centred 1.4 above the point with half extents (5, 1.4, 5), so it
                // covers 10 by 10 units around the 9 by 9 footprint. It queries every layer and
                // includes triggers. The site passes only when every collider it hits is named
                // Grassland or is a trigger.
                if (Physics.OverlapBox(p + Vector3.up * 1.4f, new Vector3(5f, 1.4f, 5f), Quaternion.identity, ~0, QueryTriggerInteraction.Collide).All(c => c.name == "Grassland" || c.isTrigger)) return p;
            }
            throw new Xunit.Sdk.XunitException("no free site near " + near);
        }

        [Fact]
        public void J21_TrainingKeysQueueAtTheTownCenterAndTheUnitsAppear()
        {
            Game.Boot(); Game.StartMatch();
            // Clicking the Town Center selects it, so the training keys that follow queue there.
            Game.ClickAt(TownCenter.transform.position);
            Game.Key(KeyCode.N); Game.Key(KeyCode.Y); Game.Key(KeyCode.T); Game.Key(KeyCode.F2);
            Game.Wait(1);
            // The four key presses must show a queue of 4. On failure, the message lists every
            // drawn text containing HÀNG to show what the queue label says instead.
            Assert.True(Game.Shows("HÀNG CHỜ 4"), string.Join(" | ", Headless.Controls.Where(c => c.Text != null && c.Text.Contains("HÀNG")).Select(c => c.Text)));
            Game.Wait(250);
            // After 250 frames there must be 13 workers: the opening 12 plus one trained from this
            // queue.
            Assert.Equal(13, Workers.Length);
        }

        [Fact]
        public void J22_RThenTheTownCenterThenGroundSetsTheRallyPoint()
        {
            Game.Boot(); Game.StartMatch();
            var tc = TownCenter;
            // R comes first, then a click on the Town Center, then a ground click. The flag must
            // land within 1 unit of the ground point that was clicked.
            Game.Key(KeyCode.R);
            Game.ClickAt(tc.transform.position);
            Vector3 flag = Game.OpenGround(tc.transform.position + new Vector3(12f, 0f, -10f));
            Game.ClickAt(flag);
            Assert.True(tc.HasRallyPoint);
            Assert.True(Vector3.Distance(tc.RallyPoint, flag) < 1f, "rally " + tc.RallyPoint + ", clicked " + flag);
            Assert.True(Game.Shows("CỜ ĐÃ ĐẶT"));
        }

        [Fact]
        public void J27_BottomPanelTabsSwitchTheContent()
        {
            Game.Boot(); Game.StartMatch();
            // Each tab must show its own marker text and hide the one from the tab before, which
            // is why the checks run in this order.
            Game.Press("QUÂN ĐỘI");
            Assert.True(Game.Shows("Tổng quân: "));
            Game.Press("KINH TẾ");
            Assert.True(Game.Shows("LƯƠNG 550"));
            Assert.False(Game.Shows("Tổng quân: "));
            Game.Press("NHIỆM VỤ");
            Assert.True(Game.Shows("NHIỆM VỤ / CHIẾN DỊCH"));
            Assert.False(Game.Shows("LƯƠNG 550"));
        }

        [Fact]
        public void J27_TheThanhChinhTravelCardsDiMovesTheCameraHome()
        {
            Game.Boot(); Game.StartMatch();
            Vector3 home = TownCenter.transform.position;
            // Holding D for 40 frames must pan the pivot more than 20 units from the Town Center,
            // so the return is measurable.
            Game.Hold(40, KeyCode.D);
            Assert.True(Vector3.Distance(Pivot, home) > 20f, "camera at " + Pivot);
            var di = Headless.Controls.Last(c => c.Kind == "Button" && c.Text == "ĐI").Rect;
            Game.Click(di.center.x, di.center.y);
            Game.Wait(30);
            // After the ĐI click and 30 frames, the pivot must be within 5 units of the Town
            // Center.
            Assert.True(Vector3.Distance(Pivot, home) < 5f, "camera at " + Pivot + ", Thành Chính at " + home);
            Assert.True(Game.Shows("DỊCH CHUYỂN NHANH • THÀNH CHÍNH"));
        }

        [Fact]
        public void J29_AMinimapClickMovesTheCameraAndPhongThuResizeIt()
        {
            Game.Boot(); Game.StartMatch();
            Rect map = RtsMinimap.GetGuiRectForHudV131();
            Vector3 before = Pivot;
            // A point 80% across and 20% down is the minimap's upper right. The pivot must then
            // move over 20 units along both +x and +z.
            Game.Click(map.x + map.width * 0.8f, map.y + map.height * 0.2f);
            Assert.True(Pivot.x > before.x + 20f && Pivot.z > before.z + 20f, "camera at " + Pivot + ", was " + before);
            Game.Press("PHÓNG");
            Assert.True(Game.Shows("MAP x2"));
            Assert.True(RtsMinimap.GetGuiRectForHudV131().width > map.width);
            // PHÓNG widens the rect, so the rect is read again. THU is then found as the button
            // whose left edge matches the enlarged map's.
            map = RtsMinimap.GetGuiRectForHudV131();
            var thu = Headless.Controls.Last(c => c.Kind == "Button" && c.Text == "THU" && c.Rect.x == map.x).Rect;
            Game.Click(thu.center.x, thu.center.y);
            Assert.True(Game.Shows("MAP x1"));
        }

        [Fact]
        public void J29_WithTheMinimapHiddenARightClickInItsCornerMovesTheHero()
        {
            Game.Boot(); Game.StartMatch();
            Rect map = RtsMinimap.GetGuiRectForHudV131();
            // Single requires exactly one dock button labelled build. Clicking it and waiting 30
            // frames must leave the recruitment window hidden.
            var dockButton = Headless.Controls.Single(c => c.Kind == "Button" && c.Text == "build").Rect;
            Game.Click(dockButton.center.x, dockButton.center.y);
            Game.Wait(30);
            Assert.False(RtsUiWindowManager.IsVisible("recruitment"));
            Game.Key(KeyCode.Z);
            Assert.True(RtsQPanelSettingsV1.Instance.MinimapHidden);
            var hero = Object.FindAnyObjectByType<RtsHero>().GetComponent<RtsUnit>();
            Game.ClickAt(hero.transform.position);
            // The rect was read before Z hid the minimap, so the target lies where the map used to
            // be drawn. The hero must still get 2 units closer, meaning the right click reaches
            // the ground there.
            Vector3 target = GroundUnder(map);
            float before = Vector3.Distance(hero.transform.position, target);
            Game.ClickAt(target, 1);
            Game.Wait(60);
            Assert.True(Vector3.Distance(hero.transform.position, target) < before - 2f, "hero at " + hero.transform.position + ", target " + target);
        }

        /// <summary>A point of open ground that the camera shows inside the GUI rect, with no HUD and no button over it.</summary>
        static Vector3 GroundUnder(Rect rect)
        {
            // Scans GUI points row by row, every 20 pixels, starting 10 pixels in from the rect's
            // top left, and returns the first point that passes. Unlike Game.OpenGround, it does
            // not skip screen margins, the minimap, units or resource nodes.
            for (float y = rect.y + 10f; y < rect.yMax; y += 20f)
                for (float x = rect.x + 10f; x < rect.xMax; x += 20f)
                {
                    var screen = new Vector3(x, Screen.height - y, 0f);
                    if (RtsHud.IsScreenPointInside(screen) || Headless.Controls.Any(c => c.Kind == "Button" && c.Rect.Contains(new Vector2(x, y)))) continue;
                    var hits = Physics.RaycastAll(Camera.main.ScreenPointToRay(screen), 500f).OrderBy(h => h.distance).ToArray();
                    // A first hit higher than 0.05 is not ground, and a hit on any part of a
                    // building is rejected. The point must also lie within 0.5 of the NavMesh.
                    if (hits.Length == 0 || hits[0].point.y > 0.05f || hits[0].collider.GetComponentInParent<RtsBuilding>() != null) continue;
                    if (NavMesh.SamplePosition(hits[0].point, out NavMeshHit nav, 0.5f, NavMesh.AllAreas)) return hits[0].point;
                }
            throw new Xunit.Sdk.XunitException("no open ground under " + rect);
        }

        [Fact]
        public void J31_KeysMoveTheCameraTheWheelZoomsAndHomeReturns()
        {
            Game.Boot(); Game.StartMatch();
            Vector3 home = Pivot;
            Game.Hold(20, KeyCode.W);
            // Holding W for 20 frames must move the pivot more than 8 units along +z. The right
            // arrow then must do the same along +x.
            Assert.True(Pivot.z > home.z + 8f, "camera at " + Pivot);
            Game.Hold(20, KeyCode.RightArrow);
            Assert.True(Pivot.x > home.x + 8f, "camera at " + Pivot);
            float height = Camera.main.transform.position.y;
            Game.Scroll(3);
            // Three notches must lower the camera by 7.5, which is 2.5 per notch; the comparison
            // is to one decimal place.
            Assert.Equal(height - 7.5f, Camera.main.transform.position.y, 1);
            Game.Key(KeyCode.Home);
            // Home must bring the pivot back within 0.5 of its start after both pans and the zoom.
            Assert.True(Vector3.Distance(Pivot, home) < 0.5f, "camera at " + Pivot + ", home " + home);
        }

        [Fact]
        public void J32_DockButtonsToggleTheirPanelsAndZHidesTheMinimap()
        {
            Game.Boot(); Game.StartMatch();
            Assert.False(Game.Shows("Kế gần nhất: "));
            var dockButton = Headless.Controls.Single(c => c.Kind == "Button" && c.Text == "strategy").Rect;
            Game.Click(dockButton.center.x, dockButton.center.y);
            // The dock button labelled strategy must open the window registered as strategem, and
            // with it the text checked next.
            Assert.True(RtsUiWindowManager.IsVisible("strategem"));
            Assert.True(Game.Shows("Kế gần nhất: "));

            Assert.True(Game.Shows("PHÓNG"));
            // Z must hide the minimap's PHÓNG button along with the map.
            Game.Key(KeyCode.Z);
            Assert.True(RtsQPanelSettingsV1.Instance.MinimapHidden);
            Assert.False(Game.Shows("PHÓNG"));
        }

        [Fact]
        public void J33_AnTinHidesTheEventFeedAndHienThongBaoBringsItBack()
        {
            Game.Boot(); Game.StartMatch();
            // The feed line about the faction choice, present right after the match starts, serves
            // as the marker that the feed is shown.
            Assert.True(Game.Shows("› Chọn thế lực"));
            Game.Press("ẨN TIN");
            Assert.False(Game.Shows("› Chọn thế lực"));
            Game.Press("HIỆN THÔNG BÁO");
            Assert.True(Game.Shows("› Chọn thế lực"));
        }
    }
}

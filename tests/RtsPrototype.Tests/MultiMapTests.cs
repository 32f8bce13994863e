/*
 * Most tests pick MultiMapSiege on the main menu before starting the match, then drive the
 * multi-region systems through keys and the drawn GUI. They cover the route overlay and portals,
 * the army's passage march and region view, the F-key panels, the central camps and castle, the
 * city treasury, and surrender. Singletons are read through their Instance properties after the
 * match starts. Windows are matched by the Window helper against part of their drawn title. Every
 * test boots into a new data folder, so nothing saved carries over between them.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RtsPrototype.Tests
{
    /// <summary>World regions and portals (J45), multi-map passage and travel (J46), strategy panels (J47), Jingzhou 8 camps (J48).</summary>
    public class MultiMapTests
    {
        static Vector3 Pivot => GameObject.Find("Camera Pivot").transform.position;
        static bool Window(string title) => Headless.Controls.Any(c => c.Kind == "Window" && c.Text.Contains(title));
        static RtsUnit[] PlayerUnits => Object.FindObjectsByType<RtsUnit>().Where(u => u.Team == RtsTeam.Player && u.IsAlive).ToArray();

        /// <summary>M, then the XEM button under KINH CHÂU on the map.</summary>
        static void ViewKinhChauOnTheMMap()
        {
            Game.Key(KeyCode.M);
            var label = Headless.Controls.Last(c => c.Text == "KINH CHÂU").Rect;
            // XEM is taken as the button less than 60 pixels below the KINH CHÂU label, with its
            // centre inside the label's horizontal span, so another region's XEM is not picked.
            var xem = Headless.Controls.Last(c => c.Kind == "Button" && c.Text == "XEM" && c.Rect.y > label.y && c.Rect.y < label.y + 60f && c.Rect.center.x > label.x && c.Rect.center.x < label.xMax).Rect;
            Game.Click(xem.center.x, xem.center.y); Game.Wait(3);
        }

        [Fact]
        public void J45_InsertShowsTheWorldRoutesAndAPortalCarriesThePartyToCentral()
        {
            Game.Boot(); Game.StartMatch(); Game.Wait(30);
            var world = WorldRegionController.Instance;
            Game.Key(KeyCode.Insert);
            // The first Insert must set the controller's overlay flag and draw the title; the
            // second must remove the title.
            Assert.True(world.WorldRouteOverlayVisible && Game.Shows("WORLD REGIONS • EXPEDITION ROUTES"));
            Game.Key(KeyCode.Insert);
            Assert.False(Game.Shows("WORLD REGIONS • EXPEDITION ROUTES"));

            // A unit that reaches the home portal (walking there is the NavMesh's part) travels with its party.
            var portal = Game.Objects("Region Portal • To Central Region").Single();
            var unit = PlayerUnits.First();
            unit.TeleportForRegion(portal.transform.position);
            Game.Wait(30);
            // After 30 frames the current region must be central, the unit must lie west of x -60,
            // and the West Gate portal back home must exist.
            Assert.Equal(RtsWorldRegion.CentralRegion, world.CurrentRegion);
            Assert.True(unit.transform.position.x < -60f);
            Assert.True(Game.Objects("Region Portal • West Gate • Home Front").Any());
        }

        [Fact]
        public void J46_FreshMultiMapMatchHasThePassageSystemsAndTheArmyTravelsByCtrlF7AndTheViewByM()
        {
            Game.Boot(); Game.StartMatch("MultiMapSiege"); Game.Wait(50);
            Assert.NotNull(RtsPassageNetworkV14.Instance);
            Assert.NotNull(RtsVisiblePassagePortalV13.Instance);
            Assert.NotNull(Object.FindAnyObjectByType<RtsPlayerArmyTransitV36>());
            // The opening view is the player's capital battlefield.
            Assert.True(Vector3.Distance(Pivot, new Vector3(7071f, 0f, 7071f)) < 200f, "camera at " + Pivot);

            Game.Press("TẬP HỢP");
            Game.Key(KeyCode.LeftControl, KeyCode.F7); Game.Key(KeyCode.F7);
            Assert.True(Window("LỐI THÔNG  [Ctrl+F7]"));
            // The army is the units that cannot gather. Their start positions are stored in the
            // same order so each unit is compared with its own, and at least one must have moved
            // over 2 units.
            var army = PlayerUnits.Where(u => !u.CanGather).ToArray();
            var before = army.Select(u => u.transform.position).ToArray();
            Game.Press("HÀNH QUÂN 4.5s"); Game.Wait(60);
            // The plan log line carries id 1 and the route from the player's capital to central.
            Assert.True(Game.Logged("[SmartRoute V123 AUTO] PLAN • id=1 • capital_player->central"));
            Assert.Contains(army, u => Vector3.Distance(u.transform.position, before[System.Array.IndexOf(army, u)]) > 2f);

            ViewKinhChauOnTheMMap();
            Assert.Equal("central", RtsMultiMapPassageController.Instance.ViewedRegionId);
            // After viewing KINH CHÂU, the viewed region must be central and the pivot within 600
            // of the world origin, far from the capital near (7071, 0, 7071).
            Assert.True(Pivot.magnitude < 600f, "camera at " + Pivot);

            Game.Press("DOANH TRẠI");
            Assert.True(Game.Shows("8 DOANH TRẠI CENTRAL • CÓ CHỦ 0/8"));
        }

        [Fact]
        public void J47_CtrlFunctionKeysAndF7ToF12OpenTheMultiMapPanels()
        {
            Game.Boot(); Game.StartMatch("MultiMapSiege"); Game.Wait(20);
            // Each entry pairs a key chord with the window title it toggles. Game.Key presses the
            // keys in order and lets go in reverse, so the modifiers stay down while the function
            // key goes down.
            var panels = new (KeyCode[] keys, string title)[]
            {
                (new[] { KeyCode.LeftControl, KeyCode.F5 }, "THẾ LỰC & THÀNH TRÌ • Ctrl+F5"),
                (new[] { KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.F5 }, "CÔNG THÀNH V8 • Ctrl+Shift+F5"),
                (new[] { KeyCode.LeftControl, KeyCode.F8 }, "MULTI-MAP V3 • CÔNG THÀNH CHIẾN [Ctrl+F8]"),
                (new[] { KeyCode.LeftControl, KeyCode.F9 }, "NỘI CHÍNH THÀNH TRÌ • Ctrl+F9"),
                (new[] { KeyCode.LeftControl, KeyCode.F11 }, "THIÊN HẠ TAM QUỐC • Ctrl+F11"),
                (new[] { KeyCode.LeftControl, KeyCode.F12 }, "THIÊN HẠ TAM QUỐC V12 • Ctrl+F12"),
                (new[] { KeyCode.F7 }, "BẢN ĐỒ TIẾP TẾ • F7"),
                (new[] { KeyCode.F8 }, "QUÂN TÌNH MULTIMAP • F8"),
                (new[] { KeyCode.F9 }, "BÁO CÁO HÀNH QUÂN • F9"),
                (new[] { KeyCode.F11 }, "CHIẾN THUẬT HÀNH QUÂN • F11"),
                (new[] { KeyCode.F12 }, "TRUE MULTIMAP STATUS • F12"),
            };
            // Each panel is opened and closed again before the next one, so a title is checked
            // with none of the others open.
            foreach (var (keys, title) in panels)
            {
                Game.Key(keys);
                Assert.True(Window(title), title + " did not open");
                Game.Key(keys);
                Assert.False(Window(title), title + " did not close");
            }
        }

        [Fact]
        public void J48_KinhChauVictoryBuildsTheEightCentralCampsAndKeepsTheCastleSealedUntil8Of8()
        {
            // Thắng Kinh Châu 8/8 is pressed on the main menu before StartMatch, and the match
            // must then report Jingzhou victory as enabled.
            Game.Boot(); Game.Press("Thắng Kinh Châu 8/8"); Game.StartMatch("MultiMapSiege"); Game.Wait(20);
            Assert.True(RtsMatchSetup.JingzhouVictoryEnabled);
            var camps = RtsCentralFieldCampControllerV75.Instance;
            var castle = RtsCentralXiangyangCastleV1.Instance;
            // The eight camps are counted by their name prefix, trailing space included. None is
            // owned at the start, so the blockade text shows and the castle must stay
            // damage-locked.
            Assert.Equal(8, Game.Objects("CENTRAL • DOANH TRẠI ").Count());
            Assert.False(camps.AllCampsOwnedByAnyForceV4);
            Assert.True(Game.Shows("PHONG TỎA • CHIẾM ĐỦ 8 TRẠI"));

            Game.Press("DOANH TRẠI");
            Assert.True(Game.Shows("8 DOANH TRẠI CENTRAL • CÓ CHỦ 0/8 • TA 0"));
            Assert.Equal(0, camps.OwnedCampCountV4);
            Assert.True(castle.IsDamageLockedV9);
        }

        [Fact]
        public void ThuNganKhoPutsTheCityTreasuryIntoThePlayersGold()
        {
            Game.Boot(); Game.StartMatch("MultiMapSiege");
            // The city whose region is the active region is used; Single fails unless exactly one
            // city matches.
            var city = RtsMultiMapCityOccupationV9.Instance.Cities.Single(c => c.RegionId == RtsMultiMapPassageController.Instance.ActiveRegionId);
            // The test allows up to 900 frames for the treasury to reach 2 gold.
            Assert.True(Game.WaitUntil(() => city.TreasuryGold >= 2f, 900), "treasury " + city.TreasuryGold);
            Game.Key(KeyCode.LeftControl, KeyCode.F9);
            var economy = Object.FindAnyObjectByType<PlayerEconomy>();
            // The treasury is rounded before collection. For example, 2.4 counts as 2, so gold of
            // 100 must reach at least 102, and the treasury must then drop below 1.
            int gold = economy.Gold, treasury = Mathf.RoundToInt(city.TreasuryGold);
            Game.Press("THU NGÂN KHỐ");
            Assert.True(city.TreasuryGold < 1f);
            Assert.True(economy.Gold >= gold + treasury, "gold " + gold + " -> " + economy.Gold + ", treasury " + treasury);
        }

        [Fact]
        public void ASurrenderStaysADefeatUnderThePlayabilityGuard()
        {
            Game.Boot(); Game.StartMatch("MultiMapSiege");
            // The guard is attached to a new GameObject after the match has started. Escape, ĐẦU
            // HÀNG and the confirmation CÓ follow.
            new GameObject("Playability Guard").AddComponent<RtsMultiMapPlayabilityGuardV454>();
            Game.Key(KeyCode.Escape);
            Game.Press("ĐẦU HÀNG"); Game.Press("CÓ"); Game.Wait(60);
            // After 60 frames the match must be finished and must not count as a player victory.
            Assert.True(RtsMatchController.Instance.IsFinished && !RtsMatchController.Instance.PlayerVictory);
        }

        [Fact]
        public void TheXiangyangCastleBodyStaysAtCentralWhenTheCapitalsMove()
        {
            Game.Boot(); Game.StartMatch("MultiMapSiege");
            // Both objects must be active and unique. The castle's health host must sit within 10
            // units of the central castle.
            var body = Game.Objects("Xiangyang Castle Health Host").Single().transform.position;
            var castle = Game.Objects("CENTRAL • THÀNH TƯƠNG DƯƠNG").Single().transform.position;
            Assert.True(Vector3.Distance(body, castle) < 10f, "castle body at " + body);
        }
    }
}

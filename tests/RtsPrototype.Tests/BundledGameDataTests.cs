/*
 * Plays jobs that rely on game data bundled with the build, each test booting a fresh match and
 * driving it through buttons and keys. Three helpers read live state: the scene's economy, the
 * active hero's unit, and whether any drawn window title contains a text. Costs are checked by
 * reading gold before a purchase and comparing it afterwards. Outcomes are confirmed through
 * status text that Game.Shows finds.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RtsPrototype.Tests
{
    /// <summary>The jobs that read the bundled game data (no server): hero recruitment and skills (J35), the hero army's
    /// formation (J36), the grain convoy (J43) and the world cities of Multi-Map (J47).</summary>
    public class BundledGameDataTests
    {
        /// <summary>
        /// The expression body runs on every access, so each read finds the economy in the current
        /// scene.
        /// </summary>
        static PlayerEconomy Economy => Object.FindAnyObjectByType<PlayerEconomy>();
        static RtsUnit Hero => HeroController.Instance.ActiveHero.GetComponent<RtsUnit>();
        /// <summary>
        /// Contains is used, so a title with other text around the given words still matches.
        /// </summary>
        static bool Window(string title) => Headless.Controls.Any(c => c.Kind == "Window" && c.Text.Contains(title));

        [Fact]
        public void J35_TheHallInvitesTheSecondOfficerForHisGoldAndRefusesWithoutIt()
        {
            Game.Boot(); Game.StartMatch();
            Game.Press("CHIÊU HIỀN QUÁN"); Game.Wait(30);
            Assert.True(Game.Shows("Chu Tuấn — Hữu Xa Kỵ Tướng Quân") && Game.Shows("Lễ chiêu hiền: 500 Vàng"));
            Game.Press("MỜI & TRIỆU HỒI");
            // With the opening gold, the first invite is expected to be refused.
            Assert.True(Game.Shows("Không đủ Vàng để chiêu mộ Chu Tuấn"));
            Headless.MouseMove(1100f, 600f);
            // The pointer moves off the panels, then the Ctrl+Z and Comma keys run twice.
            // CommandTests uses the same keys for its market trade that raises gold.
            Game.Key(KeyCode.LeftControl, KeyCode.Z); Game.Key(KeyCode.LeftControl, KeyCode.Z); Game.Key(KeyCode.Comma); Game.Key(KeyCode.Comma);
            // Gold is read after the trades, so the next check isolates the 500 cost of the
            // invite.
            int gold = Economy.Gold;
            Game.Press("MỜI & TRIỆU HỒI");
            Assert.Equal(gold - 500, Economy.Gold);
            Assert.True(Game.Shows("Chu Tuấn [VÕ TƯỚNG] đã xuất trận • 2/15"));
        }

        [Fact]
        public void J35_NangSkillRaisesTheSkillTheHeroLevelAllowsAndRefusesTheNextOne()
        {
            Game.Boot(); Game.StartMatch();
            int gold = Economy.Gold;
            Game.Press("NÂNG SKILL");
            Assert.True(Game.Shows("Skill Lv.2"));
            // One skill raise costs exactly 100 gold.
            Assert.Equal(gold - 100, Economy.Gold);
            Game.Press("NÂNG SKILL");
            // A second press is refused by the hero level, and the skill stays at Lv.2, as the
            // next check confirms.
            Assert.True(Game.Shows("Cần Võ tướng Lv.2 để nâng kỹ năng"));
            Assert.True(Game.Shows("Skill Lv.2"));
        }

        [Fact]
        public void J36_GanQuanThenTapHopGathersTheAssignedArcherAroundTheHeroInPhuongTran()
        {
            Game.Boot(); Game.StartMatch();
            Game.Key(KeyCode.Y); Game.Key(KeyCode.Equals);
            // The wait lasts up to 300 steps and looks for any live player archer.
            Assert.True(Game.WaitUntil(() => Object.FindObjectsByType<RtsUnit>().Any(u => u.Team == RtsTeam.Player && u.IsAlive && u.Role == RtsUnitRole.Archer), 300), "no archer trained");
            // Single fails unless exactly one player archer exists, so the test follows that one
            // unit.
            var archer = Object.FindObjectsByType<RtsUnit>().Single(u => u.Team == RtsTeam.Player && u.Role == RtsUnitRole.Archer);
            Game.Hold(15, KeyCode.W); Game.CloseRecruitmentPanel();
            // The screen point is read after the key hold and the panel close, so the drag matches
            // the current view.
            Vector2 at = Game.ScreenOf(archer.transform.position);
            // The drag box is 28 pixels wide and 36 tall around the archer's projected point,
            // reaching 30 pixels to one side and 6 to the other.
            Game.Drag(at.x - 14f, at.y - 30f, at.x + 14f, at.y + 6f);
            StrategyTests.PressIn("QUÂN ĐOÀN VÕ TƯỚNG", "GÁN QUÂN");
            // Assigning the army links the archer to the active hero's code.
            Assert.Equal(HeroController.Instance.ActiveHeroCode, archer.ArmyHeroCode);
            Assert.True(Game.Shows("Trận hình: Phương Trận"));
            // Before the gather, the archer is more than 10 away from the hero, so the later check
            // measures real movement.
            Assert.True(Vector3.Distance(archer.transform.position, Hero.transform.position) > 10f);
            StrategyTests.PressIn("QUÂN ĐOÀN VÕ TƯỚNG", "TẬP HỢP");
            // The gather succeeds once the archer is within 4.5 of the hero inside 240 steps.
            // Otherwise the message gives both positions.
            Assert.True(Game.WaitUntil(() => Vector3.Distance(archer.transform.position, Hero.transform.position) < 4.5f, 240), "archer at " + archer.transform.position + ", hero at " + Hero.transform.position);
        }

        [Fact]
        public void J43_F9SendsAGrainConvoyFromTheGranaryToTheUnitInTheField()
        {
            Game.Boot(); Game.StartMatch();
            // The 30 steps give the panel opened by F9 time to appear before its button is
            // pressed.
            Game.Key(KeyCode.F9); Game.Wait(30);
            Game.Press("VẬN LƯƠNG RA TIỀN TUYẾN");
            Assert.True(SupplyConvoyController.Instance.ConvoyActive);
            // Exactly one convoy object with that name must exist after a single dispatch.
            Assert.Single(Game.Objects("Đoàn Vận Lương"));
            // The status line names the granary as the source and a load of 80.
            Assert.True(Game.Shows("VẬN LƯƠNG: Xuất đoàn từ Kho Lương • tải 80"));
        }

        [Fact]
        public void J47_CtrlF11AndCtrlF12ListTheCitiesOfTheWorldData()
        {
            Game.Boot(); Game.StartMatch("MultiMapSiege"); Game.Wait(20);
            // All four cities must appear in both world views below.
            string[] cities = { "Thành Đô", "Tương Dương", "Hứa Xương", "Kiến Nghiệp" };
            Game.Key(KeyCode.LeftControl, KeyCode.F11);
            Assert.True(Window("THIÊN HẠ TAM QUỐC • Ctrl+F11"));
            // In the first window, each city shows with the "• Thủ phủ" suffix. The city name is
            // the failure message.
            Assert.All(cities, city => Assert.True(Game.Shows(city + " • Thủ phủ"), city));
            Game.Key(KeyCode.LeftControl, KeyCode.F11);
            Game.Key(KeyCode.LeftControl, KeyCode.F12);
            Assert.True(Window("THIÊN HẠ TAM QUỐC V12 • Ctrl+F12"));
            // In the second window, each city is an exact-text button rather than a status line.
            Assert.All(cities, city => Assert.Contains(Headless.Controls, c => c.Kind == "Button" && c.Text == city));
        }
    }
}

/*
 * Plays the game headlessly through keys and clicks to check that four windows can be reached and
 * do their work: the Town Center's garrison release and special, the Hộ Tào building's special,
 * the hero command centre with its sub-windows and an appointment, and a second army assignment
 * that leaves out a garrisoned unit. Each test boots and starts a fresh match, then drives the
 * game only through the Game helpers and PressIn. It checks the results on the live units,
 * buildings and controllers.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RtsPrototype.Tests
{
    /// <summary>Issue 8: the garrison release, the building special and the hero command centre (with an appointment, J37) are reached by the player.</summary>
    public class UnopenedWindowsTests
    {
        /// <summary>Clicks the first button showing the text that the window with the title draws.</summary>
        static void PressIn(string windowTitle, string text)
        {
            // Skips controls until the window with this exact title, then takes the first button
            // after it whose text contains the fragment. The search does not stop at the next
            // window, so it depends on Headless.Controls listing a window's buttons after the
            // window itself.
            var b = Headless.Controls.SkipWhile(c => c.Kind != "Window" || c.Text != windowTitle).FirstOrDefault(c => c.Kind == "Button" && c.Text != null && c.Text.Contains(text));
            Assert.True(b != null, "no " + text + " in " + windowTitle);
            // Clicks the centre of the button's Rect, as a player would.
            Game.Click(b.Rect.center.x, b.Rect.center.y);
        }

        [Fact]
        public void TheTownCenterReleasesItsGarrisonAndThenOffersItsSpecial()
        {
            Game.Boot(); Game.StartMatch();
            var tc = Object.FindObjectsByType<RtsBuilding>().Single(b => b.Team == RtsTeam.Player && b.Type == RtsBuildingType.TownCenter);
            var mine = Object.FindObjectsByType<RtsUnit>().Where(u => u.Team == RtsTeam.Player && u.IsAlive).ToArray();
            // Takes one worker and one unit of another role, so the garrison holds both kinds.
            var units = new[] { mine.First(u => u.Role == RtsUnitRole.Worker), mine.First(u => u.Role != RtsUnitRole.Worker) };
            // Each unit is selected, then the Town Center is clicked with button 1, which sends it
            // inside.
            foreach (var unit in units) { Game.ClickAt(unit.transform.position); Game.ClickAt(tc.transform.position, 1); }
            Assert.Equal(2, tc.GarrisonedCount);
            Game.ClickAt(tc.transform.position);
            Game.Press("THẢ QUÂN");
            Assert.Equal(0, tc.GarrisonedCount);
            Assert.All(units, u => Assert.False(u.IsGarrisoned));
            // Once the garrison is empty, the release button is no longer drawn.
            Assert.False(Game.Shows("THẢ QUÂN"));
            Game.Press("ĐẶC BIỆT");
            Assert.True(Game.Shows("Công trình này chưa có thao tác đặc biệt"));
        }

        [Fact]
        public void TheHouseholdOfficeSpecialOpensTheLabourPanel()
        {
            Game.Boot(); Game.StartMatch();
            // Holds the arrow keys for 30 and then 20 before the Hộ Tào building is clicked by its
            // position.
            Game.Hold(30, KeyCode.LeftArrow); Game.Hold(20, KeyCode.DownArrow);
            Game.ClickAt(Object.FindObjectsByType<RtsBuilding>().Single(b => b.name == "Player • Hộ Tào").transform.position);
            Game.Press("ĐẶC BIỆT");
            Assert.True(Game.Shows("HỘ TÀO PHỦ — QUẢN LÝ LAO DỊCH"));
        }

        [Fact]
        public void TheRosterOpensTheHeroCommandCentreAndItsWindows()
        {
            Game.Boot(); Game.StartMatch();
            const string centre = "CHIÊU HIỀN QUÁN — QUÂN LỆNH";
            // Waits 15 between opening the roster and pressing its command button.
            Game.Press("CHIÊU HIỀN QUÁN"); Game.Wait(15);
            Game.Press("QUÂN LỆNH");
            Assert.True(Game.Shows(centre));
            PressIn(centre, "QUÂN CHỨC");
            Assert.True(Game.Shows("CHIÊU HIỀN QUÁN — BỔ NHIỆM CHỨC VỤ") && Game.Shows("Chủ Tướng"));
            PressIn(centre, "NỘI CHÍNH");
            Assert.True(Game.Shows("CHIÊU HIỀN QUÁN — NỘI CHÍNH"));
            // Closing the centre window leaves the sub-windows it opened on screen. The next two
            // presses still find them.
            PressIn(centre, "ĐÓNG");
            Assert.False(Game.Shows(centre));
            PressIn("CHIÊU HIỀN QUÁN — NỘI CHÍNH", "ĐÓNG");
            PressIn("CHIÊU HIỀN QUÁN — BỔ NHIỆM CHỨC VỤ", "BỔ NHIỆM");
            // The appointment fills the "commander_in_chief" office with a hero.
            Assert.NotNull(HeroOfficeAppointmentController.Instance.GetHero("commander_in_chief"));
            Assert.True(Game.Shows("ĐANG GIỮ CHỨC"));
        }

        [Fact]
        public void AUnitLeftOutOfTheNextArmyAssignmentNoLongerFollowsTheCommander()
        {
            Game.Boot(); Game.StartMatch();
            // Soldiers leaves out workers and the commander. The test waits up to 600 for two of
            // them to exist.
            Game.Key(KeyCode.T); Game.Key(KeyCode.Y); Game.Key(KeyCode.Equals);
            RtsUnit[] Soldiers() => Object.FindObjectsByType<RtsUnit>().Where(u => u.Team == RtsTeam.Player && u.Role != RtsUnitRole.Worker && !u.IsCommander).ToArray();
            Assert.True(Game.WaitUntil(() => Soldiers().Length == 2, 600), "no soldiers trained");
            const string centre = "CHIÊU HIỀN QUÁN — QUÂN LỆNH", offices = "CHIÊU HIỀN QUÁN — BỔ NHIỆM CHỨC VỤ";
            Game.Press("CHIÊU HIỀN QUÁN"); Game.Wait(15);
            Game.Press("QUÂN LỆNH");
            // An appointment is made before "GIAO QUÂN" so that the army has an appointed hero.
            PressIn(centre, "QUÂN CHỨC"); PressIn(centre, "ĐÓNG");
            PressIn(offices, "BỔ NHIỆM"); PressIn(offices, "ĐÓNG");
            Game.Press("QUÂN LỆNH");
            PressIn(centre, "GIAO QUÂN");
            var command = HeroCommandCenterController.Instance;
            Assert.Equal(2, command.AssignedTroopCount);

            // The archer goes into the Town Center, then the army is assigned again without it.
            PressIn(centre, "ĐÓNG");
            var tc = Object.FindObjectsByType<RtsBuilding>().Single(b => b.Team == RtsTeam.Player && b.Type == RtsBuildingType.TownCenter);
            var archer = Soldiers().Single(u => u.Role == RtsUnitRole.Archer);
            // The recruitment panel is closed before the map clicks.
            Game.CloseRecruitmentPanel();
            Game.ClickAt(archer.transform.position); Game.ClickAt(tc.transform.position, 1);
            Assert.True(archer.IsGarrisoned);
            Game.Press("QUÂN LỆNH");
            PressIn(centre, "GIAO QUÂN");
            Assert.Equal(1, command.AssignedTroopCount);
            // Only units that carry the appointed hero's code are counted, so the garrisoned
            // archer must no longer hold it.
            Assert.Equal(command.AssignedTroopCount, Soldiers().Count(u => u.ArmyHeroCode == command.AppointedHero.HeroCode));
        }
    }
}

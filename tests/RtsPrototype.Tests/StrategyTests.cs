/*
 * Boots a headless match for each test, drives it through keys, clicks and drags as a player
 * would, then checks controller state and the text drawn on screen. The helpers read drawn
 * controls from Headless.Controls. Box picks the last box whose text contains a title, and PressIn
 * clicks a matching button whose centre lies inside that box, which tells apart panels that share
 * button texts. ToggleWindowInSettings goes through the ESC settings to show or hide a panel.
 * DragAroundWorkers drags a selection rectangle around the player's living workers.
 */
using Object = UnityEngine.Object;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RtsPrototype.Tests
{
    /// <summary>One test a player job: heroes, officers, diplomacy, nation, strategems, defense, supply, naval (J35–J43),
    /// peaceful test (J50) and debug tools (J52).</summary>
    public class StrategyTests
    {
        /// <summary>
        /// Looked up on every read, so it always refers to the current boot's economy.
        /// </summary>
        static PlayerEconomy Economy => Object.FindAnyObjectByType<PlayerEconomy>();
        /// <summary>
        /// Re-queried on every read; dead units, enemy units and non-workers are filtered out.
        /// </summary>
        static RtsUnit[] Workers => Object.FindObjectsByType<RtsUnit>().Where(u => u.Team == RtsTeam.Player && u.IsAlive && u.Role == RtsUnitRole.Worker).ToArray();

        /// <summary>The box drawn with the title on the last frame.</summary>
        static GuiHost.Drawn Box(string title) => Headless.Controls.LastOrDefault(c => c.Kind == "Box" && c.Text != null && c.Text.Contains(title));

        /// <summary>Clicks the button showing the text inside the box with the title (several panels share button texts).</summary>
        internal static void PressIn(string boxTitle, string text, int nth = 0)
        {
            var box = Box(boxTitle);
            Assert.True(box != null, "no box " + boxTitle);
            // A button counts as inside the box when its centre point lies in the box's rect; nth
            // picks among several matches in draw order.
            var b = Headless.Controls.Where(c => c.Kind == "Button" && c.Text != null && c.Text.Contains(text) && box.Rect.Contains(c.Rect.center)).ElementAtOrDefault(nth);
            Assert.True(b != null, "no " + text + " in " + boxTitle);
            Game.Click(b.Rect.center.x, b.Rect.center.y);
        }


        static void DragAroundWorkers()
        {
            // Each worker's world position is projected to the screen. The drag spans the minimum
            // and maximum of those points with an 8-pixel margin on every side, so each worker
            // falls inside it.
            var points = Workers.Select(w => Game.ScreenOf(w.transform.position)).ToArray();
            Game.Drag(points.Min(p => p.x) - 8f, points.Min(p => p.y) - 8f, points.Max(p => p.x) + 8f, points.Max(p => p.y) + 8f);
        }

        [Fact]
        public void J35_HeroWindowAndShiftF1Ability()
        {
            Game.Boot(); Game.StartMatch();
            var heroes = HeroController.Instance;
            Assert.True(Game.Shows("TƯỚNG QUÂN • 1/15"));
            // A match starts with one hero deployed and the ability ready.
            Assert.Equal(1, heroes.DeployedHeroCount);
            Assert.Equal(0f, heroes.AbilityCooldownRemaining);
            Game.Key(KeyCode.LeftShift, KeyCode.F1);
            // Shift+F1 casts the ability, putting it on a cooldown of more than 30 seconds.
            Assert.True(heroes.AbilityCooldownRemaining > 30f);
            Assert.True(Game.Shows("được kích hoạt"));
        }

        [Fact]
        public void J36_CtrlF4HidesTheHeroArmyAndF6CorpsTakesTheSelectedTroops()
        {
            Game.Boot(); Game.StartMatch();
            Assert.True(Game.Shows("QUÂN ĐOÀN VÕ TƯỚNG"));
            // Thirty frames pass before the window's visibility is checked.
            Game.Key(KeyCode.LeftControl, KeyCode.F4); Game.Wait(30);
            Assert.False(RtsUiWindowManager.IsVisible("hero_army"));
            Assert.False(Game.Shows("QUÂN ĐOÀN VÕ TƯỚNG"));
            Game.Key(KeyCode.F6);
            Assert.True(Game.Shows("QUÂN ĐOÀN TƯỚNG • F6"));
            Assert.True(Game.Shows("Quân đoàn: chưa lập"));
            // The workers are selected by dragging, then the panel's assign button forms corps #1
            // from them, and the test expects 12 troops.
            DragAroundWorkers();
            PressIn("QUÂN ĐOÀN TƯỚNG • F6", "GÁN QUÂN");
            Assert.True(Game.Shows("Quân đoàn: #1 • 12 quân"));
        }
            [Fact]
        public void J37_OfficersCourtPanelsAndAppeasingAnOfficer()
        {
            Game.Boot(); Game.StartMatch();
            foreach (var title in new[] { "QUAN CHỨC • PHẨM TƯỚC", "NHÀ LAO • TÙ BINH DANH TƯỚNG", "ĐƠN ĐẤU • DANH TƯỚNG", "GIA TỘC • THẾ TỬ • KẾ NGHIỆP" })
                Assert.True(Box(title) != null, title);
            // Appeasing should cost exactly 20 food and 35 gold; comparing tuples checks both in
            // one assertion.
            int food = Economy.Food, gold = Economy.Gold;
            PressIn("QUAN CHỨC • PHẨM TƯỚC", "TRẤN AN");
            Assert.Equal((food - 20, gold - 35), (Economy.Food, Economy.Gold));
        }

        [Fact]
        public void J38_QuoteCyclesTheNeutralFactionAndSlashSendsTribute()
        {
            Game.Boot(); Game.StartMatch();
            var diplomacy = DiplomacyController.Instance;
            string first = diplomacy.SelectedFactionName;
            // Quote moves the selection to another faction. Slash then sends a 75 gold tribute,
            // which raises that faction's reputation.
            Game.Key(KeyCode.Quote);
            Assert.NotEqual(first, diplomacy.SelectedFactionName);
            int gold = Economy.Gold, reputation = diplomacy.SelectedReputation;
            Game.Key(KeyCode.Slash);
            Assert.Equal(gold - 75, Economy.Gold);
            Assert.True(diplomacy.SelectedReputation > reputation);
        }

        [Fact]
        public void J39_AnEnvoyRaisesTheRelationWithAFaction()
        {
            Game.Boot(); Game.StartMatch();
            PressIn("NGOẠI GIAO • THẾ LỰC", "SỨ GIẢ");
            Assert.True(Game.Shows("SỨ GIẢ tới"));
        }

        /// <summary>Shows or hides a window from the ESC settings' OPTION tab, then closes the settings.</summary>
        static void ToggleWindowInSettings(string label)
        {
            Game.Key(KeyCode.Escape);
            Game.Press("OPTION");
            // The mouse is moved over the settings and scrolled before the label is pressed.
            Headless.MouseMove(960, 600); Game.Scroll(-10);
            Game.Press(label);
            // Escape closes the settings, and 30 frames pass for the window change to take effect.
            Game.Key(KeyCode.Escape); Game.Wait(30);
        }

        [Fact]
        public void J40_TheNationPanelsHideAndShowFromTheSettings()
        {
            Game.Boot(); Game.StartMatch();
            Assert.True(Box("NGOẠI GIAO • THẾ LỰC") != null);
            ToggleWindowInSettings("Quốc gia • Lãnh thổ • Mưu lược");
            Assert.False(RtsUiWindowManager.IsVisible("nation_strategy", true));
            Assert.Null(Box("NGOẠI GIAO • THẾ LỰC"));
            // Pressing the same label a second time shows the panel again.
            ToggleWindowInSettings("Quốc gia • Lãnh thổ • Mưu lược");
            Assert.True(RtsUiWindowManager.IsVisible("nation_strategy", true));
        }

        [Fact]
        public void J41_TheStrategemPanelCastsAStrategem()
        {
            Game.Boot(); Game.StartMatch();
            // The strategem panel is first shown through the settings, so its button can be
            // pressed.
            ToggleWindowInSettings("Quân sư • Kế sách");
            Assert.True(Game.Shows("QUÂN SƯ • KẾ SÁCH"));
            PressIn("QUÂN SƯ • KẾ SÁCH", "Cố Thủ");
            Assert.Equal("Cố Thủ", Object.FindAnyObjectByType<StrategemController>().LastPlayerStrategem);
        }

        [Fact]
        public void J42_F9OpensCityDefenseAndThanhMonTheGatePanel()
        {
            Game.Boot(); Game.StartMatch();
            Game.Key(KeyCode.F9); Game.Wait(30);
            Assert.True(Game.Shows("PHÒNG THỦ THÀNH"));
            Game.Press("THÀNH MÔN");
            Assert.True(CapitalGateCommandController.Instance.PanelOpen);
            Assert.True(Game.Shows("THÀNH MÔN • CỔNG CHÍNH"));
        }
            [Fact]
        public void J43_TheArmyEatsItsGrainAndTheSupplyPanelsShowTheConvoys()
        {
            Game.Boot(); Game.StartMatch();
            var grain = Object.FindAnyObjectByType<ArmyGrainController>();
            float start = grain.PlayerArmyGrain;
            Assert.True(Box("VẬN LƯƠNG") != null && Box("QUÂN LƯƠNG") != null);
            // The text shows PlayerArmyGrain rounded to an integer.
            Assert.True(Game.Shows("Lương quân ta: " + Mathf.RoundToInt(start)));
            // On the x4 map the supply wagon beside the army feeds the hero more than he eats, so he marches out of its reach first.
            Vector3 hero = Object.FindAnyObjectByType<RtsHero>().transform.position;
            // The hero is selected and ordered with button 1 to open ground 20 units to the side.
            // After 240 frames of marching the baseline is taken, and after 600 more frames the
            // grain must have fallen.
            Game.ClickAt(hero); Game.ClickAt(Game.OpenGround(hero + new Vector3(-20f, 0f, 0f)), 1); Game.Wait(240);
            start = grain.PlayerArmyGrain;
            Game.Wait(600);
            Assert.True(grain.PlayerArmyGrain < start);
        }

        [Fact]
        public void J50_PeacefulTestShowsItsPanel()
        {
            Game.Boot(); Game.StartMatch("Peaceful Test");
            Assert.True(Game.Shows("PEACEFUL TEST"));
        }

        [Fact]
        public void J52_F11ShowsTheVisualInspectorAndF12CyclesItsQuality()
        {
            Game.Boot(); Game.StartMatch();
            Game.Key(KeyCode.F11);
            Assert.True(Game.Shows("VISUAL INSPECTOR"));
            Assert.True(Game.Shows("Quality: balanced"));
            Game.Key(KeyCode.F12);
            Assert.True(Game.Shows("Quality: quality"));
            // Opening the inspector and cycling its quality must not end the match.
            Assert.False(RtsMatchController.Instance.IsFinished);
        }
    }
}

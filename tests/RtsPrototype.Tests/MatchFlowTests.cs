/*
 * Checks the flow from menu to match and back: setup choices on the main menu, what a match spawns
 * and shows, pausing and speed, leaving for the menu, surrender, scenario locks, saved settings
 * and several setup toggles. Each test boots fresh, presses menu buttons by their labels and reads
 * results from the flow controller, the static match setup, PlayerPrefs or the drawn controls.
 * Boot returns the data folder, and Boot(data) starts the program again over that same folder,
 * which is how persistence across starts is tested.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RtsPrototype.Tests
{
    /// <summary>The main menu, the match setup and the flow from menu to match to end and back (jobs J2, J3, J6, J8, J9).</summary>
    public class MatchFlowTests
    {
        static GameFlowController Flow => GameFlowController.Instance;
        /// <summary>
        /// Counts only living player units, so dead ones do not inflate the spawn check.
        /// </summary>
        static int PlayerUnits => Object.FindObjectsByType<RtsUnit>().Count(u => u.Team == RtsTeam.Player && u.IsAlive);

        [Fact]
        public void J2_MainMenuSavesTheChosenSetupAndStarts()
        {
            string data = Game.Boot();
            Assert.True(Game.Shows("BẮT ĐẦU TRẬN"));
            // Before any match the gameplay HUD stays hidden.
            Assert.False(GameFlowController.GameplayUiVisible);
            Game.Press("Đánh Tập"); Game.Press("Iron Siege"); Game.Press("Hard");
            // Each setup button shows its current value and a press moves to the next one: the
            // asserts below expect starting units 20 after pressing the 12 label, and 3 faction
            // slots after pressing the 2 label.
            Game.Press("Quân ta: 12"); Game.Press("Số thế lực: 2");
            Game.Press("BẮT ĐẦU TRẬN"); Game.Wait(2);

            Assert.True(Game.Shows("CHỌN THẾ LỰC"));
            Assert.True(Flow.IsStarted);
            Assert.Equal((RtsDifficulty.Hard, RtsScenarioId.IronSiege), (Flow.Difficulty, Flow.SelectedScenario));
            Assert.Equal((RtsGameMode.Practice, 20, 3), (RtsMatchSetup.GameMode, RtsMatchSetup.StartingUnits, RtsMatchSetup.ActiveFactionSlots));
            // The chosen setup must already be in PlayerPrefs.json in the data folder by the time
            // the faction screen opens.
            string prefs = File.ReadAllText(Path.Combine(data, "PlayerPrefs.json"));
            Assert.Contains("RTS.Match.StartUnits", prefs);
        }

        [Fact]
        public void J3_KhoiBinhSpawnsTheMatchAndTheHudShowsTheFactionAndScenario()
        {
            Game.Boot();
            Game.StartMatch("Đánh Tập", "Iron Siege", "Hard");
            Assert.True(Game.Logged("[MatchLifecycle] KHỞI BINH confirmed"));
            Assert.Single(Game.Objects("Player Town Center"));
            Assert.Single(Game.Objects("Enemy Stronghold"));
            Assert.NotNull(Object.FindAnyObjectByType<RtsHero>());
            // One unit more than the setup's starting count is expected; the extra one is the
            // hero's unit.
            Assert.Equal(RtsMatchSetup.StartingUnits + 1, PlayerUnits);
            var economy = Object.FindAnyObjectByType<PlayerEconomy>();
            // Controls drawn above y 70 count as the top bar; it must show the faction name and
            // the current food.
            Assert.Contains(Headless.Controls, c => c.Rect.y < 70 && c.Text == FactionController.Instance.FactionName);
            Assert.Contains(Headless.Controls, c => c.Rect.y < 70 && c.Text == economy.Food.ToString());
            Assert.True(Game.Shows("Iron Siege: fortify the frontier"));
        }

        [Fact]
        public void J6_EscMainMenuReturnsToTheMenuAndTheNextStartKeepsTheSetup()
        {
            Game.Boot();
            Game.Press("Đánh Tập"); Game.Press("Three Banners"); Game.Press("Easy");
            Game.Press("BẮT ĐẦU TRẬN"); Game.Wait(2);
            // Picks the Shu faction, as the last assert checks, then KHỞI BINH starts the match.
            Game.Press("THỤC HÁN"); Game.Press("KHỞI BINH"); Game.Wait(10);
            Game.Key(KeyCode.Escape);
            Assert.True(Game.Shows("CÀI ĐẶT TRÒ CHƠI"));
            Assert.True(Flow.IsPaused);
            Game.Press("MÀN HÌNH CHÍNH"); Game.Press("CÓ"); Game.Wait(2);

            Assert.True(Game.Logged("[V3 EXIT] MAIN MENU confirmed"));
            Assert.True(Game.Shows("BẮT ĐẦU TRẬN"));
            Assert.Empty(Game.Objects("Player Town Center"));
            // Leaving for the menu must undo the pause and restore a time scale of 1.
            Assert.Equal(1f, Time.timeScale);
            // The ◆ marks the chosen entry of each setup row; the difficulty row shows Dễ after
            // Easy was pressed.
            Assert.True(Game.Shows("◆ Đánh Tập") && Game.Shows("◆ Three Banners") && Game.Shows("◆ Dễ"));
            Game.StartMatch();
            Assert.Single(Game.Objects("Player Town Center"));
            Assert.Equal(RtsDifficulty.Easy, Flow.Difficulty);
            Assert.Equal(RtsFaction.Shu, FactionController.Instance.CurrentFaction);
        }

        [Fact]
        public void J8_SurrenderEndsInDefeatAndShowsTheCountsKeptDuringPlay()
        {
            Game.Boot();
            Game.StartMatch();
            Game.Press("WORKER"); Game.Key(KeyCode.Equals); Game.Wait(125);
            // Training one worker at double speed for 125 waits must count exactly one trained
            // unit.
            Assert.Equal(1, GameStatistics.Instance.UnitsTrained);
            Game.Key(KeyCode.Escape);
            Game.Press("ĐẦU HÀNG"); Game.Press("CÓ"); Game.Wait(2);

            Assert.True(RtsMatchController.Instance.IsFinished && !RtsMatchController.Instance.PlayerVictory);
            Assert.True(Game.Shows("DEFEAT"));
            Assert.True(Game.Shows("Units trained: 1"));
            Game.Press("VỀ MÀN HÌNH CHÍNH"); Game.Wait(2);
            Assert.True(Game.Shows("BẮT ĐẦU TRẬN"));
            // Returning to the menu from the end screen resets the statistics to zero.
            Assert.Equal(0, GameStatistics.Instance.UnitsTrained);
        }

        [Fact]
        public void J9_PPausesAndTheSpeedKeysShowInTheHud()
        {
            Game.Boot();
            Game.StartMatch();
            Game.Key(KeyCode.P);
            Assert.True(Flow.IsPaused);
            Assert.Equal(0f, Time.timeScale);
            Game.Key(KeyCode.P);
            Game.Key(KeyCode.Equals);
            // Pause sets time scale 0; after resuming, one Equals press raises it to 2.
            Assert.Equal(2f, Time.timeScale);
            Game.Press("F1");
            Assert.True(Game.Shows("Speed 2x"));
        }

        [Fact]
        public void SpeedStepsStopAtHalfAndDoubleAndAPauseKeepsTheNewSpeedForTheResume()
        {
            Game.Boot();
            // On the menu, before any match, P and Equals must do nothing: no pause, speed stays
            // 1.
            Game.Key(KeyCode.P); Game.Key(KeyCode.Equals);
            Assert.False(Flow.IsPaused);
            Assert.Equal(1f, Flow.GameSpeed);
            Game.StartMatch();
            // Three Equals presses stop at 2, and three Minus presses from there stop at 0.5.
            Game.Key(KeyCode.Equals, KeyCode.Equals);
            Game.Key(KeyCode.Equals);
            Assert.Equal(2f, Flow.GameSpeed);
            Game.Key(KeyCode.Minus); Game.Key(KeyCode.Minus); Game.Key(KeyCode.Minus);
            Assert.Equal(0.5f, Flow.GameSpeed);
            // While paused, Equals raises the stored speed from 0.5 but the time scale stays 0;
            // the resume then applies the new speed, 1.
            Game.Key(KeyCode.P); Game.Key(KeyCode.Equals);
            Assert.Equal(0f, Time.timeScale);
            Game.Key(KeyCode.P);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void LockedScenariosOpenInPracticeOrOnceTheCampaignUnlocksThem()
        {
            Game.Boot();
            // On a fresh profile Iron Siege is locked, so pressing it leaves Frontier Conquest
            // selected.
            Assert.True(Game.Shows("Iron Siege • chưa mở"));
            Game.Press("Iron Siege");
            Assert.Equal(RtsScenarioId.FrontierConquest, Flow.SelectedScenario);
            // Practice opens a locked scenario, but switching back to the plain map mode drops the
            // choice back to Frontier Conquest.
            Game.Press("Đánh Tập"); Game.Press("Three Banners");
            Assert.Equal(RtsScenarioId.ThreeBanners, Flow.SelectedScenario);
            Game.Press("Đánh Map Thuần Túy"); Game.Wait(1);
            Assert.Equal(RtsScenarioId.FrontierConquest, Flow.SelectedScenario);
            // Completing Frontier Conquest unlocks Iron Siege only; Three Banners still shows as
            // locked.
            CampaignProgressionController.Instance.MarkScenarioCompleted(RtsScenarioId.FrontierConquest);
            Game.Wait(1);
            Game.Press("Iron Siege");
            Assert.Equal(RtsScenarioId.IronSiege, Flow.SelectedScenario);
            Assert.True(Game.Shows("Three Banners • chưa mở"));
        }

        [Fact]
        public void ASecondProgramStartShowsTheSavedSetup()
        {
            string data = Game.Boot();
            Game.Press("Đánh Tập"); Game.Press("Iron Siege"); Game.Press("Hard"); Game.Press("Peaceful Test");
            Game.Press("BẮT ĐẦU TRẬN"); Game.Wait(2);
            // A second boot over the same folder must show the saved mode, scenario, difficulty
            // and the Peaceful Test toggle as on.
            Game.Boot(data);
            Assert.True(Game.Shows("◆ Đánh Tập") && Game.Shows("◆ Iron Siege") && Game.Shows("◆ Khó"));
            Assert.True(Game.Shows("Peaceful Test • không giao tranh: BẬT"));
        }

        [Fact]
        public void TheDefaultsStartASingleMapMatchWithWavesOnTheDifficultyTiming()
        {
            Game.Boot();
            Game.StartMatch();
            var ai = Object.FindAnyObjectByType<EnemyAiController>();
            Assert.Equal(RtsGameMode.SingleMap, RtsMatchSetup.GameMode);
            Assert.Equal(RtsMatchSetup.EnemyStartingUnits, Object.FindObjectsByType<RtsUnit>().Count(u => u.Team == RtsTeam.Enemy));
            // The first wave timer sits between 31 and 32 on the default difficulty and between 25
            // and 26 on Hard.
            Assert.InRange(ai.SecondsToNextWave, 31, 32);
            Game.Key(KeyCode.Escape); Game.Press("MÀN HÌNH CHÍNH"); Game.Press("CÓ"); Game.Wait(2);
            Game.StartMatch("Hard");
            ai = Object.FindAnyObjectByType<EnemyAiController>();
            Assert.InRange(ai.SecondsToNextWave, 25, 26);
        }

        [Fact]
        public void PracticeHasNoEnemyAiAndRevealsTheMap()
        {
            Game.Boot();
            Game.StartMatch("Đánh Tập");
            Assert.False(RtsMatchSetup.EnemyAiEnabled);
            Assert.DoesNotContain(Object.FindObjectsByType<RtsUnit>(), u => u.Team == RtsTeam.Enemy);
            // Precision 1 compares the explored share rounded to one decimal place, so practice
            // must reveal the whole map.
            Assert.Equal(100f, FogOfWarController.Instance.ExploredPercent(), 1);
            Assert.Equal("MATCH SETUP • ENEMY MILITARY AI DISABLED", Object.FindAnyObjectByType<EnemyAiController>().SquadStatus);
        }

        [Fact]
        public void SavedUserSettingsApplyAtStart()
        {
            string data = Game.Boot();
            // The value is written between the two boots, so the second boot must read it and also
            // apply it to Application.targetFrameRate.
            PlayerPrefs.SetInt("RTS.User.TargetFps", 30);
            PlayerPrefs.Save();
            Game.Boot(data);
            Assert.Equal(30, RtsUserSettings.TargetFps);
            Assert.Equal(30, Application.targetFrameRate);
        }

        [Fact]
        public void TheFactionSlotButtonsCycleTheSetup()
        {
            Game.Boot();
            // Slot 1 is the P2 row; each P2 button moves its field to another value, and the new
            // banner color must also differ from P1's.
            RtsFaction ai = RtsMatchSetup.GetFactionSlot(1);
            string city = RtsMatchSetup.GetCityTemplateSlot(1);
            int banner = RtsMatchSetup.GetBannerColorSlot(1);
            Game.Press("P2 • " + ThreeKingdomsCatalog.GetFactionShortName(ai));
            Game.Press("P2 • " + RtsMapTemplateCatalogV4.Get(city).displayName);
            Game.Press("P2 • Cờ");
            Assert.NotEqual(ai, RtsMatchSetup.GetFactionSlot(1));
            Assert.NotEqual(city, RtsMatchSetup.GetCityTemplateSlot(1));
            Assert.NotEqual(banner, RtsMatchSetup.GetBannerColorSlot(1));
            Assert.NotEqual(RtsMatchSetup.GetBannerColorSlot(0), RtsMatchSetup.GetBannerColorSlot(1));
        }

        [Fact]
        public void WithWorkerEvacuationOffABadlyDamagedTownCenterStillPutsTheEconomyInEmergency()
        {
            Game.Boot();
            // Pressing this toggle turns worker evacuation off, which the assert after the start
            // confirms.
            Game.Press("Dân phu sơ tán khẩn cấp");
            Game.StartMatch();
            Assert.False(RtsMatchSetup.WorkerEmergencyEvacuation);
            var tc = Object.FindObjectsByType<RtsBuilding>().Single(b => b.Team == RtsTeam.Player && b.Type == RtsBuildingType.TownCenter);
            tc.TakeDamage(tc.MaxHealth * 0.6f); // the enemy's part: a raid that leaves the Town Center at 40%
            // After 90 waits the economy must be in emergency even with evacuation off; the
            // failure message carries the status.
            Game.Wait(90);
            var strategy = StrategicMapController.Instance;
            Assert.True(strategy.EmergencyEconomyMode, "economy " + strategy.EmergencyStatus);
            Assert.StartsWith("BASE CRITICAL", strategy.EmergencyStatus);
        }

        [Fact]
        public void InWonderModeTheObjectiveReturnsOnceTheWonderIsGone()
        {
            Game.Boot();
            // Two presses on the victory button reach Wonder mode, as asserted after the start.
            Game.Press("Thắng: "); Game.Press("Thắng: ");
            Game.Press("Thời đại đầu"); Game.Press("Thời đại đầu"); Game.Press("Thời đại đầu");
            Game.StartMatch("Lương / Gỗ / Vàng", "Lương / Gỗ / Vàng");
            Assert.Equal(RtsVictoryMode.Wonder, RtsMatchSetup.VictoryMode);
            var victory = Object.FindAnyObjectByType<VictoryConditionController>();
            var tc = Object.FindObjectsByType<RtsBuilding>().Single(b => b.Team == RtsTeam.Player && b.Type == RtsBuildingType.TownCenter);
            var workers = Object.FindObjectsByType<RtsUnit>().Where(u => u.Team == RtsTeam.Player && u.Role == RtsUnitRole.Worker).Select(u => Game.ScreenOf(u.transform.position)).ToArray();
            // Box-selects every player worker, with an 8 px margin around the outermost screen
            // points.
            Game.Drag(workers.Min(p => p.x) - 8f, workers.Min(p => p.y) - 8f, workers.Max(p => p.x) + 8f, workers.Max(p => p.y) + 8f);
            // B, Shift+W, then a click on the open ground east of the city.
            Game.Key(KeyCode.B); Game.Key(KeyCode.LeftShift, KeyCode.W);
            Game.Hold(200, KeyCode.D);
            Game.ClickAt(new Vector3(tc.transform.position.x + 100f, 0f, tc.transform.position.z));
            var wonder = Object.FindObjectsByType<RtsBuilding>().Single(b => b.Type == RtsBuildingType.Wonder);
            Game.Key(KeyCode.Equals);
            // Waits up to 3000 steps at double speed for the Wonder to finish; once built, the
            // objective turns into the protect countdown.
            Assert.True(Game.WaitUntil(() => !wonder.IsUnderConstruction, 3000), "the Wonder is not built: " + wonder.ConstructionProgress);
            Game.Wait(2);
            Assert.StartsWith("Protect the Wonder for ", victory.Status);

            var at = Game.ScreenOf(wonder.transform.position); Headless.MouseMove(at.x, at.y); Game.Wait(1);
            // X with the mouse over the Wonder removes it; Assert.False on a Unity object holds
            // once the object is destroyed.
            Game.Key(KeyCode.X);
            Assert.False(wonder);
            Game.Wait(2);
            // With the Wonder gone the status falls back to the plain objective label.
            Assert.Equal("Mục tiêu: " + RtsMatchSetup.VictoryLabel, victory.Status);
        }
    }
}

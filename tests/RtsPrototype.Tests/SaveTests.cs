/*
 * Tests restarting from the end screen and saving and loading. State packs the player's food,
 * wood, gold and population, living units per team, living player buildings and the resource node
 * count into one tuple, so one equality compares a whole match state. Surrender and
 * OpenAdvancedSettings wrap the key and button sequences the tests share. Boot returns the data
 * folder, which lets tests read the written files and start again over them.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RtsPrototype.Tests
{
    /// <summary>Restart from the opening snapshot (J5) and save and load (J10).</summary>
    public class SaveTests
    {
        static PlayerEconomy Economy => Object.FindAnyObjectByType<PlayerEconomy>();
        static int Units(RtsTeam team) => Object.FindObjectsByType<RtsUnit>().Count(u => u.Team == team && u.Exists);
        static int Buildings(RtsTeam team) => Object.FindObjectsByType<RtsBuilding>().Count(b => b.Team == team && b.IsAlive);
        static (int, int, int, int, int, int, int, int) State() =>
            (Economy.Food, Economy.Wood, Economy.Gold, Economy.Population, Units(RtsTeam.Player), Units(RtsTeam.Enemy), Buildings(RtsTeam.Player), Object.FindObjectsByType<ResourceNode>().Length);

        static void Surrender() { Game.Key(KeyCode.Escape); Game.Press("ĐẦU HÀNG"); Game.Press("CÓ"); Game.Wait(2); }

        [Fact]
        public void J5_ChoiLaiOnTheEndScreenRestoresTheOpeningSnapshot()
        {
            Game.Boot();
            Game.StartMatch();
            var opening = State();
            // Training a worker changes the state, so the later equality shows the restart really
            // restored the opening.
            Game.Press("WORKER"); Game.Key(KeyCode.Equals); Game.Wait(125);
            Assert.NotEqual(opening, State());
            Surrender();
            Assert.True(Game.Shows("DEFEAT"));

            // CHƠI LẠI on the defeat screen must reopen the match with the opening state and a
            // time scale of 1.
            Game.Press("CHƠI LẠI"); Game.Wait(5);
            Assert.False(RtsMatchController.Instance.IsFinished);
            Assert.Equal(opening, State());
            Assert.Equal(1f, Time.timeScale);
            Assert.True(Game.Shows("Battle restarted"));
        }

        [Theory]
        [InlineData(KeyCode.Return)]
        [InlineData(KeyCode.F12)]
        public void EnterAndF12RestartFromTheEndScreen(KeyCode key)
        {
            Game.Boot();
            Game.StartMatch();
            Surrender();
            // Enter and F12 each restart the match from the end screen.
            Game.Key(key); Game.Wait(5);
            Assert.False(RtsMatchController.Instance.IsFinished);
            Assert.True(Game.Shows("Battle restarted"));
        }

        static void OpenAdvancedSettings() { Game.Key(KeyCode.Escape); Game.Press("NÂNG CAO"); Headless.MouseMove(960, 600); Headless.Scroll(-14); Game.Wait(1); }

        [Fact]
        public void J10_LuuGameAndTheAutosaveWriteTheMatchAndAfterAProgramRestartTheNewestAutosaveLoadsIt()
        {
            string data = Game.Boot();
            Game.StartMatch("Practice");
            Game.Press("WORKER"); Game.Wait(2);
            Game.Key(KeyCode.Escape); Game.Press("LƯU GAME");
            Assert.True(Game.Shows("Đã lưu game"));
            Assert.True(File.Exists(Path.Combine(data, "rts-save.json")));
            // After the menu closes, double speed and 3700 waits reach the first autosave, which
            // the log announces with its full path.
            Game.Key(KeyCode.Escape); Game.Key(KeyCode.Equals); Game.Wait(3700);
            string autosave = Path.Combine(data, "rts-autosave-1.json");
            Assert.True(Game.Logged("[Save] wrote " + autosave));
            RtsSaveData saved = JsonUtility.FromJson<RtsSaveData>(File.ReadAllText(autosave));

            Game.Boot(data);
            // On a fresh boot the newest autosave is loaded through the advanced settings; the
            // tuples compare resources, statistics, quest and scenario state.
            Game.StartMatch("Practice");
            OpenAdvancedSettings();
            Game.Press("TẢI AUTOSAVE MỚI NHẤT"); Game.Wait(2);
            Assert.True(Game.Shows("Đã tải rts-autosave-1.json"));
            RtsSaveData loaded = RtsBootstrap.Instance.CaptureSaveData();
            Assert.Equal((saved.food, saved.wood, saved.gold, saved.population, saved.unitsTrained, saved.waveNumber, saved.enemyKills),
                (loaded.food, loaded.wood, loaded.gold, loaded.population, loaded.unitsTrained, loaded.waveNumber, loaded.enemyKills));
            Assert.Equal((saved.questActive, saved.questType, saved.questTarget, saved.scenarioStage, saved.neutralCamps.Count),
                (loaded.questActive, loaded.questType, loaded.questTarget, loaded.scenarioStage, loaded.neutralCamps.Count));
            // The units go on exploring in the frames after the load, so the saved cells are a part of the explored ones.
            Assert.Empty(saved.exploredFogCells.Except(loaded.exploredFogCells));
            // Region 0's units, buildings and remaining resource amounts are compared as sorted
            // lists, without experience or positions.
            SavedRegionState before = saved.regions[0], after = loaded.regions[0];
            Assert.Equal(before.units.Select(u => (u.team, u.role, u.isHero)).OrderBy(u => u), after.units.Select(u => (u.team, u.role, u.isHero)).OrderBy(u => u));
            Assert.Equal(before.buildings.Select(b => (b.team, b.type)).OrderBy(b => b), after.buildings.Select(b => (b.team, b.type)).OrderBy(b => b));
            Assert.Equal(before.resources.Select(r => r.remaining).OrderBy(r => r), after.resources.Select(r => r.remaining).OrderBy(r => r));
        }

        [Fact]
        public void TaiAutosaveLoadsTheSlotWrittenLastWhateverItsNumber()
        {
            string data = Game.Boot();
            Game.StartMatch();
            OpenAdvancedSettings();
            Game.Press("TẢI AUTOSAVE MỚI NHẤT");
            // Before any autosave exists the button reports that none is there.
            Assert.True(Game.Shows("Chưa có autosave"));
            Game.Press("LƯU GAME");
            // Copies the manual save into slots 1, 2 and 3 with write times 10, 1 and 5 minutes
            // ago; slot 2 is the newest, so it must load even though slot 3 has the higher number.
            foreach (var (slot, minutesAgo) in new[] { (1, 10), (2, 1), (3, 5) })
            {
                string path = Path.Combine(data, "rts-autosave-" + slot + ".json");
                File.Copy(Path.Combine(data, "rts-save.json"), path);
                File.SetLastWriteTimeUtc(path, System.DateTime.UtcNow.AddMinutes(-minutesAgo));
            }
            Game.Press("TẢI AUTOSAVE MỚI NHẤT");
            Assert.True(Game.Shows("Đã tải rts-autosave-2.json"));
        }
    }
}

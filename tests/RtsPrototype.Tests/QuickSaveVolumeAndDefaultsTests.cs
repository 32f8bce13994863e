/*
 * Checks quick save and load with F5 and F9, the sound tab's volume surviving a restart, and the
 * defaults a fresh profile offers for the map and Multi-Map. Save files are read from the data
 * folder Boot returns and compared with fresh captures through helpers that sort tuples into one
 * string, so the order of units, buildings or heroes does not matter.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RtsPrototype.Tests
{
    /// <summary>F5 save and F9 load (J10), the stored volume at start (J7), and the menu's defaults for the map and Multi-Map (J2).</summary>
    public class QuickSaveVolumeAndDefaultsTests
    {
        /// <summary>
        /// Joins each unit's team, role, hero flag and experience in sorted order, so a change in
        /// count, team or experience alters the string.
        /// </summary>
        static string Units(RtsSaveData d) => string.Join(",", d.units.Select(u => (u.team, u.role, u.isHero, u.experience)).OrderBy(u => u));
        static string Buildings(RtsSaveData d) => string.Join(",", d.buildings.Select(b => (b.team, b.type)).OrderBy(b => b));
        /// <summary>
        /// Treats the courtyard's localScale as the size of a box centred at its position.
        /// </summary>
        static Bounds Yard(string name) { Transform t = Game.Objects(name + " Capital District Courtyard").Single().transform; return new Bounds(t.position, t.localScale); }
        static string Heroes(RtsSaveData d) => string.Join(",", d.heroProgression.Select(h => (h.heroCode, h.experience, h.level)).OrderBy(h => h));

        [Fact]
        public void F5SavesAndF9LoadsRtsSaveJsonWithEachUnitsExperienceOnce()
        {
            string data = Game.Boot();
            Game.StartMatch();
            int food = Object.FindAnyObjectByType<PlayerEconomy>().Food;
            Game.Key(KeyCode.F9);
            // With no save file F9 reports that and leaves the economy untouched.
            Assert.True(Game.Shows("Chưa có bản lưu rts-save.json"));
            Assert.Equal(food, Object.FindAnyObjectByType<PlayerEconomy>().Food);

            // The hero gains experience as a kill gives it.
            Object.FindAnyObjectByType<RtsHero>().GetComponent<RtsUnit>().AwardExperience(35);
            Game.Key(KeyCode.F5);
            Assert.True(Game.Shows("Đã lưu game"));
            RtsSaveData saved = JsonUtility.FromJson<RtsSaveData>(File.ReadAllText(Path.Combine(data, "rts-save.json")));
            Game.Press("WORKER"); Game.Key(KeyCode.Equals); Game.Wait(125);
            // Training a worker after the save makes the live units differ from the file, so the
            // load below has something to undo.
            Assert.NotEqual(Units(saved), Units(RtsBootstrap.Instance.CaptureSaveData()));

            Game.Key(KeyCode.F9); Game.Wait(2);
            Assert.True(Game.Shows("Đã tải rts-save.json"));
            RtsSaveData loaded = RtsBootstrap.Instance.CaptureSaveData();
            Assert.Equal((saved.food, saved.wood, saved.gold, saved.population), (loaded.food, loaded.wood, loaded.gold, loaded.population));
            // Loading must restore the resources and the exact units, buildings and hero progress,
            // each experience counted once.
            Assert.Equal((Units(saved), Buildings(saved), Heroes(saved)), (Units(loaded), Buildings(loaded), Heroes(loaded)));

            // A new boot over the same folder must still find and load the save.
            Game.Boot(data);
            Game.StartMatch();
            Game.Key(KeyCode.F9);
            Assert.True(Game.Shows("Đã tải rts-save.json"));
        }

        [Fact]
        public void TheVolumeSetOnTheSoundTabIsTheGamesVolumeAtTheNextStart()
        {
            string data = Game.Boot();
            Game.StartMatch();
            Game.Key(KeyCode.Escape); Game.Press("ÂM THANH");
            Rect slider = Headless.Controls.First(c => c.Kind == "Slider").Rect;
            // Clicks at 40% of the slider's width; after the next boot the listener volume must be
            // 0.4 to three decimal places.
            Game.Click(slider.x + slider.width * 0.4f, slider.center.y);
            Assert.True(Game.Shows("40%"));

            Game.Boot(data);
            Assert.Equal(0.4f, AudioListener.volume, 3);
        }

        [Fact]
        public void AFreshProfileMenuOffersTheX4MapAndBuildsTheCapitalsApart()
        {
            Game.Boot();
            Assert.True(Game.Shows("Bản đồ: ĐẠI BẢN ĐỒ x4"));
            Game.StartMatch();
            Assert.Equal(320f, ThreeKingdomsMapController.WorldSide);
            Bounds player = Yard("Player"), enemy = Yard("Enemy");
            Vector3 portal = Game.Objects("Region Portal • To Central Region").Single().transform.position;
            Assert.False(player.Intersects(enemy));
            // The portal is taken at the enemy yard's height, so only its x and z are tested
            // against the yard.
            Assert.False(enemy.Contains(new Vector3(portal.x, enemy.center.y, portal.z)));
        }

        [Fact]
        public void MultiMapOnAFreshProfileTurnsTheJingzhouVictoryOn()
        {
            Game.Boot();
            Game.Press("MultiMapSiege");
            Assert.True(Game.Shows("Thắng Kinh Châu 8/8: BẬT"));
        }
    }
}

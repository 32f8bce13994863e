/*
 * Runs one scenario per player job on a started match: inspecting a building and narrowing a
 * selection, fog of war growth and the reveal option, music and sound cues, fleets and harbor
 * placement, and the first scenario objective. The static helpers look up the selection
 * controller, living player workers, the hero's unit and the player's Town Center again on each
 * use, so they reflect the scene after each step. Most checks read controller state directly, a
 * few the text of drawn controls.
 */
using Object = UnityEngine.Object;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace RtsPrototype.Tests
{
    /// <summary>One test a player job: selection cards and inspect panel (J28), fog of war (J30), music and sound (J34),
    /// naval (J44) and campaign progression (J49).</summary>
    public class MoreJobTests
    {
        static RtsSelectionController Selection => Object.FindAnyObjectByType<RtsSelectionController>();
        static RtsUnit[] Workers => Object.FindObjectsByType<RtsUnit>().Where(u => u.Team == RtsTeam.Player && u.IsAlive && u.Role == RtsUnitRole.Worker).ToArray();
        static RtsUnit Hero => Object.FindAnyObjectByType<RtsHero>().GetComponent<RtsUnit>();
        /// <summary>
        /// Single throws if the player has no Town Center or more than one.
        /// </summary>
        static RtsBuilding TownCenter => Object.FindObjectsByType<RtsBuilding>().Single(b => b.Team == RtsTeam.Player && b.Type == RtsBuildingType.TownCenter);

        static void DragAroundWorkers()
        {
            var points = Workers.Select(w => Game.ScreenOf(w.transform.position)).ToArray();
            // Drags a screen box 8 px past the workers' outermost screen points on every side, so
            // every worker falls inside it.
            Game.Drag(points.Min(p => p.x) - 8f, points.Min(p => p.y) - 8f, points.Max(p => p.x) + 8f, points.Max(p => p.y) + 8f);
            Game.Wait(1);
        }

        [Fact]
        public void J28_SelectionCardsNarrowTheSelectionAndAltClickInspects()
        {
            Game.Boot(); Game.StartMatch();
            Vector2 tc = Game.ScreenOf(TownCenter.transform.position);
            // Alt-click inspects the Town Center; the panel must show its health rounded up, as
            // current over max.
            Game.ClickWith(new[] { KeyCode.LeftAlt }, tc.x, tc.y);
            Assert.True(Game.Shows("PHỦ THÀNH") && Game.Shows("SẴN SÀNG LÊN CẤP 1"));
            Assert.True(Game.Shows(Mathf.CeilToInt(TownCenter.MaxHealth) + " / " + Mathf.CeilToInt(TownCenter.MaxHealth)));

            DragAroundWorkers();
            Assert.True(Game.Shows("13 QUÂN"));
            var card = Game.Control("NÔNG DÂN • Lv1 • HP 90/90 • click để xem đơn vị").Rect;
            // Two clicks on the worker card must narrow the box selection to a single worker.
            Game.Click(card.center.x, card.center.y); Game.Click(card.center.x, card.center.y);
            Assert.Equal(1, Selection.SelectedCount);
            Assert.Equal(RtsUnitRole.Worker, Selection.SelectedUnits.Single().Role);
            Assert.True(Game.Shows("1 QUÂN"));
        }

        [Fact]
        public void J30_ExploredCellsGrowAsTheHeroMarchesAndTheRevealOptionShowsTheWholeMap()
        {
            Game.Boot(); Game.StartMatch();
            var fog = FogOfWarController.Instance;
            float explored = fog.ExploredPercent();
            // At the start only part of the map is explored, between 0.1 and 50 percent.
            Assert.InRange(explored, 0.1f, 50f);
            var hero = Hero;
            Game.ClickAt(hero.transform.position);
            Game.Hold(30, KeyCode.W);
            // The march target is open ground near a point 30 units along +z from the hero.
            Vector3 target = Game.OpenGround(hero.transform.position + new Vector3(0f, 0f, 30f));
            Game.ClickAt(target, 1);
            Game.Key(KeyCode.Equals);
            Game.Wait(240);
            // After 240 waits at double speed the explored share must have grown; the message
            // gives both shares and where the hero stands.
            Assert.True(fog.ExploredPercent() > explored, "explored " + fog.ExploredPercent() + "%, was " + explored + "%; hero at " + hero.transform.position);

            Game.Key(KeyCode.Escape); Game.Press("MÀN HÌNH CHÍNH"); Game.Press("CÓ"); Game.Wait(2);
            // The reveal option is turned on from the main menu, and the next match must start
            // fully explored with the enemy stronghold visible.
            Game.Press("Lộ toàn bản đồ: TẮT");
            Assert.True(Game.Shows("Lộ toàn bản đồ: BẬT"));
            Game.StartMatch();
            Assert.Equal(RtsGameMode.SingleMap, RtsMatchSetup.GameMode);
            Assert.Equal(100f, FogOfWarController.Instance.ExploredPercent(), 1);
            Assert.True(FogOfWarController.Instance.IsVisible(Game.Objects("Enemy Stronghold").Single().transform.position));
        }

        [Fact]
        public void J30_TheFogOverlayLiesFlatOverBothBases()
        {
            Game.Boot(); Game.StartMatch();
            var fog = Game.Objects("Fog Of War Overlay V47.2").Single().GetComponent<Renderer>().bounds;
            Vector3 home = TownCenter.transform.position, enemy = Game.Objects("Enemy Stronghold").Single().transform.position;
            string seen = "overlay spans " + fog.min + " to " + fog.max + "; Town Center at " + home + ", enemy at " + enemy;
            // The overlay's bounds must be flat, under 0.01 high, and cover both bases in x and z;
            // seen reports the numbers on failure.
            Assert.True(fog.size.y < 0.01f, seen);
            Assert.True(fog.min.x <= Mathf.Min(home.x, enemy.x) && fog.max.x >= Mathf.Max(home.x, enemy.x), seen);
            Assert.True(fog.min.z <= Mathf.Min(home.z, enemy.z) && fog.max.z >= Mathf.Max(home.z, enemy.z), seen);
        }

        [Fact]
        public void J34_TheProceduralMusicPlaysAndTheSoundTabTurnsItOffAndOn()
        {
            Game.Boot(); Game.StartMatch();
            var music = RtsMusicController.Instance;
            var source = music.GetComponent<AudioSource>();
            Assert.True(music.IsPlaying && source.isPlaying && source.loop);
            // The soundtrack clip is expected under this name with a length of 48 seconds.
            Assert.Equal(("Tam Quoc Procedural Soundtrack", 48f), (source.clip.name, source.clip.length));
            var cues = RtsGameAudioFeedbackV1.Instance.GetComponents<AudioSource>();
            // The feedback object's two sources, in component order, have volumes 0.58 and 0.52
            // and must not play by themselves when created.
            Assert.Equal(new[] { 0.58f, 0.52f }, cues.Select(s => s.volume));
            Assert.All(cues, s => Assert.False(s.playOnAwake));

            Game.Key(KeyCode.Escape);
            Game.Press("ÂM THANH");
            Assert.True(Game.Shows("Đang phát: " + music.CurrentTrackName));
            // The toggle stops the music and clears MusicEnabled; a second press starts it again.
            Game.Press("Bật nhạc nền");
            Assert.False(music.IsPlaying);
            Assert.False(music.MusicEnabled);
            Game.Press("Bật nhạc nền");
            Assert.True(music.IsPlaying);
        }

        [Fact]
        public void J44_TheFleetsPatrolTheirCampsAndAHarborNeedsWater()
        {
            Game.Boot(); Game.StartMatch();
            Assert.True(Game.Shows("THỦY TRẠI • CHIẾN THUYỀN • TUẦN GIANG"));
            Assert.True(Game.Shows("NGÔ • Thuyền 5") && Game.Shows("NGỤY • Thuyền 3") && Game.Shows("THỤC • Thuyền 3"));
            var ship = Game.Objects("WarJunk • NGÔ").First();
            Vector3 at = ship.transform.position;
            Game.Wait(60);
            // The ship must have moved after 60 waits, showing that it patrols.
            Assert.NotEqual(at, ship.transform.position);

            // A worker's Shift+P starts a harbor placement; the land near the Town Center is no water, so no harbor is laid.
            Game.ClickAt(Workers[0].transform.position);
            Game.Key(KeyCode.B);
            Game.Key(KeyCode.LeftShift, KeyCode.P);
            var placement = Object.FindAnyObjectByType<BuildingPlacementController>();
            Assert.True(placement.IsPlacing);
            Game.ClickAt(Game.OpenGround(TownCenter.transform.position + new Vector3(-14f, 0f, -10f)));
            // The click on land must neither end the placement nor lay a harbor.
            Assert.True(placement.IsPlacing);
            Assert.DoesNotContain(Object.FindObjectsByType<RtsBuilding>(), b => b.Type == RtsBuildingType.Harbor);
        }

        [Fact]
        public void J49_AdvancingTheAgeMeetsTheFirstObjectiveOfTheScenario()
        {
            Game.Boot(); Game.StartMatch("Lương / Gỗ / Vàng", "Lương / Gỗ / Vàng");
            var objectives = ScenarioObjectiveController.Instance;
            var economy = Object.FindAnyObjectByType<PlayerEconomy>();
            Assert.Equal((RtsScenarioId.FrontierConquest, RtsScenarioStage.ReachFeudalAge), (objectives.ScenarioId, objectives.Stage));
            Assert.True(Game.Shows("Main: Reach Feudal Age (II)"));
            Headless.MouseMove(1100f, 600f);
            Game.Key(KeyCode.PageUp);
            // Food is read after the PageUp press, and 20 waits later it must be exactly 100
            // higher as the stage moves on.
            int food = economy.Food;
            Game.Wait(20);
            Assert.Equal(RtsScenarioStage.SecureNeutralCamp, objectives.Stage);
            Assert.Equal(food + 100, economy.Food);
            Assert.True(Game.Shows("Main: Secure 1 neutral camp"));
            Assert.True(Game.Shows("Scenario: Feudal foothold established"));
            // Meeting the first objective does not complete the scenario in the campaign.
            Assert.Equal(0, CampaignProgressionController.Instance.CompletedCount);
        }
    }
}

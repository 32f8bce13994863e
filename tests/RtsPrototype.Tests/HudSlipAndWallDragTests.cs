/*
 * Drives the game through simulated input to check four behaviours: the top bar's time button,
 * where a saved combat preset puts a dock icon back, where the city defense window opens, and the
 * wall line drag. Helpers find the latest drawn control by kind and text, read the x of every
 * button with a given icon, and wrap key sequences the tests repeat. Every test boots and starts a
 * match first, so no state carries over between tests.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RtsPrototype.Tests
{
    /// <summary>Issue 11: the top bar's time button, the combat preset's dock icons, the city defense window's place, and
    /// the wall drag.</summary>
    public class HudSlipAndWallDragTests
    {
        /// <summary>
        /// Takes the last matching control, so a control drawn more than once yields its newest
        /// rect; Last throws if nothing matches.
        /// </summary>
        static Rect Drawn(string kind, string text) => Headless.Controls.Last(c => c.Kind == kind && c.Text == text).Rect;
        /// <summary>
        /// Returns the x of every button with that icon, so an array of one value also proves the
        /// icon sits on only one dock.
        /// </summary>
        static float[] DockXs(string icon) => Headless.Controls.Where(c => c.Kind == "Button" && c.Text == icon).Select(c => c.Rect.x).ToArray();
        static void DragTo(Rect from, float x, float y) => Game.Drag(from.center.x, from.center.y, x, y);

        static void PressInAdvancedSettings(string button)
        {
            Game.Key(KeyCode.Escape); Game.Press("NÂNG CAO"); Headless.MouseMove(960, 600); Headless.Scroll(-14); Game.Wait(1);
            Game.Press(button); Game.Key(KeyCode.Escape);
        }

        static void DragWall(Vector3 from, Vector3 to)
        {
            // B then Semicolon enter wall placement, with the worker the caller selected first;
            // both world points are turned into screen points so the drag follows the current
            // camera.
            Game.Key(KeyCode.B); Game.Key(KeyCode.Semicolon);
            Vector2 a = Game.ScreenOf(from), b = Game.ScreenOf(to);
            Game.Drag(a.x, a.y, b.x, b.y);
        }

        [Fact]
        public void TheTimeButtonOpensTheHistoryAndSelectsNothingBehindIt()
        {
            Game.Boot(); Game.StartMatch();
            Game.Press("TIME");
            Assert.True(Game.Shows("MỐC LỊCH SỬ"));
            var selection = Object.FindAnyObjectByType<RtsSelectionController>();
            Assert.Null(selection.SelectedBuilding);
            Assert.Empty(selection.SelectedUnits);
        }

        [Fact]
        public void TaiCombatPutsADockIconBackOnlyOnTheDockItWasSavedOn()
        {
            Game.Boot(); Game.StartMatch();
            // Moves the command icon onto the right dock before the preset is saved, then drags it
            // to the left dock, where its x is 8.
            DragTo(Drawn("Button", "command"), Screen.width - 37f, 500f);
            PressInAdvancedSettings("LƯU COMBAT");
            DragTo(Drawn("Button", "command"), 37f, 300f);
            Assert.Equal(new[] { 8f }, DockXs("command"));
            PressInAdvancedSettings("TẢI COMBAT");
            // Loading the preset must put the icon back at width - 66 on the right dock and leave
            // no copy at x 8.
            Assert.Equal(new[] { Screen.width - 66f }, DockXs("command"));
        }

        [Fact]
        public void F9OpensCityDefenseAtItsDefaultPlaceAndThenWhereItWasLeft()
        {
            Game.Boot(); Game.StartMatch();
            Game.Key(KeyCode.F9); Game.Wait(20);
            Rect at = Drawn("Window", "PHÒNG THỦ THÀNH");
            Assert.Equal(new Vector2(334f, 92f), at.position);
            // Grabs the window 10 px below its top edge and moves it by (400, 150), so after
            // closing and reopening it must sit at 334 + 400 = 734 and 92 + 150 = 242.
            Game.Drag(at.x + 100f, at.y + 10f, at.x + 500f, at.y + 160f);
            Game.Key(KeyCode.F9); Game.Wait(20);
            Game.Key(KeyCode.F9); Game.Wait(20);
            Assert.Equal(new Vector2(734f, 242f), Drawn("Window", "PHÒNG THỦ THÀNH").position);
        }

        [Fact]
        public void AWallOverFreeGroundPlacesEverySegmentAndOneOverBuildingsReportsTheBlocked()
        {
            Game.Boot(); Game.StartMatch();
            var economy = Object.FindAnyObjectByType<PlayerEconomy>();
            var placement = Object.FindAnyObjectByType<BuildingPlacementController>();
            int wood = economy.Wood;
            Game.Hold(25, KeyCode.DownArrow);
            Game.ClickAt(Game.Objects("Player Worker").First().transform.position);
            Vector3 start = Game.Objects("Player Town Center").Single().transform.position + new Vector3(-6f, -4f, -12f);
            DragWall(start, start + new Vector3(11.2f, 0f, 0f));
            // The 11.2-unit line over free ground lays 4 segments at 40 wood each, 160 wood in
            // all.
            Assert.StartsWith("Wall line: 4 đặt", placement.Status);
            Assert.DoesNotContain("chặn", placement.Status);
            Assert.Equal(wood - 4 * 40, economy.Wood);

            // Dragging the same line again meets the walls just laid, so no segment is placed, the
            // status ends with the blocked count and no wood is spent.
            DragWall(start, start + new Vector3(11.2f, 0f, 0f));
            Assert.StartsWith("Wall line: 0 đặt", placement.Status);
            Assert.EndsWith("ô bị chặn", placement.Status);
            Assert.Equal(wood - 4 * 40, economy.Wood);
        }
    }
}

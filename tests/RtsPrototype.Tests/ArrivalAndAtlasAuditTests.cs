/*
 * Drives a headless game through the Game and Headless helpers and checks logged lines, controller
 * state and drawn controls. Two tests share one setup. It boots a MultiMapSiege match, gathers the
 * army, switches the view to CENTRAL, marches the army there and waits for the arrival log line.
 * The third test boots a default match and opens a window with a key chord.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RtsPrototype.Tests
{
    /// <summary>Issue 10: an army that arrives in CENTRAL stays there and TRIỆU HỒI brings it home (J46); a new match has the atlas audit (J52).</summary>
    public class ArrivalAndAtlasAuditTests
    {
        /// <summary>A MultiMapSiege match whose army (TẬP HỢP) marches into CENTRAL while CENTRAL is viewed; returns the army.</summary>
        static RtsUnit[] MarchTheArmyIntoViewedCentral()
        {
            Game.Boot(); Game.StartMatch("MultiMapSiege"); Game.Wait(50);
            Game.Press("TẬP HỢP");
            // ToArray takes the selection right after the press, so later selection changes cannot
            // alter which units the tests check.
            var army = Object.FindAnyObjectByType<RtsSelectionController>().SelectedUnits.ToArray();
            // View CENTRAL (M, then XEM under KINH CHÂU), so the army arrives there in view.
            Game.Key(KeyCode.M);
            // Last takes the most recently drawn control with that text. Its rect anchors the
            // search for the matching XEM button.
            var label = Headless.Controls.Last(c => c.Text == "KINH CHÂU").Rect;
            // The button must lie less than 60 pixels below the label and have its centre inside
            // the label's horizontal span. That keeps it apart from the XEM buttons of other
            // regions.
            var xem = Headless.Controls.Last(c => c.Kind == "Button" && c.Text == "XEM" && c.Rect.y > label.y && c.Rect.y < label.y + 60f && c.Rect.center.x > label.x && c.Rect.center.x < label.xMax).Rect;
            Game.Click(xem.center.x, xem.center.y);
            Game.Key(KeyCode.LeftControl, KeyCode.F7); Game.Key(KeyCode.F7);
            Game.Press("HÀNH QUÂN 4.5s");
            // The setup fails here if the arrival line is not logged within 600 steps.
            Assert.True(Game.WaitUntil(() => Game.Logged("[Streaming V5] ARRIVE • central"), 600));
            // The extra 120 steps give any follow-up to the arrival time to happen before the
            // callers check the result.
            Game.Wait(120);
            return army;
        }

        [Fact]
        public void AnArmyArrivingOnTheReturnGateStaysInCentralWhileViewedAndIdle()
        {
            var army = MarchTheArmyIntoViewedCentral();
            Assert.Equal("central", RtsMultiMapPassageController.Instance.ActiveRegionId);
            // No logged passage from central to capital_player shows that the arriving army did
            // not go on to the capital.
            Assert.False(Game.Logged("central->capital_player"));
            // Each unit must be within 2500 of the world origin. The failure message names the
            // unit and its position.
            Assert.All(army, u => Assert.True(u.transform.position.magnitude < 2500f, u.name + " at " + u.transform.position));
        }

        [Fact]
        public void TrieuHoiWhileViewingCentralBringsTheArmyHomeIntoView()
        {
            var army = MarchTheArmyIntoViewedCentral();
            Assert.Equal("central", RtsMultiMapPassageController.Instance.ViewedRegionId);
            Game.Press("TRIỆU HỒI");
            // On timeout, the message also reports whether the offscreen recall arrival was logged
            // instead.
            Assert.True(Game.WaitUntil(() => Game.Logged("[Capital Recall V48.6] ARRIVE"), 120), "no recall arrival; offscreen: " + Game.Logged("OFFSCREEN ARRIVE • multi-region-recall->capital_player"));
            Assert.Equal("capital_player", RtsMultiMapPassageController.Instance.ViewedRegionId);
            // Each unit must be active in the hierarchy and within 1000 of the point (7071, 0,
            // 7071).
            Assert.All(army, u => Assert.True(u.gameObject.activeInHierarchy && Vector3.Distance(u.transform.position, new Vector3(7071f, 0f, 7071f)) < 1000f, u.name + " at " + u.transform.position));
        }

        [Fact]
        public void CtrlShiftF11OpensTheAtlasAuditInANewMatch()
        {
            Game.Boot(); Game.StartMatch();
            Game.Key(KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.F11);
            Assert.Contains(Headless.Controls, c => c.Kind == "Window" && c.Text == "V27 • EXISTING ASSET MAPPING AUDIT");
            Assert.True(Game.Logged("[V27 Atlas Audit]"));
        }
    }
}

/*
 * Each test boots a fresh match and checks the HUD through the GUI controls it draws. F1 opens and
 * closes the help window, the HUD claims clicks on its panels, and the construction tab lays out
 * its tiles. All lookups use GUI coordinates measured from the top left.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RtsPrototype.Tests
{
    public class HudTests
    {
        [Fact]
        public void J26_F1OpensAndClosesTheHelpWindow()
        {
            Game.Boot();
            Game.StartMatch();
            Game.Key(KeyCode.F1); Game.Wait(30);
            Assert.True(Game.Shows("HƯỚNG DẪN / PHÍM TẮT"));
            Game.Key(KeyCode.F1); Game.Wait(30);
            Assert.False(Game.Shows("HƯỚNG DẪN / PHÍM TẮT"));
        }

        /// <summary>
        /// Converts the GUI y, counted from the top, into screen space, which counts from the
        /// bottom. On a 1080-pixel-high screen, y 500 becomes 580.
        /// </summary>
        static bool HudTakes(float x, float y) => RtsHud.IsScreenPointInside(new Vector3(x, Screen.height - y, 0f));
        static Rect Label(string text) => Headless.Controls.Last(c => c.Kind == "Label" && c.Text != null && c.Text.StartsWith(text)).Rect;

        [Fact]
        public void TheHudTakesClicksOnTheRecruitmentPanelAndOnAMovedHelpWindow()
        {
            Game.Boot();
            Game.StartMatch();
            Rect title = Label("TRUNG TÂM LỆNH");
            Assert.True(HudTakes(title.x - 6f, title.y + 150f));

            Game.Key(KeyCode.F1); Game.Wait(20);
            Rect help = Label("HƯỚNG DẪN / PHÍM TẮT");
            Game.Drag(help.x + 420f, help.y, help.x + 1504f, help.y);
            // The drag moves the help window's grip by 1504 - 420 = 1084 pixels, so ending at 1116
            // means the window started at x 32.
            Assert.Equal(1116f, Label("HƯỚNG DẪN / PHÍM TẮT").x);
            Assert.True(HudTakes(1400f, 500f));
        }

        [Fact]
        public void TheConstructionTabFitsItsSixteenTilesAboveTheDetailLine()
        {
            Game.Boot();
            Game.StartMatch();
            Rect title = Label("TRUNG TÂM LỆNH");
            // Of the buttons named XÂY DỰNG, only one lying no more than 60 pixels below the panel
            // title counts as the panel's own tab.
            Rect tab = Headless.Controls.Last(c => c.Kind == "Button" && c.Text == "XÂY DỰNG" && c.Rect.y < title.y + 60f).Rect;
            Game.Click(tab.center.x, tab.center.y);
            Rect wonder = Label("ĐẠI KỲ QUAN"), detail = Label("Chọn Nông Dân");
            Assert.True(wonder.x > title.x && wonder.yMax <= detail.y, "wonder tile name at " + wonder + ", detail at " + detail);
        }
    }
}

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
            // The same key must close the window, not only open it.
            Game.Key(KeyCode.F1); Game.Wait(30);
            Assert.False(Game.Shows("HƯỚNG DẪN / PHÍM TẮT"));
        }
    }
}

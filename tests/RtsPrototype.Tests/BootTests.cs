/*
 * Checks, through the Game helper, that a fresh boot leaves one bootstrap object, a dock
 * controller, a main camera and no logged exception, and that a saved match mode survives a second
 * boot into the same data folder.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RtsPrototype.Tests
{
    public class BootTests
    {
        [Fact]
        public void MatchSetupChoiceIsKeptInThePrefsFileAcrossStarts()
        {
            string data = Game.Boot();
            RtsMatchSetup.GameMode = RtsGameMode.Practice;
            RtsMatchSetup.Save();
            Assert.True(File.Exists(Path.Combine(data, "PlayerPrefs.json")));

            Game.Boot(data);
            // Setting a different mode before Load means the assertion can pass only if Load reads
            // Practice back from the saved file.
            RtsMatchSetup.GameMode = RtsGameMode.SingleMap;
            RtsMatchSetup.Load();
            Assert.Equal(RtsGameMode.Practice, RtsMatchSetup.GameMode);
        }

        [Fact]
        public void BootCreatesTheRuntimeAndRunsItsAwakeAndStart()
        {
            Game.Boot();
            Assert.True(Game.Logged("[MatchMode] Bootstrap Awake AFTER Load"));
            Assert.Single(Game.Objects("RTS Bootstrap"));
            Assert.NotNull(Object.FindAnyObjectByType<RtsBootstrap>());
            Assert.NotNull(Object.FindAnyObjectByType<RtsFloatDockController>());
            Assert.NotNull(Camera.main);
            Assert.DoesNotContain(Game.Log, l => l.StartsWith("[Exception]"));
        }
    }
}

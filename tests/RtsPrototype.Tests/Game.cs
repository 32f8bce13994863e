using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RtsPrototype.Tests
{
    /// <summary>Boots the game the way stubs/UnityPlayer does, in a fresh data folder, and plays it as the player.</summary>
    public static class Game
    {
        public static readonly List<string> Log = new List<string>();
        static bool hooked;

        public static string NewDataDir() { string dir = Path.Combine(Path.GetTempPath(), "rts-tests", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }

        public static string Boot(string dataDir = null, int frames = 10)
        {
            if (!hooked) { Headless.Log += line => { lock (Log) Log.Add(line); }; hooked = true; }
            lock (Log) Log.Clear();
            dataDir ??= NewDataDir();
            Headless.Boot(typeof(RtsBootstrap).Assembly, dataDir);
            Headless.Step(frames);
            return dataDir;
        }

        public static void Wait(int frames) => Headless.Step(frames);

        public static void Key(params KeyCode[] keys)
        {
            foreach (var k in keys) Headless.KeyDown(k);
            Headless.Step(1);
            foreach (var k in keys.Reverse()) Headless.KeyUp(k);
            Headless.Step(1);
        }

        public static void Click(float x, float y, int button = 0)
        {
            Headless.MouseMove(x, y); Headless.Step(1);
            Headless.MouseButton(button, true); Headless.Step(1);
            Headless.MouseButton(button, false); Headless.Step(1);
        }

        public static GuiHost.Drawn Control(string text) =>
            Headless.Controls.LastOrDefault(c => (c.Kind == "Button" || c.Kind == "Toggle") && c.Text != null && c.Text.Contains(text, StringComparison.OrdinalIgnoreCase))
            ?? Headless.Controls.LastOrDefault(c => c.Text != null && c.Text.Contains(text, StringComparison.OrdinalIgnoreCase));

        public static bool Shows(string text) => Control(text) != null;

        /// <summary>Clicks the control that shows the text, as the player's "press" command does.</summary>
        public static void Press(string text)
        {
            var c = Control(text);
            Assert.True(c != null, "no control shows \"" + text + "\"; screen: " + string.Join(" | ", Headless.Controls.Select(d => d.Text)));
            Click(c.Rect.center.x, c.Rect.center.y);
        }

        /// <summary>From the main menu: presses each choice, BẮT ĐẦU TRẬN, then KHỞI BINH on the faction picker.</summary>
        public static void StartMatch(params string[] menuChoices)
        {
            foreach (var choice in menuChoices) Press(choice);
            Press("BẮT ĐẦU TRẬN"); Wait(2);
            Press("KHỞI BINH"); Wait(10);
        }

        public static bool Logged(string text) { lock (Log) return Log.Any(l => l.Contains(text)); }

        public static IEnumerable<GameObject> Objects(string name) => Headless.Objects.Where(o => o != null && o.activeInHierarchy && o.name.Contains(name));
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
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

        /// <summary>Steps frames until the condition holds, at most maxFrames; tells whether it held.</summary>
        public static bool WaitUntil(Func<bool> condition, int maxFrames)
        {
            for (int i = 0; i < maxFrames && !condition(); i++) Headless.Step(1);
            return condition();
        }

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

        /// <summary>The GUI point (pixels from the top left) where the main camera shows a world point.</summary>
        public static Vector2 ScreenOf(Vector3 world)
        {
            Vector3 s = Camera.main.WorldToScreenPoint(world);
            return new Vector2(s.x, Screen.height - s.y);
        }

        /// <summary>Clicks where the main camera shows the world point.</summary>
        public static void ClickAt(Vector3 world, int button = 0) { var p = ScreenOf(world); Click(p.x, p.y, button); }

        /// <summary>Clicks with the modifier keys held down.</summary>
        public static void ClickWith(KeyCode[] held, float x, float y, int button = 0)
        {
            foreach (var k in held) Headless.KeyDown(k);
            Click(x, y, button);
            foreach (var k in held) Headless.KeyUp(k);
            Headless.Step(1);
        }

        /// <summary>Presses the button at (x1, y1), moves to (x2, y2) and lets go there.</summary>
        public static void Drag(float x1, float y1, float x2, float y2, int button = 0)
        {
            Headless.MouseMove(x1, y1); Headless.Step(1);
            Headless.MouseButton(button, true); Headless.Step(1);
            Headless.MouseMove(x2, y2); Headless.Step(1);
            Headless.MouseButton(button, false); Headless.Step(1);
        }

        /// <summary>Keeps the keys down for the frames.</summary>
        public static void Hold(int frames, params KeyCode[] keys)
        {
            foreach (var k in keys) Headless.KeyDown(k);
            Headless.Step(frames);
            foreach (var k in keys) Headless.KeyUp(k);
            Headless.Step(1);
        }

        /// <summary>Closes the HUD's recruitment panel with its X, for units that stand under it.</summary>
        public static void CloseRecruitmentPanel()
        {
            Rect title = Headless.Controls.Last(c => c.Kind == "Label" && c.Text == "TRUNG TÂM LỆNH").Rect;
            Rect close = Headless.Controls.Last(c => c.Kind == "Button" && c.Text == "X" && c.Rect.y < title.y && c.Rect.x > title.x + 250f).Rect;
            Click(close.center.x, close.center.y);
        }

        public static void Scroll(float notches) { Headless.Scroll(notches); Headless.Step(1); }

        public static bool Logged(string text) { lock (Log) return Log.Any(l => l.Contains(text)); }

        public static IEnumerable<GameObject> Objects(string name) => Headless.Objects.Where(o => o != null && o.activeInHierarchy && o.name.Contains(name));

        /// <summary>A point of open ground near the wanted one: the first thing under the cursor there is the ground, on the
        /// NavMesh, with no HUD and no GUI button over it.</summary>
        public static Vector3 OpenGround(Vector3 near)
        {
            for (int ring = 0; ring < 8; ring++)
                for (int i = 0; i < Mathf.Max(1, ring * 8); i++)
                {
                    float angle = i * Mathf.PI * 2f / Mathf.Max(1, ring * 8);
                    Vector3 p = near + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring * 2f;
                    Vector2 gui = Game.ScreenOf(p);
                    Vector3 screen = new Vector3(gui.x, Screen.height - gui.y, 0f);
                    if (gui.x < 40f || gui.x > Screen.width - 40f || gui.y < 40f || gui.y > Screen.height - 40f) continue;
                    if (RtsHud.IsScreenPointInside(screen) || RtsMinimap.IsScreenPointInside(screen)) continue;
                    if (Headless.Controls.Any(c => c.Kind == "Button" && c.Rect.Contains(gui))) continue;
                    var hits = Physics.RaycastAll(Camera.main.ScreenPointToRay(screen), 500f).OrderBy(h => h.distance).ToArray();
                    if (hits.Length == 0 || hits[0].point.y > 0.05f) continue;
                    var c0 = hits[0].collider;
                    if (c0.GetComponentInParent<RtsBuilding>() != null || c0.GetComponentInParent<RtsUnit>() != null || c0.GetComponentInParent<ResourceNode>() != null) continue;
                    if (!NavMesh.SamplePosition(hits[0].point, out NavMeshHit nav, 0.5f, NavMesh.AllAreas)) continue;
                    return hits[0].point;
                }
            throw new Xunit.Sdk.XunitException("no open ground near " + near);
        }
    }
}

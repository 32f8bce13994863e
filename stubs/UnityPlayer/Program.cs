// The start: stands in for the Unity player. It boots the game on the engine stand-in, runs its frames
// and reads the player's commands from standard input, one per line (see README.md).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        string data = Path.Combine(Directory.GetCurrentDirectory(), "data");
        for (int i = 0; i + 1 < args.Length; i++) if (args[i] == "--data") data = args[i + 1];
        Headless.Log += line => Console.WriteLine(line);
        Headless.Boot(typeof(RtsPrototype.RtsBootstrap).Assembly, Path.GetFullPath(data));
        string line;
        while (!Headless.QuitRequested && (line = Console.ReadLine()) != null)
        {
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) continue;
            try { if (!Run(w, line.Trim())) break; }
            catch (Exception e) { Console.WriteLine("! " + w[0] + ": " + e.Message); }
        }
        return 0;
    }

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static bool Run(string[] w, string line)
    {
        bool right = w[^1] == "right";
        int button = right ? 1 : 0;
        switch (w[0])
        {
            case "wait": Headless.Step(int.Parse(w[1])); break;
            case "key":
                var keys = w[1].Split('+').Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
                foreach (var k in keys) Headless.KeyDown(k);
                Headless.Step(1);
                foreach (var k in keys.Reverse()) Headless.KeyUp(k);
                Headless.Step(1);
                break;
            case "hold": Headless.KeyDown(Enum.Parse<KeyCode>(w[1], true)); Headless.Step(1); break;
            case "release": Headless.KeyUp(Enum.Parse<KeyCode>(w[1], true)); Headless.Step(1); break;
            case "mouse": Headless.MouseMove(F(w[1]), F(w[2])); Headless.Step(1); break;
            case "click": Click(F(w[1]), F(w[2]), button); break;
            case "drag":
                float x1 = F(w[1]), y1 = F(w[2]), x2 = F(w[3]), y2 = F(w[4]);
                Headless.MouseMove(x1, y1); Headless.Step(1);
                Headless.MouseButton(button, true); Headless.Step(1);
                for (int i = 1; i <= 5; i++) { Headless.MouseMove(x1 + (x2 - x1) * i / 5f, y1 + (y2 - y1) * i / 5f); Headless.Step(1); }
                Headless.MouseButton(button, false); Headless.Step(1);
                break;
            case "scroll": Headless.Scroll(F(w[1])); Headless.Step(1); break;
            case "press":
                string text = line.Substring(5).Trim();
                var hit = Headless.Controls.LastOrDefault(c => (c.Kind == "Button" || c.Kind == "Toggle") && c.Text != null && c.Text.Contains(text, StringComparison.OrdinalIgnoreCase))
                       ?? Headless.Controls.LastOrDefault(c => c.Text != null && c.Text.Contains(text, StringComparison.OrdinalIgnoreCase));
                if (hit == null) { Console.WriteLine("! press: no control shows \"" + text + "\""); break; }
                Click(hit.Rect.center.x, hit.Rect.center.y, 0);
                break;
            case "screen":
                // Text drawn several times a pixel apart (the game's outline and shadow passes) is printed once.
                var shown = new System.Collections.Generic.List<GuiHost.Drawn>();
                foreach (var c in Headless.Controls.OrderBy(c => c.Rect.y).ThenBy(c => c.Rect.x))
                    if (!shown.Any(p => p.Kind == c.Kind && p.Text == c.Text && Math.Abs(p.Rect.x - c.Rect.x) <= 3 && Math.Abs(p.Rect.y - c.Rect.y) <= 3)) shown.Add(c);
                foreach (var c in shown)
                    Console.WriteLine($"{c.Kind,-8} ({c.Rect.x:0},{c.Rect.y:0} {c.Rect.width:0}x{c.Rect.height:0}) {Flat(c.Text)}");
                break;
            case "objects":
                string name = w.Length > 1 ? line.Substring(8).Trim() : "";
                Camera cam = Camera.main;
                foreach (var go in Headless.Objects.Where(o => o != null && o.activeInHierarchy && o.name.Contains(name, StringComparison.OrdinalIgnoreCase)))
                {
                    Vector3 p = go.transform.position;
                    string s = "";
                    if (cam != null) { Vector3 sp = cam.WorldToScreenPoint(p); s = sp.z > 0 ? $" screen ({sp.x:0},{Screen.height - sp.y:0})" : " screen (behind camera)"; }
                    Console.WriteLine($"{go.name} world ({p.x:0.0},{p.y:0.0},{p.z:0.0}){s}");
                }
                break;
            case "add":
                // The editor's part: the game's component COMPONENT (the last word, found by name) on a new GameObject named OBJECT.
                if (w.Length < 3) { Console.WriteLine("! add: add OBJECT COMPONENT"); break; }
                var type = typeof(RtsPrototype.RtsBootstrap).Assembly.GetTypes()
                    .FirstOrDefault(t => (t.Name == w[^1] || t.FullName == w[^1]) && typeof(Component).IsAssignableFrom(t) && !t.IsAbstract);
                if (type == null) { Console.WriteLine("! add: the game has no component \"" + w[^1] + "\""); break; }
                var added = new GameObject(string.Join(' ', w[1..^1]));
                typeof(GameObject).GetMethod(nameof(GameObject.AddComponent)).MakeGenericMethod(type).Invoke(added, BindingFlags.DoNotWrapExceptions, null, null, null);
                break;
            case "quit": return false;
            default: Console.WriteLine("! unknown command: " + w[0]); break;
        }
        return true;
    }

    static void Click(float x, float y, int button)
    {
        Headless.MouseMove(x, y); Headless.Step(1);
        Headless.MouseButton(button, true); Headless.Step(1);
        Headless.MouseButton(button, false); Headless.Step(1);
    }

    static string Flat(string s) => string.IsNullOrEmpty(s) ? "" : s.Replace("\r", " ").Replace("\n", " | ");
}

// Stand-in for the part of the Unity engine API that the game's scripts call.
// This file: keyboard and mouse input fed by the host (Input, KeyCode), the IMGUI event (Event, EventType) and Cursor.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None,
        Backspace, Delete, Tab, Clear, Return, Pause, Escape, Space,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Exclaim, DoubleQuote, Hash, Dollar, Percent, Ampersand, Quote, LeftParen, RightParen, Asterisk, Plus, Comma,
        Minus, Period, Slash, Colon, Semicolon, Less, Equals, Greater, Question, At,
        LeftBracket, Backslash, RightBracket, Caret, Underscore, BackQuote,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket, Pipe, RightCurlyBracket, Tilde,
        Numlock, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        LeftCommand, RightCommand, LeftWindows, RightWindows, AltGr, Help, Print, SysReq, Break, Menu,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    // Input edges are queued: an edge the host gives while the same key/button already has an edge in the coming
    // frame waits for the next frame, so a press and release between two frames gives GetKeyDown (and GetKey) on one
    // frame and GetKeyUp on the next. The queue keeps the host's order: once an event waits, later ones wait behind it.
    // The pointer starts at the screen centre (so edge scrolling is off until the host moves it).
    public static class Input
    {
        enum Kind { Key, Button, Move, Scroll }
        struct Pending { public Kind Kind; public KeyCode Key; public int Button; public bool Down; public Vector2 Pos; public float Delta; }

        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly bool[] mHeld = new bool[7], mDown = new bool[7], mUp = new bool[7];
        static readonly Queue<Pending> queue = new Queue<Pending>();
        static Vector2 guiPos = new Vector2(960f, 540f), lastFramePos = new Vector2(960f, 540f);
        static float scroll;
        static bool moved;

        public static bool GetKey(KeyCode key) => key >= KeyCode.Mouse0 ? GetMouseButton(key - KeyCode.Mouse0) : held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => key >= KeyCode.Mouse0 ? GetMouseButtonDown(key - KeyCode.Mouse0) : down.Contains(key);
        public static bool GetMouseButton(int button) => button >= 0 && button < 7 && mHeld[button];
        public static bool GetMouseButtonDown(int button) => button >= 0 && button < 7 && mDown[button];
        public static bool GetMouseButtonUp(int button) => button >= 0 && button < 7 && mUp[button];

        // Screen pixels, origin bottom-left (Unity's convention); the host gives GUI pixels with origin top-left.
        public static Vector3 mousePosition => new Vector3(guiPos.x, Screen.height - guiPos.y, 0f);
        // y is +1 per wheel notch away from the user.
        public static Vector2 mouseScrollDelta => new Vector2(0f, scroll);

        // "Mouse ScrollWheel" is 0.1 per notch (Unity's
        // default sensitivity); "Mouse X"/"Mouse Y" are the pointer's move this frame in pixels (y up).
        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal": return (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1f : 0f);
                case "Vertical": return (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1f : 0f);
                case "Mouse ScrollWheel": return scroll * 0.1f;
                case "Mouse X": return guiPos.x - lastFramePos.x;
                case "Mouse Y": return lastFramePos.y - guiPos.y;
                default: throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        // Read by GuiHost to build the frame's IMGUI event.
        internal static Vector2 GuiMouse => guiPos;
        internal static Vector2 GuiMouseDelta => guiPos - lastFramePos;
        internal static float ScrollThisFrame => scroll;
        internal static bool ButtonDown(int b) => mDown[b];
        internal static bool ButtonUp(int b) => mUp[b];
        internal static bool ButtonHeld(int b) => mHeld[b];
        internal static IEnumerable<KeyCode> KeysDownThisFrame => down;

        internal static void HostKey(KeyCode key, bool isDown)
        {
            if (key >= KeyCode.Mouse0) { HostMouseButton(key - KeyCode.Mouse0, isDown); return; }
            Offer(new Pending { Kind = Kind.Key, Key = key, Down = isDown });
        }
        internal static void HostMouseMove(Vector2 guiPosition) => Offer(new Pending { Kind = Kind.Move, Pos = guiPosition });
        internal static void HostMouseButton(int button, bool isDown)
        {
            if (button < 0 || button >= 7) return;
            Offer(new Pending { Kind = Kind.Button, Button = button, Down = isDown });
        }
        internal static void HostScroll(float delta) => Offer(new Pending { Kind = Kind.Scroll, Delta = delta });

        internal static void EndFrame()
        {
            down.Clear(); up.Clear();
            Array.Clear(mDown); Array.Clear(mUp);
            scroll = 0f; moved = false; lastFramePos = guiPos;
            while (queue.Count > 0 && CanApply(queue.Peek())) Apply(queue.Dequeue());
        }

        internal static void ResetForHost()
        {
            held.Clear(); down.Clear(); up.Clear(); queue.Clear();
            Array.Clear(mHeld); Array.Clear(mDown); Array.Clear(mUp);
            guiPos = lastFramePos = new Vector2(960f, 540f);
            scroll = 0f; moved = false;
            Cursor.ResetForHost();
        }

        static void Offer(Pending p)
        {
            if (queue.Count == 0 && CanApply(p)) Apply(p); else queue.Enqueue(p);
        }

        static bool AnyButtonEdge() { for (int i = 0; i < 7; i++) if (mDown[i] || mUp[i]) return true; return false; }
        static bool AnyButtonHeld() { for (int i = 0; i < 7; i++) if (mHeld[i]) return true; return false; }

        // A move after a button edge waits (the edge is seen where it happened); a button edge after a move made
        // while a button is held waits (the drag is seen before the release).
        static bool CanApply(Pending p)
        {
            switch (p.Kind)
            {
                case Kind.Key: return !down.Contains(p.Key) && !up.Contains(p.Key);
                case Kind.Button: return !mDown[p.Button] && !mUp[p.Button] && !(moved && AnyButtonHeld());
                case Kind.Move: return !AnyButtonEdge();
                default: return true;
            }
        }

        static void Apply(Pending p)
        {
            switch (p.Kind)
            {
                case Kind.Key:
                    if (p.Down) { if (held.Add(p.Key)) down.Add(p.Key); }
                    else if (held.Remove(p.Key)) up.Add(p.Key);
                    break;
                case Kind.Button:
                    if (p.Down) { if (!mHeld[p.Button]) { mHeld[p.Button] = true; mDown[p.Button] = true; } }
                    else if (mHeld[p.Button]) { mHeld[p.Button] = false; mUp[p.Button] = true; }
                    break;
                case Kind.Move:
                    if (p.Pos != guiPos) { guiPos = p.Pos; moved = true; }
                    break;
                case Kind.Scroll: scroll += p.Delta; break;
            }
        }
    }

    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6,
        Repaint = 7, Layout = 8, Used = 12
    }

    // mousePosition is in the coordinates of the GUI code that reads it (after GUI.matrix, groups, scroll views
    // and windows), as in Unity; the event stores the screen GUI position (top-left origin).
    public class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public Vector2 delta { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool alt { get; set; }
        internal Vector2 screenPosition;

        public Vector2 mousePosition => current == this && GuiHost.InPass ? GuiHost.ToLocal(screenPosition) : screenPosition;

        public void Use()
        {
            if (type == EventType.Repaint || type == EventType.Layout) return;
            type = EventType.Used;
        }
    }

    public enum CursorMode { Auto }

    public static class Cursor
    {
        internal static Texture2D texture;
        internal static Vector2 hotspot;
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { Cursor.texture = texture; Cursor.hotspot = hotspot; }
        internal static void ResetForHost() { texture = null; hotspot = Vector2.zero; }
    }
}

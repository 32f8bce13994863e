/*
 * Draws two floating icon docks, one at each side of the screen, using immediate-mode GUI. Each
 * dock lists panel items, and their order, side, vertical position and collapsed state are kept in
 * PlayerPrefs. Every OnGUI pass rebuilds both lists from the saved order strings, clamps each
 * dock's top, draws both docks, then resolves any cross-dock drop. It finally paints the tooltip
 * or the dragged ghost icon on top. Clicking an item toggles its panel through RtsUiWindowManager
 * and snaps an opened panel beside the dock. Drag state lives in fields, so a MouseDown, its
 * MouseDrag events and its MouseUp must all reach this same instance.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Dock nổi hai bên màn hình, điều khiển các panel RTS.
    /// Hover sáng viền và mở tooltip, click để mở/ẩn panel tương ứng.
    /// </summary>
    public sealed class RtsFloatDockController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points to this instance, so
        /// the controller that woke most recently is the one exposed.
        /// </summary>
        public static RtsFloatDockController Instance { get; private set; }
        GUIStyle dockStyle;
        GUIStyle iconStyle;
        GUIStyle activeStyle;
        GUIStyle tipStyle;
        GUIStyle collapseStyle;
        GUIStyle glowStyle;
        GUIStyle dropStyle;
        GUIStyle badgeStyle;
        GUIStyle groupStyle;
        readonly Dictionary<string, Texture2D> iconCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Cleared at the start of each OnGUI pass and set by the hovered item while DrawDock runs,
        /// so the tooltip is drawn only after both docks are done.
        /// </summary>
        string hoverTip = "";
        /// <summary>
        /// Icon width and height, the gap between icons, and the header strip above the first icon;
        /// a dock of n icons is n*60-2+34+18 tall, so 3 icons give 230 px.
        /// </summary>
        const float W = 58f;
        const float H = 58f;
        const float Gap = 2f;
        const float HeaderH = 34f;
        /// <summary>
        /// Rect of the last hovered icon; its x decides whether the tooltip opens to its right or
        /// to its left.
        /// </summary>
        Rect hoverRect;
        /// <summary>
        /// Per-side header-drag flags; dragOffsetY is shared by both because one MouseDown can
        /// start only one header drag.
        /// </summary>
        bool draggingLeft;
        bool draggingRight;
        float dragOffsetY;
        float hoverPulse;
        /// <summary>
        /// A non-null id means an item drag is in progress, which hides the tooltip, draws the
        /// ghost icon and lets HandleCrossDockDrop act on MouseUp.
        /// </summary>
        string draggedItemId;
        bool draggedFromLeft;
        int draggedFromIndex = -1;
        Vector2 draggedMouse;
        /// <summary>
        /// Becomes true once the pointer is more than 6 px from the icon's centre (sqrMagnitude
        /// over 36); until then a MouseUp counts as a click.
        /// </summary>
        bool itemDragMoved;

        void Awake()
        {
            Instance = this;
            // Keeps the dock alive across scene loads.
            DontDestroyOnLoad(gameObject);
            // Default tops and orders are written only when the keys are absent, so a saved layout
            // is never overwritten.
            if (!PlayerPrefs.HasKey("RTS.UI.FloatDock.LeftTop")) PlayerPrefs.SetFloat("RTS.UI.FloatDock.LeftTop", 150f);
            if (!PlayerPrefs.HasKey("RTS.UI.FloatDock.RightTop")) PlayerPrefs.SetFloat("RTS.UI.FloatDock.RightTop", 150f);
            EnsureDefaultOrders();
        }

        void OnDestroy() { if (Instance == this) Instance = null; }
        void Update()
        {
            // Oscillates between 0 and 1 about every 1.26 s on unscaled time, so hover glow keeps
            // pulsing even when the game's time scale is zero.
            hoverPulse = (Mathf.Sin(Time.unscaledTime * 5f) + 1f) * 0.5f;
            // Hotkeys toggle the help and city_defense panels even while the dock itself is
            // hidden, since Update does not check the GUI gates.
            if (Input.GetKeyDown(KeyCode.F1)) RtsUiWindowManager.Toggle("help", false);
            if (Input.GetKeyDown(KeyCode.F9)) RtsUiWindowManager.Toggle("city_defense", false);
        }

        void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            // When the dock is gated off, nothing runs, including drag handling;
            // ResetTransientState is how outside code clears leftover drag fields.
            if (!RtsUiWindowManager.FloatDockEnabled || RtsUiWindowManager.IsSettingsOpen) return;
            EnsureStyles(); hoverTip = "";
            var leftItems = LoadSide(true); var rightItems = LoadSide(false);
            // The clamp uses Count+1 slots, so the dock's bottom stays at least one extra icon
            // slot (60 px) above the lower limit.
            float leftTop = ClampTop(PlayerPrefs.GetFloat("RTS.UI.FloatDock.LeftTop", 150f), leftItems.Count + 1);
            float rightTop = ClampTop(PlayerPrefs.GetFloat("RTS.UI.FloatDock.RightTop", 150f), rightItems.Count + 1);
            // Docks are drawn before the drop check because a moved item's MouseUp is not used by
            // HandleItemDrag, so the event still reaches HandleCrossDockDrop.
            DrawDock(true, leftItems, leftTop); DrawDock(false, rightItems, rightTop);
            HandleCrossDockDrop(leftItems, rightItems, leftTop, rightTop);
            if (!string.IsNullOrEmpty(hoverTip) && string.IsNullOrEmpty(draggedItemId))
            {
                float tw = 235f, th = 44f;
                // The 235x44 tooltip sits 8 px right of icons in the left half of the screen and 8
                // px left of icons in the right half.
                GUI.Box(new Rect(hoverRect.x < Screen.width * .5f ? hoverRect.xMax + 8f : hoverRect.x - tw - 8f, hoverRect.y + 6f, tw, th), hoverTip, tipStyle);
            }
            if (!string.IsNullOrEmpty(draggedItemId))
            {
                // The ghost is drawn last so it covers both docks: 78% opaque, centred on the
                // pointer, with the button's return value ignored.
                var dragged = FindItem(draggedItemId);
                if (dragged != null)
                {
                    var r = new Rect(draggedMouse.x - W * .5f, draggedMouse.y - H * .5f, W, H);
                    GUI.color = new Color(1, 1, 1, .78f);
                    var tex = LoadIcon(dragged.icon);
                    GUI.Box(new Rect(r.x - 4, r.y - 4, r.width + 8, r.height + 8), GUIContent.none, glowStyle);
                    // GUI.color is restored to white so later GUI drawing is not left translucent.
                    GUI.Button(r, tex != null ? new GUIContent(tex) : new GUIContent(dragged.icon), activeStyle); GUI.color = Color.white;
                }
            }
        }

        /// <summary>
        /// Clears hover, header-drag and item-drag state without touching any saved pref.
        /// </summary>
        public void ResetTransientState()
        {
            hoverTip = string.Empty;
            draggingLeft = false;
            draggingRight = false;
            draggedItemId = null;
            draggedFromIndex = -1;
            itemDragMoved = false;
        }

        /// <summary>
        /// LoadSide calls this on every pass, so a deleted order key is restored on the next
        /// repaint.
        /// </summary>
        void EnsureDefaultOrders()
        {
            if (!PlayerPrefs.HasKey("RTS.UI.FloatDock.LeftOrder"))
                PlayerPrefs.SetString("RTS.UI.FloatDock.LeftOrder", "help|strategem|city_defense|recruitment");
            if (!PlayerPrefs.HasKey("RTS.UI.FloatDock.RightOrder"))
                PlayerPrefs.SetString("RTS.UI.FloatDock.RightOrder", "nation_strategy|convoy|hero|hero_army|settings");
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Items in the saved order string come first, skipping unknown ids and repeats. Any item
        /// whose ItemSide pref (or defaultLeft) names this side and that neither dock's order lists
        /// is appended.
        /// </summary>
        List<Item> LoadSide(bool left)
        {
            EnsureDefaultOrders();
            string raw = PlayerPrefs.GetString("RTS.UI.FloatDock." + (left ? "Left" : "Right") + "Order", "");
            var result = new List<Item>();
            // Unknown or blank ids do not match any item and are skipped, so an empty order string
            // yields only the appended items below.
            foreach (string id in raw.Split('|'))
            {
                var item = FindItem(id);
                if (item != null && !result.Contains(item)) result.Add(item);
            }

            // The other dock's order is checked so an item it lists is never also appended here,
            // even when its ItemSide pref names this side.
            string[] other = PlayerPrefs.GetString("RTS.UI.FloatDock." + (left ? "Right" : "Left") + "Order", "").Split('|');
            foreach (var item in AllItems)
            {
                string side = PlayerPrefs.GetString("RTS.UI.FloatDock.ItemSide." + item.id, item.defaultLeft ? "left" : "right");
                if ((side == "left") == left && !result.Contains(item) && !other.Contains(item.id)) result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Linear search over the fixed item table; returns null for any id not in it.
        /// </summary>
        static Item FindItem(string id) { return AllItems.FirstOrDefault(x => x.id == id); }

        /// <summary>
        /// Rewrites both order strings and each item's side pref together, so the next LoadSide
        /// rebuilds exactly these two lists.
        /// </summary>
        void SaveSides(List<Item> left, List<Item> right)
        {
            PlayerPrefs.SetString("RTS.UI.FloatDock.LeftOrder", string.Join("|", left.Select(x => x.id).ToArray()));
            PlayerPrefs.SetString("RTS.UI.FloatDock.RightOrder", string.Join("|", right.Select(x => x.id).ToArray()));
            foreach (var item in left) PlayerPrefs.SetString("RTS.UI.FloatDock.ItemSide." + item.id, "left");
            foreach (var item in right) PlayerPrefs.SetString("RTS.UI.FloatDock.ItemSide." + item.id, "right");
            PlayerPrefs.Save();
        }

        float ClampTop(float top, int itemCount)
        {
            // Example: 4 items plus the extra slot gives 5*60-2+34+18 = 350; on a 1080 px screen
            // top is clamped to 88..722, and on a screen too short the Max pins it at 88.
            float dockH = itemCount * (H + Gap) - Gap + HeaderH + 18f;
            return Mathf.Clamp(top, 88f, Mathf.Max(88f, Screen.height - dockH - 8f));
        }

        void DrawDock(bool left, List<Item> items, float top)
        {
            string side = left ? "Left" : "Right";
            bool collapsed = PlayerPrefs.GetInt("RTS.UI.FloatDock." + side + "Collapsed", 0) != 0;
            float x = left ? 8f : Screen.width - W - 8f;
            // A collapsed dock shows only a fixed 52 px box; the box starts 8 px above top and 4
            // px left of the icons.
            float dockH = collapsed ? 52f : items.Count * (H + Gap) - Gap + HeaderH + 18f;
            GUI.Box(new Rect(x - 4f, top - 8f, W + 8f, dockH), GUIContent.none, dockStyle);

            // The header's top 26 px act as the dock's drag handle; the collapse button inside it
            // is processed first, so a click on the button toggles collapse rather than starting a
            // drag.
            Rect drag = new Rect(x, top, W, 26f);
            // Shows a lock when the dock is locked, otherwise an arrow toward the dock's own
            // screen edge.
            var miniIcon = RtsUiIconRegistry.Content(RtsUiWindowManager.FloatDockLocked ? UiIconId.Lock : (left ? UiIconId.Previous : UiIconId.Next), RtsUiWindowManager.FloatDockLocked ? "Dock đang khóa" : (left ? "Thu dock sang trái" : "Thu dock sang phải"), RtsUiWindowManager.FloatDockLocked ? "LOCK" : (left ? "TRÁI" : "PHẢI"));
            GUI.Label(new Rect(x + 5f, top + 4f, 28f, 20f), miniIcon, collapseStyle);
            var collapseBtn = new Rect(x + 31f, top + 2f, 25f, 22f);
            // The arrow points toward the edge while open and away from it while collapsed,
            // mirrored between left and right.
            UiIconId collapseIcon = left ? (collapsed ? UiIconId.Next : UiIconId.Previous) : (collapsed ? UiIconId.Previous : UiIconId.Next);
            if (GUI.Button(collapseBtn, RtsUiIconRegistry.Content(collapseIcon, collapsed ? "Mở dock" : "Thu gọn dock", collapsed ? "OPEN" : "COLLAPSE"), collapseStyle))
            {
                // Saved at once, and the local flag is updated so the icons vanish in this same
                // pass.
                collapsed = !collapsed; PlayerPrefs.SetInt("RTS.UI.FloatDock." + side + "Collapsed", collapsed ? 1 : 0); PlayerPrefs.Save();
            }

            // Header dragging works while collapsed too, but not while the dock is locked.
            if (!RtsUiWindowManager.FloatDockLocked) HandleDockDrag(left, drag, top, items.Count);
            if (collapsed) return;

            float y = top + HeaderH;
            for (int i = 0; i < items.Count; i++)
            {
                Rect r = new Rect(x, y + i * (H + Gap), W, H);
                Item it = items[i];
                // The settings entry has a null key, so it is never shown as active.
                bool active = it.key != null && RtsUiWindowManager.IsVisible(it.key, it.defaultVisible);
                // A group label and divider appear at the first icon and wherever the group
                // differs from the previous icon; after reordering the same group can be labelled
                // more than once.
                if (i == 0 || items[i - 1].group != it.group)
                {
                    Rect lr = left ? new Rect(r.xMax + 3f, r.y + 2f, 56f, 17f) : new Rect(r.x - 59f, r.y + 2f, 56f, 17f);
                    GUI.Label(lr, GroupShort(it.group), groupStyle);
                    GUI.Box(new Rect(r.x, r.y - 2f, r.width, 2f), GUIContent.none, dropStyle);
                }
                bool hover = r.Contains(Event.current.mousePosition);
                if (hover || active)
                {
                    var prev = GUI.color;
                    // Active icons glow at a steady 0.32 alpha; icons that are only hovered pulse
                    // between 0.12 and 0.26.
                    float pulse = active ? 0.32f : 0.12f + 0.14f * hoverPulse;
                    GUI.color = new Color(.95f, .72f, .18f, pulse);
                    GUI.Box(new Rect(r.x - 4f, r.y - 4f, r.width + 8f, r.height + 8f), GUIContent.none, glowStyle);
                    GUI.color = prev;
                }

                var notif = RtsDockNotificationController.Instance;
                // Badge text stays empty when no notification controller exists, so the badge code
                // below is skipped.
                string badge = notif != null ? notif.Badge(it.id) : "";
                Rect badgeRect = new Rect(r.xMax - 20f, r.y - 5f, 25f, 22f);
                var e = Event.current;
                // The badge click is checked before the item drag and button so they cannot take it.
                if (!string.IsNullOrEmpty(badge) && e != null && e.type == EventType.MouseDown && e.button == 0 && badgeRect.Contains(e.mousePosition))
                {
                    // A badge click only ever opens the item's panel, never closes it; using the
                    // event keeps the drag handler and button below from acting on the same press.
                    notif.HandleBadgeClick(it.id);
                    if (it.key != null)
                        RtsUiWindowManager.SetVisible(it.key, true);
                    e.Use();
                }

                Texture2D tex = LoadIcon(it.icon);
                GUIContent content = tex != null ? new GUIContent(tex, it.tip) : new GUIContent(it.icon, it.tip);
                // HandleItemDrag goes first; when it claims the event, the short-circuit skips
                // GUI.Button, so one press is not handled twice. While locked it always returns
                // false and the button does the toggling.
                if (!HandleItemDrag(left, i, r, it) && GUI.Button(r, content, active ? activeStyle : iconStyle))
                {
                    // A null key marks the settings entry, which opens settings instead of
                    // toggling a panel.
                    if (it.key == null) RtsUiWindowManager.Instance?.OpenSettingsFromDock();
                    else
                    {
                        bool nextVisible = !active;
                        RtsUiWindowManager.SetVisible(it.key, nextVisible);
                        // Only opening snaps the panel, aligned with this icon's y; closing leaves
                        // its saved position alone.
                        if (nextVisible) SnapPanelToDock(it.key, left, r.y);
                    }
                }

                if (!string.IsNullOrEmpty(badge))
                {
                    var severity = notif.Severity(it.id);
                    var prev = GUI.color;
                    // Critical badges are red, warnings orange and anything else blue; the badge
                    // is drawn after the button so it sits on top.
                    GUI.color = severity == DockAlertSeverity.Critical ? new Color(.95f, .16f, .08f, 1f) : severity == DockAlertSeverity.Warning ? new Color(1f, .58f, .08f, 1f) : new Color(.12f, .68f, 1f, 1f);
                    GUI.Box(badgeRect, badge, badgeStyle);
                    GUI.color = prev;
                }

                if (hover)
                {
                    hoverTip = it.tip;
                    if (notif != null)
                    {
                        string detail = notif.Detail(it.id);
                        // Any notification detail is appended on a second tooltip line.
                        if (!string.IsNullOrEmpty(detail)) hoverTip += "\n" + detail;
                    }
                    hoverRect = r;
                }
            }
        }


        /// <summary>
        /// Returns true when this item owns the current event or is the one being dragged, telling
        /// DrawDock to skip its button. A MouseDown starts the drag, MouseDrag events track the
        /// pointer, and a MouseUp without movement acts as a click. A MouseUp after movement
        /// returns true without using the event, so HandleCrossDockDrop can place the item.
        /// </summary>
        bool HandleItemDrag(bool left, int index, Rect r, Item item)
        {
            if (RtsUiWindowManager.FloatDockLocked) return false;
            var e = Event.current;
            if (e == null) return false;
            if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition))
            {
                draggedItemId = item.id; draggedFromLeft = left; draggedFromIndex = index; draggedMouse = e.mousePosition; itemDragMoved = false; e.Use(); return true;
            }
            // Only the dragged item's own iteration follows MouseDrag, so the pointer is updated
            // once per event.
            if (draggedItemId == item.id && e.type == EventType.MouseDrag)
            {
                draggedMouse = e.mousePosition;
                // The 6 px threshold is measured from the icon's centre, not the press point: a
                // press at the centre followed by a 7 px move marks the drag as moved.
                if ((draggedMouse - new Vector2(r.center.x, r.center.y)).sqrMagnitude > 36f) itemDragMoved = true;
                e.Use(); return true;
            }
            if (draggedItemId == item.id && e.type == EventType.MouseUp)
            {
                draggedMouse = e.mousePosition;
                if (!itemDragMoved)
                {
                    // The unmoved-release path repeats the button's toggle, since the button never
                    // saw this click.
                    bool active = item.key != null && RtsUiWindowManager.IsVisible(item.key, item.defaultVisible);
                    if (item.key == null) RtsUiWindowManager.Instance?.OpenSettingsFromDock();
                    else
                    {
                        bool nextVisible = !active;
                        RtsUiWindowManager.SetVisible(item.key, nextVisible);
                        if (nextVisible) SnapPanelToDock(item.key, left, r.y);
                    }
                    ClearItemDrag(); e.Use(); return true;
                }
            }
            // For the dragged item on any other event, such as Repaint, this returns true, so its
            // slot stays empty while the ghost follows the pointer.
            return !string.IsNullOrEmpty(draggedItemId) && draggedItemId == item.id;
        }

        void HandleCrossDockDrop(List<Item> left, List<Item> right, float leftTop, float rightTop)
        {
            // Acts only on the MouseUp that ends an unlocked item drag.
            if (string.IsNullOrEmpty(draggedItemId) || RtsUiWindowManager.FloatDockLocked) return;
            var e = Event.current;
            if (e == null || e.type != EventType.MouseUp) return;
            Item item = FindItem(draggedItemId); if (item == null) { ClearItemDrag(); return; }
            float screenW = Screen.width;
            // Each drop area is a 163 px column at its screen edge, starting 15 px above the
            // dock's top and at least 120 px tall; where the columns overlap, the left dock wins.
            Rect leftArea = new Rect(0f, leftTop - 15f, W + 105f, Mathf.Max(120f, Screen.height - leftTop));
            Rect rightArea = new Rect(screenW - W - 105f, rightTop - 15f, W + 105f, Mathf.Max(120f, Screen.height - rightTop));
            bool toLeft = leftArea.Contains(e.mousePosition), toRight = rightArea.Contains(e.mousePosition);
            // Releasing outside both areas cancels the drag and leaves the item where it was.
            if (!toLeft && !toRight) { ClearItemDrag(); return; }
            // Removing the item from both lists before inserting it makes a drop on its own dock a
            // reorder.
            left.RemoveAll(x => x.id == item.id); right.RemoveAll(x => x.id == item.id);
            var target = toLeft ? left : right; float targetTop = toLeft ? leftTop : rightTop;
            // The slot is the pointer's offset below the first icon divided by 60 px, rounded and
            // clamped: top 150 with the pointer at y 300 gives (300-184)/60 = 1.93, which rounds
            // to slot 2. The index applies to the list after removal.
            int insert = Mathf.Clamp(Mathf.RoundToInt((e.mousePosition.y - (targetTop + HeaderH)) / (H + Gap)), 0, target.Count);
            target.Insert(insert, item); SaveSides(left, right);
            if (item.key != null)
            {
                RtsUiWindowManager.SetDockSide(item.key, toLeft ? "left" : "right");
                // A visible panel follows its item to the new side and slot.
                if (RtsUiWindowManager.IsVisible(item.key, item.defaultVisible)) SnapPanelToDock(item.key, toLeft, targetTop + HeaderH + insert * (H + Gap));
            }
            ClearItemDrag(); e.Use();
        }

        void ClearItemDrag()
        {
            draggedItemId = null;
            draggedFromIndex = -1;
            itemDragMoved = false;
        }

        /// <summary>
        /// Short labels for the group names in the table; any other group, including the system
        /// one, falls back to the default label.
        /// </summary>
        static string GroupShort(string group)
        {
            switch (group)
            {
                case "QUÂN SỰ": return "QUÂN";
                case "NỘI CHÍNH": return "NỘI";
                case "HẬU CẦN": return "LƯƠNG";
                case "NHÂN SỰ": return "TƯỚNG";
                default: return "HỆ";
            }
        }

        /// <summary>
        /// MouseDown on the handle starts the drag, MouseDrag writes the clamped top to PlayerPrefs
        /// without saving so OnGUI reads it next pass, and MouseUp saves. The local copy is written
        /// back to that side's flag at the end.
        /// </summary>
        void HandleDockDrag(bool left, Rect dragRect, float currentTop, int itemCount)
        {
            Event e = Event.current;
            if (e == null) return;
            bool dragging = left ? draggingLeft : draggingRight;
            if (e.type == EventType.MouseDown && e.button == 0 && dragRect.Contains(e.mousePosition))
            {
                dragging = true;
                // The offset keeps the grabbed point under the pointer: a press 10 px below the
                // top sets top to pointer y minus 10 on every later drag.
                dragOffsetY = e.mousePosition.y - currentTop;
                e.Use();
            }
            if (dragging && e.type == EventType.MouseDrag)
            {
                float nextTop = ClampTop(e.mousePosition.y - dragOffsetY, itemCount + 1);
                PlayerPrefs.SetFloat("RTS.UI.FloatDock." + (left ? "Left" : "Right") + "Top", nextTop);
                e.Use();
            }
            if (dragging && e.type == EventType.MouseUp)
            {
                dragging = false;
                PlayerPrefs.Save();
                e.Use();
            }
            if (left) draggingLeft = dragging; else draggingRight = dragging;
        }

        static void SnapPanelToDock(string key, bool left, float y)
        {
            // Panel x is 82 px from the left edge for the left dock, or right-aligned 82 px from
            // the right edge using the saved or default width. Docked is stored as 1 for left and
            // 2 for right.
            float defaultW = key == "help" ? 400f : (key == "city_defense" ? 330f : 340f);
            float w = PlayerPrefs.GetFloat("RTS.UI.W." + key, defaultW);
            float x = left ? W + 24f : Mathf.Max(0f, Screen.width - W - 24f - w);
            RtsUiWindowManager.SetDockSide(key, left ? "left" : "right");
            PlayerPrefs.SetFloat("RTS.UI.X." + key, x);
            PlayerPrefs.SetFloat("RTS.UI.Y." + key, Mathf.Clamp(y, 86f, Screen.height - 150f));
            PlayerPrefs.SetInt("RTS.UI.Docked." + key, left ? 1 : 2);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Arguments are id, icon, tip, key, defaultVisible, defaultLeft and group; only the
        /// settings entry has a null key.
        /// </summary>
        private static readonly Item[] AllItems = new Item[]
        {
            new Item("help","command","BẢNG CHỈ HUY","help",false,true,"QUÂN SỰ"),
            new Item("strategem","strategy","QUÂN SƯ • KẾ SÁCH","strategem",false,true,"QUÂN SỰ"),
            new Item("city_defense","defense","PHÒNG THỦ THÀNH","city_defense",false,true,"QUÂN SỰ"),
            new Item("recruitment","build","TRUNG TÂM LỆNH / XÂY DỰNG","recruitment",true,true,"NỘI CHÍNH"),
            new Item("nation_strategy","map_strategy","QUỐC GIA • LÃNH THỔ • MƯU LƯỢC","nation_strategy",true,false,"NỘI CHÍNH"),
            new Item("convoy","logistics","THÁI THƯƠNG • VẬN LƯƠNG","convoy",false,false,"HẬU CẦN"),
            new Item("hero","hero","TƯỚNG QUÂN","hero",true,false,"NHÂN SỰ"),
            new Item("hero_army","corps","QUÂN ĐOÀN VÕ TƯỚNG","hero_army",true,false,"QUÂN SỰ"),
            new Item("settings","settings","TÙY CHỌN GIAO DIỆN",null,false,false,"HỆ THỐNG")
        };
        sealed class Item
        {
            public readonly string id, icon, tip, key, group; public readonly bool defaultVisible, defaultLeft;
            public Item(string id, string icon, string tip, string key, bool defaultVisible, bool defaultLeft, string group)
            {
                this.id = id; this.icon = icon; this.tip = tip; this.key = key; this.defaultVisible = defaultVisible; this.defaultLeft = defaultLeft; this.group = group;
            }
        }

        /// <summary>
        /// Results are cached even when the load returns null, so a missing icon is looked up only
        /// once and the item then shows its icon name as text.
        /// </summary>
        Texture2D LoadIcon(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            Texture2D cached;
            if (iconCache.TryGetValue(key, out cached)) return cached;
            var tex = Resources.Load<Texture2D>("UI/FloatDockIcons/" + key);
            iconCache[key] = tex;
            return tex;
        }

        void EnsureStyles()
        {
            // All styles are created together on the first drawn pass, inside OnGUI where GUI.skin
            // is available, so iconStyle alone serves as the built flag.
            if (iconStyle != null) return;
            dockStyle = new GUIStyle(GUI.skin.box);
            dockStyle.normal.background = MakeTex(new Color(.025f,.022f,.015f,.95f));
            iconStyle = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleCenter, imagePosition = ImagePosition.ImageAbove, padding = new RectOffset(5,5,5,5) };
            iconStyle.normal.background = MakeTex(new Color(.055f,.045f,.025f,.92f)); iconStyle.hover.background = MakeTex(new Color(.15f,.105f,.035f,.98f));
            activeStyle = new GUIStyle(iconStyle); activeStyle.normal.background = MakeTex(new Color(.09f,.2f,.22f,.98f)); activeStyle.hover.background = MakeTex(new Color(.12f,.3f,.32f,1f));
            tipStyle = new GUIStyle(GUI.skin.box) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true }; tipStyle.normal.textColor = Color.white;
            collapseStyle = new GUIStyle(GUI.skin.button){ fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter }; collapseStyle.normal.textColor = new Color(.95f,.76f,.3f);
            glowStyle = new GUIStyle(GUI.skin.box); glowStyle.normal.background = MakeTex(new Color(1f,.75f,.18f,.5f));
            dropStyle = new GUIStyle(GUI.skin.box); dropStyle.normal.background = MakeTex(new Color(.12f,.3f,.32f,.25f));
            badgeStyle = new GUIStyle(GUI.skin.box) { fontSize = 10, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(2,2,1,1) };
            badgeStyle.normal.textColor = Color.white;
            groupStyle = new GUIStyle(GUI.skin.label) { fontSize = 9, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            groupStyle.normal.textColor = new Color(.92f,.72f,.3f);
        }
        /// <summary>
        /// Builds a 1x1 texture of one colour, which GUI styles stretch to fill a whole background.
        /// </summary>
        static Texture2D MakeTex(Color c){ var x=new Texture2D(1,1); x.SetPixel(0,0,c); x.Apply(); return x; }
    }
}

/*
 * Draws a draggable strategic world-map window over the campaign data held by
 * RtsThreeKingdomsWorldCampaignV11.Instance, shown only in multi-map mode and toggled with
 * Ctrl+F12. On each GUI pass the window rebuilds a table of screen positions keyed by city id from
 * the cities' atlas coordinates. It then draws the background, enabled routes, army markers and
 * city buttons in that order, so each layer sits on top of the one before it, and ends with an
 * info panel for the selected city. A click selects a city, and a second click on the same city
 * within a short interval asks the campaign to focus or enter it. Capture and Restore carry only
 * the selected city id.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsThreeKingdomsWorldMapV12 : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. The first component to wake keeps it, and later duplicates destroy
        /// themselves.
        /// </summary>
        public static RtsThreeKingdomsWorldMapV12 Instance { get; private set; }

        /// <summary>
        /// Starts false, so the window stays hidden until Update sees the hotkey.
        /// </summary>
        bool open;
        /// <summary>
        /// Reassigned from the GUI.Window return value on every call, so a drag moves the window
        /// for good.
        /// </summary>
        Rect window = new Rect(55, 55, 1120, 720);
        Rect mapRect;
        string selectedCity;
        /// <summary>
        /// lastCityId and lastCityClick remember the previous city press for double-click
        /// detection. The -10 start means the first press can never count as a double click.
        /// </summary>
        string lastCityId;
        float lastCityClick = -10f;
        Vector2 scroll;

        GUIStyle cityStyle;
        GUIStyle small;
        GUIStyle title;
        Texture2D pixel;

        /// <summary>
        /// Cleared and refilled on every DrawWindow. Routes, cities and army markers look positions
        /// up here and skip any id that is absent.
        /// </summary>
        readonly Dictionary<string, Vector2> screenPos = new Dictionary<string, Vector2>();

        void Awake()
        {
            // Only the duplicate component is destroyed, not its GameObject.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }

            Instance = this;
            // A 1x1 white texture that GUI.color tints for every filled rectangle and line in the
            // window. It is freed in OnDestroy.
            pixel = new Texture2D(1, 1);
            pixel.SetPixel(0, 0, Color.white);
            pixel.Apply();
        }

        void OnDestroy()
        {
            if (pixel != null) Destroy(pixel);
            // Cleared only when this is the registered instance, so destroying a duplicate does
            // not unset the live one.
            if (Instance == this) Instance = null;
        }

        void Update()
        {
            // Outside multi-map mode the hotkey is ignored, and open keeps whatever value it had.
            if (!RtsMatchSetup.IsMultiMapMode)
            {
                return;
            }

            // GetKey on Control combined with GetKeyDown on F12 flips the state once per F12 press
            // while Control is held.
            if (RtsGameplayUiGate.InputAllowed && Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.F12)) open = !open;
        }

        /// <summary>
        /// Styles are built lazily from GUI.skin, which is only usable inside OnGUI. Each style is
        /// created once.
        /// </summary>
        void EnsureStyles()
        {
            if (cityStyle == null)
            {
                cityStyle = new GUIStyle(GUI.skin.button)
                {
                    fontSize = 11,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = true
                };
            }

            if (small == null)
            {
                small = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 11,
                    wordWrap = true
                };
            }

            if (title == null)
            {
                title = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 18,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter
                };
            }
        }

        /// <summary>
        /// Only the selected city is saved. The open state, window position and double-click timing
        /// are not saved.
        /// </summary>
        public SavedWorldMapV12 Capture()
        {
            return new SavedWorldMapV12
            {
                selectedCity = selectedCity
            };
        }

        /// <summary>
        /// A null argument leaves the current selection alone. A restored id that matches no city
        /// leaves the info panel showing only its heading.
        /// </summary>
        public void Restore(SavedWorldMapV12 d)
        {
            if (d == null) return;
            selectedCity = d.selectedCity;
        }

        void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible || !RtsMatchSetup.IsMultiMapMode || !open)
            {
                return;
            }

            EnsureStyles();
            // A lower depth draws over IMGUI content that has a higher depth.
            GUI.depth = -9890;

            window = GUI.Window(
                938222,
                window,
                DrawWindow,
                "THIÊN HẠ TAM QUỐC V12 • Ctrl+F12"
            );
        }

        void DrawWindow(int id)
        {
            RtsThreeKingdomsWorldCampaignV11 world = RtsThreeKingdomsWorldCampaignV11.Instance;
            if (world == null)
            {
                GUILayout.Label("World Campaign V11 chưa sẵn sàng.");
                return;
            }

            GUI.Label(new Rect(12, 28, window.width - 24, 30), "NGỤY • THỤC • NGÔ • QUẦN HÙNG", title);

            // Fixed layout inside the 1120x720 window: the map spans x 18–778 and the panel spans
            // x 796–1102.
            mapRect = new Rect(18, 66, 760, 610);
            GUI.Box(mapRect, GUIContent.none);
            DrawMapBackground(mapRect);
            // Must run before the route, marker and city passes because they read screenPos. The
            // call order also sets the stacking, with routes under markers and markers under city
            // buttons.
            BuildPositions(world, mapRect);
            DrawRoutes(world);
            DrawArmyMarkers(world);
            DrawCities(world);

            Rect panel = new Rect(796, 66, 306, 610);
            GUI.Box(panel, GUIContent.none);
            DrawInfoPanel(world, panel);

            // Dragging is allowed only on the 26-pixel strip at the top. The 10000 width covers
            // any window width.
            GUI.DragWindow(new Rect(0, 0, 10000, 26));
        }

        void DrawMapBackground(Rect r)
        {
            GUI.color = new Color(0.15f, 0.12f, 0.075f, 0.95f);
            GUI.DrawTexture(r, pixel);
            GUI.color = Color.white;

            // A blue band and a faint brown band are drawn as map decoration.
            DrawLine(new Vector2(r.x + 70, r.y + 405), new Vector2(r.x + 700, r.y + 470), new Color(0.16f, 0.42f, 0.62f, 0.75f), 8);

            DrawLine(new Vector2(r.x + 120, r.y + 120), new Vector2(r.x + 650, r.y + 155), new Color(0.28f, 0.23f, 0.12f, 0.35f), 16);

            GUI.Label(new Rect(r.x + 18, r.y + 10, 220, 24), "Tây Bắc / Trung Nguyên", small);
            GUI.Label(new Rect(r.x + 18, r.y + 530, 220, 24), "Ích Châu / Kinh Châu", small);
            GUI.Label(new Rect(r.x + 560, r.y + 530, 170, 24), "Giang Đông", small);
        }

        void BuildPositions(RtsThreeKingdomsWorldCampaignV11 world, Rect r)
        {
            screenPos.Clear();

            foreach (RtsThreeKingdomsWorldCampaignV11.AtlasCity c in world.Cities)
            {
                // InverseLerp maps atlas x 5–82 and y 3–78 onto 0–1 and clamps, so cities outside
                // that range stick to the edge. The result is inset 35 px on each side and 30 px
                // at the top and 35 px at the bottom. Example: c.x = 43.5 gives nx = 0.5, so
                // screen x = 18 + 35 + 0.5 × 690 = 398. A larger atlas y lands lower on screen.
                float nx = Mathf.InverseLerp(5f, 82f, c.x);
                float ny = Mathf.InverseLerp(3f, 78f, c.y);

                screenPos[c.id] = new Vector2(
                    r.x + 35 + nx * (r.width - 70),
                    r.y + 30 + ny * (r.height - 65)
                );
            }
        }

        void DrawRoutes(RtsThreeKingdomsWorldCampaignV11 world)
        {
            foreach (RtsThreeKingdomsWorldCampaignV11.AtlasRoute route in world.Routes.Where(x => x.enabled))
            {
                // A route whose endpoint id has no city position is skipped.
                if (!screenPos.TryGetValue(route.from, out Vector2 a)) continue;
                if (!screenPos.TryGetValue(route.to, out Vector2 b)) continue;

                // Any kind other than river, pass or mountain gets the pale default colour. Rivers
                // are drawn 4 px thick and all other routes 2 px.
                Color color =
                    route.kind == "river" ? new Color(0.22f, 0.6f, 0.86f, 0.9f) :
                    route.kind == "pass" ? new Color(0.85f, 0.55f, 0.18f, 0.9f) :
                    route.kind == "mountain" ? new Color(0.58f, 0.48f, 0.32f, 0.9f) :
                    new Color(0.76f, 0.7f, 0.5f, 0.7f);

                DrawLine(a, b, color, route.kind == "river" ? 4f : 2f);
            }
        }

        void DrawCities(RtsThreeKingdomsWorldCampaignV11 world)
        {
            foreach (RtsThreeKingdomsWorldCampaignV11.AtlasCity c in world.Cities)
            {
                if (!screenPos.TryGetValue(c.id, out Vector2 p)) continue;

                // Each city runs a linear search of Runtime on every GUI pass. A city with no
                // runtime entry is not drawn at all.
                RtsThreeKingdomsWorldCampaignV11.CityRuntime rt =
                    world.Runtime.FirstOrDefault(x => x.CityId == c.id);

                if (rt == null) continue;

                // A city is known if Shu holds it or its Intel is at least 0.35. DrawInfoPanel
                // repeats this rule, so the two checks must change together.
                bool known = rt.Faction == "Shu" || rt.Intel >= 0.35f;
                GUI.backgroundColor = FactionColor(rt.Faction, known);

                // The icon follows a precedence: capital, then pass, then port, then a plain city.
                UiIconId cityIcon = c.capital ? UiIconId.Capital : c.pass ? UiIconId.Passage : c.port ? UiIconId.Harbor : UiIconId.City;
                Rect cityRect = new Rect(p.x - 34, p.y - 18, 68, 36);
                if (GUI.Button(cityRect, RtsUiIconRegistry.ContentWithText(cityIcon, c.name, c.capital ? "Thủ phủ" : c.pass ? "Cửa ải" : c.port ? "Cảng" : "Thành"), cityStyle))
                {
                    // Double-click timing uses Time.unscaledTime, so it still works while game
                    // time is paused or scaled.
                    const float doubleClickSeconds = 0.34f;

                    float now = Time.unscaledTime;
                    // Example: pressing A at 10.00 and again at 10.30 gives 0.30 ≤ 0.34, so it is
                    // a double click. The sequence A, B, A does not count, because the B press
                    // replaces lastCityId.
                    bool doubleClick =
                        lastCityId == c.id &&
                        now - lastCityClick <= doubleClickSeconds;

                    // These are updated on every press, so a third quick press on the same city
                    // also counts as a double click.
                    lastCityId = c.id;
                    lastCityClick = now;

                    selectedCity = c.id;

                    if (doubleClick)
                    {
                        world.FocusOrEnterCity(c.id);
                    }
                }

                GUI.backgroundColor = Color.white;

                // The dark veil is drawn after the button, so it covers the button visually but
                // the button stays clickable.
                if (!known)
                {
                    GUI.color = new Color(0.05f, 0.05f, 0.05f, 0.55f);
                    GUI.DrawTexture(new Rect(cityRect.x - 2, cityRect.y - 2, cityRect.width + 4, cityRect.height + 4), pixel);
                    GUI.color = Color.white;
                }
            }
        }

        void DrawArmyMarkers(RtsThreeKingdomsWorldCampaignV11 world)
        {
            RtsMultiMapStrategicOperations strategic =
                RtsMultiMapStrategicOperations.Instance;

            if (strategic == null)
            {
                return;
            }

            foreach (RtsMultiMapStrategicOperations.StrategicArmy army in
                     strategic.Armies)
            {
                // An army is placed at the first city whose tacticalRegionId matches its region.
                // Armies with no matching city are skipped, and armies in the same region are
                // drawn at the same spot.
                RtsThreeKingdomsWorldCampaignV11.AtlasCity city =
                    world.Cities.FirstOrDefault(
                        c => c.tacticalRegionId == army.RegionId);

                if (city == null ||
                    !screenPos.TryGetValue(city.id, out Vector2 pos))
                {
                    continue;
                }

                // Player armies are blue and all other teams red.
                Color armyColor =
                    army.Team == RtsPrototype.RtsTeam.Player
                        ? new Color(0.25f, 0.62f, 1.0f)
                        : new Color(0.92f, 0.24f, 0.18f);

                // The marker sits up and to the right of the city centre, overlapping the right
                // edge of the 68-px button.
                Rect markerRect = new Rect(
                    pos.x + 24,
                    pos.y - 30,
                    32,
                    18);

                GUI.color = armyColor;
                GUI.DrawTexture(markerRect, pixel);
                GUI.color = Color.white;

                GUI.Label(
                    markerRect,
                    army.Strength.ToString(),
                    new GUIStyle(GUI.skin.label)
                    {
                        alignment = TextAnchor.MiddleCenter,
                        fontSize = 10
                    });
            }
        }

        void DrawInfoPanel(RtsThreeKingdomsWorldCampaignV11 world, Rect r)
        {
            // BeginGroup makes the rects that follow relative to the panel. Every return path
            // calls EndGroup to keep the pair balanced.
            GUI.BeginGroup(r);

            GUI.Label(new Rect(12, 12, r.width - 24, 28), "THÔNG TIN CHIẾN LƯỢC", title);

            if (string.IsNullOrEmpty(selectedCity))
            {
                GUI.Label(new Rect(18, 62, r.width - 36, 130), "Click một thành để xem thông tin.\nDouble-click thành để vào/focus tactical map.\n\n★ Thủ phủ   关 Cửa ải   ⚓ Cảng", small);
                GUI.EndGroup();
                return;
            }

            RtsThreeKingdomsWorldCampaignV11.AtlasCity c =
                world.Cities.FirstOrDefault(x => x.id == selectedCity);

            RtsThreeKingdomsWorldCampaignV11.CityRuntime rt =
                world.Runtime.FirstOrDefault(x => x.CityId == selectedCity);

            // A selection with no atlas entry or no runtime entry leaves the panel showing only
            // its heading.
            if (c == null || rt == null)
            {
                GUI.EndGroup();
                return;
            }

            // Intel is shown even for unknown cities, while the other fields show ??? in that
            // case.
            bool known = rt.Faction == "Shu" || rt.Intel >= 0.35f;

            float y = 58;
            GUI.Label(new Rect(16, y, r.width - 32, 30), c.name + " • " + c.province, title);
            y += 42;

            GUI.Label(new Rect(18, y, r.width - 36, 28), "Phe: " + (known ? rt.Faction : "???"), small);
            y += 28;
            GUI.Label(new Rect(18, y, r.width - 36, 28), "Commander: " + (known ? rt.Commander : "???"), small);
            y += 28;
            GUI.Label(new Rect(18, y, r.width - 36, 28), "Garrison: " + (known ? rt.Garrison.ToString() : "???"), small);
            y += 28;
            GUI.Label(new Rect(18, y, r.width - 36, 28), "Supply: " + (known ? rt.Supply.ToString("0") : "???"), small);
            y += 28;
            // Loyalty is treated as a fraction: 0.8 displays as "80%". Supply is rounded to a
            // whole number.
            GUI.Label(new Rect(18, y, r.width - 36, 28), "Loyalty: " + (known ? (rt.Loyalty * 100f).ToString("0") + "%" : "???"), small);
            y += 28;
            GUI.Label(new Rect(18, y, r.width - 36, 28), string.Format("Intel: {0:0}%", rt.Intel * 100f), small);
            y += 40;

            if (GUI.Button(new Rect(18, y, r.width - 36, 40), RtsUiIconRegistry.ContentWithText(UiIconId.City, "ĐẾN / VÀO THÀNH", "Di chuyển hoặc vào thành")))
            {
                world.FocusOrEnterCity(c.id);
            }

            y += 50;

            // The && short-circuit means the appoint button is not even drawn unless the city is
            // held by Shu.
            if (rt.Faction == "Shu" &&
                GUI.Button(new Rect(18, y, r.width - 36, 36), RtsUiIconRegistry.ContentWithText(UiIconId.Commander, "BỔ NHIỆM THÁI THÚ", "Bổ nhiệm Thái Thú cho thành")))
            {
                world.AssignCommander(c.id, "Thái Thú");
            }

            GUI.EndGroup();
        }

        /// <summary>
        /// An unknown city is grey whatever its faction. Faction strings other than Wei, Shu or Wu
        /// get the tan default.
        /// </summary>
        Color FactionColor(string faction, bool known)
        {
            if (!known) return new Color(0.22f, 0.22f, 0.22f);

            switch (faction)
            {
                case "Wei": return new Color(0.28f, 0.45f, 0.86f);
                case "Shu": return new Color(0.25f, 0.68f, 0.3f);
                case "Wu": return new Color(0.86f, 0.27f, 0.2f);
                default: return new Color(0.6f, 0.53f, 0.38f);
            }
        }

        /// <summary>
        /// Draws a line as a thin rectangle. It rotates the GUI matrix about a by the angle of b −
        /// a, then draws a horizontal bar of length |b − a| centred vertically on a. The matrix and
        /// colour are restored afterwards, or later GUI would be drawn rotated and tinted.
        /// </summary>
        void DrawLine(Vector2 a, Vector2 b, Color color, float width)
        {
            Matrix4x4 old = GUI.matrix;
            Color oldColor = GUI.color;

            // Example: a = (0,0) and b = (0,10) give Atan2 = 90° and length 10. Since screen y
            // points down, the bar turns to point down to b.
            float angle = Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg;
            float length = Vector2.Distance(a, b);

            GUI.color = color;
            GUIUtility.RotateAroundPivot(angle, a);
            GUI.DrawTexture(new Rect(a.x, a.y - width * 0.5f, length, width), pixel);

            GUI.matrix = old;
            GUI.color = oldColor;
        }
    }
}

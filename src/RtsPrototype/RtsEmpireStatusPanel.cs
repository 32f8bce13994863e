/*
 * Immediate-mode GUI showing a score comparison of every faction slot in the match, with two
 * views: a large centre table and a compact score list placed below the minimap. Update toggles
 * both views together with a plain F4 and clears the centre view whenever the gameplay UI gate
 * hides. OnGUI draws the compact list first, then the centre table only while it is open. Player
 * figures come from live units, buildings and the economy in the scene. Other slots use units and
 * buildings within a capital region, falling back to the region's garrison and economy values.
 * OnGUI and ScoreForSlotV125 compute the same score independently, so any formula change has to be
 * made in both, or the two views disagree.
 */
using System;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// V55: bảng trung tâm để so sánh tiến độ của các phe.
    /// Bấm F4 (không kèm Shift/Ctrl/Alt) để mở; F4 hoặc nút × để đóng.
    /// </summary>
    public sealed class RtsEmpireStatusPanel : MonoBehaviour
    {
        /// <summary>
        /// True while the centre table is shown; the × button clears only this flag, leaving the
        /// compact list up.
        /// </summary>
        private bool open;
        private bool compactVisible;
        private bool compactCollapsed;
        private float lastCompactClick;
        private GUIStyle titleStyle;
        private GUIStyle headerStyle;
        private GUIStyle rowStyle;
        private GUIStyle smallStyle;
        private GUIStyle scoreStyle;
        /// <summary>
        /// Texture tinted through GUI.color by DrawFill to paint solid rectangles.
        /// </summary>
        private Texture2D white;

        private void Awake() { white = Texture2D.whiteTexture; }

        private void Update()
        {
            // Closing here means the centre table does not reappear when the gate turns visible
            // again, though the compact list keeps its state.
            if (!RtsGameplayUiGate.Visible) { open = false; return; }
            bool combo = Input.GetKeyDown(KeyCode.F4)
                && !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift)
                && !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl)
                && !Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt);
            // F4 opens both views only when both are closed; any other state closes both. After ×
            // has closed just the centre table, F4 therefore closes the compact list instead of
            // reopening the table.
            if (combo) { bool panelWasClosed = !open && !compactVisible; open = panelWasClosed; compactVisible = panelWasClosed; }
        }

        private void OnGUI()
        {
            if ((!open && !compactVisible) || !RtsGameplayUiGate.Visible) return;
            // Unity draws lower depth values on top, so this large negative value puts these
            // panels in front of other OnGUI panels.
            GUI.depth = -850000;
            EnsureStyles();
            // Slot count is clamped to 2..8, so both views always show at least two rows even if
            // setup reports fewer.
            int count = Mathf.Clamp(RtsMatchSetup.ActiveFactionSlots, 2, 8);
            if (compactVisible) DrawArmyScorePanelV127(count);
            if (!open) return;

            float width = Mathf.Min(940f, Screen.width - 70f);
            float rowHeight = 34f;
            float headerHeight = 38f;
            float titleHeight = 34f;
            // Height grows with the slot count, e.g. 4 slots give 34 + 38 + 4×34 + 14 = 222
            // pixels.
            float height = titleHeight + headerHeight + count * rowHeight + 14f;
            Rect panel = new Rect((Screen.width - width) * 0.5f, 76f, width, height);
            DrawFill(panel, new Color(0.025f, 0.025f, 0.018f, 0.78f));
            DrawFill(new Rect(panel.x, panel.y, panel.width, 2f), new Color(1f, 0.72f, 0.18f, 0.78f));
            GUI.Label(new Rect(panel.x + 12f, panel.y + 3f, panel.width - 24f, titleHeight), "TÌNH HÌNH ĐẾ CHẾ", titleStyle);
            if (GUI.Button(new Rect(panel.xMax - 31f, panel.y + 5f, 24f, 22f), RtsUiIconRegistry.Content(UiIconId.Close, "Đóng tình hình đế chế", "X")))
            {
                open = false;
                // Returning skips the rest of this frame's table, so no rows are drawn after the
                // panel is dismissed.
                return;
            }

            float y = panel.y + titleHeight;
            Rect headerRect = new Rect(panel.x + 8f, y, panel.width - 16f, headerHeight);
            DrawFill(headerRect, new Color(0.09f, 0.075f, 0.035f, 0.64f));
            DrawColumns(headerRect, "PHE / THÀNH", "HƯỚNG", "ĐỜI", "DÂN", "QUÂN", "C.TRÌNH", "KINH TẾ", "CHIẾN LỰC", "ĐIỂM", headerStyle, Color.white);
            y += headerHeight;

            for (int slot = 0; slot < count; slot++)
            {
                var profile = FactionDataCatalogV63.Get(RtsMatchSetup.GetFactionSlot(slot));
                Color teamColor = profile != null ? profile.primary : Color.white;
                Rect rowRect = new Rect(panel.x + 8f, y, panel.width - 16f, rowHeight);
                DrawFill(rowRect, new Color(teamColor.r * 0.16f, teamColor.g * 0.16f, teamColor.b * 0.16f, 0.42f));
                DrawFill(new Rect(rowRect.x, rowRect.y, 5f, rowRect.height), new Color(teamColor.r, teamColor.g, teamColor.b, 0.95f));

                int age = Mathf.Clamp(RtsMatchSetup.StartingAge, 1, 4);
                int population = 0, troops = 0, structures = 0, economy = 0;
                float strength = 0f;
                // Slot 0 is always the player. Its figures count only active, live Player-team
                // objects, because this lookup uses the default inactive-object setting.
                if (slot == 0)
                {
                    var player = UnityEngine.Object.FindObjectsByType<RtsUnit>()
                        .Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Player).ToArray();
                    var buildings = UnityEngine.Object.FindObjectsByType<RtsBuilding>()
                        .Where(b => b != null && b.IsAlive && b.Team == RtsTeam.Player).ToArray();
                    int laborers = player.Count(u => u.Role == RtsUnitRole.Worker);
                    troops = player.Length - laborers;
                    population = player.Length;
                    structures = buildings.Length;
                    // Per-unit strength is attack + 0.75×defense + 0.025×max health. For example,
                    // attack 10, defense 8 and health 200 give 10 + 6 + 5 = 21.
                    strength = Mathf.Round(player.Sum(u => u.DisplayAttackPower + u.DisplayDefensePower * 0.75f + u.MaxHealth * 0.025f));
                    var econ = UnityEngine.Object.FindAnyObjectByType<PlayerEconomy>();
                    if (econ != null) economy = econ.Food + econ.Wood + econ.Gold;
                    // Player age comes from the age controller when it exists. Otherwise it stays
                    // at the starting age clamped to 1..4.
                    if (AgeProgressionController.Instance != null) age = AgeProgressionController.Instance.AgeLevel;
                }
                else
                {
                    var controller = RtsMultiMapPassageController.Instance;
                    // Slot 1 maps to region "capital_enemy", while later slots use their 1-based
                    // number, e.g. slot 2 looks up "capital_slot_3".
                    string id = slot == 1 ? "capital_enemy" : "capital_slot_" + (slot + 1);
                    var region = controller != null ? controller.Regions.FirstOrDefault(x => x != null && x.Id == id) : null;
                    var enemies = region != null
                        ? UnityEngine.Object.FindObjectsByType<RtsUnit>(FindObjectsInactive.Include)
                            .Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Enemy &&
                                        (u.transform.position - region.Center).sqrMagnitude < 420f * 420f).ToArray()
                        : Array.Empty<RtsUnit>();
                    var buildings = region != null
                        ? UnityEngine.Object.FindObjectsByType<RtsBuilding>(FindObjectsInactive.Include)
                            .Where(b => b != null && b.IsAlive && b.Team == RtsTeam.Enemy &&
                                        (b.transform.position - region.Center).sqrMagnitude < 420f * 420f).ToArray()
                        : Array.Empty<RtsBuilding>();
                    int laborers = enemies.Count(u => u.Role == RtsUnitRole.Worker);
                    // When no enemy units are found near the region, troops fall back to the
                    // region's garrison, floored at 0. Population and strength are then derived
                    // from that count, at 32 strength per troop.
                    troops = enemies.Length > 0 ? enemies.Length - laborers : (region != null ? Mathf.Max(0, region.EnemyGarrison) : 0);
                    population = enemies.Length > 0 ? enemies.Length : troops;
                    structures = buildings.Length;
                    strength = enemies.Length > 0
                        ? Mathf.Round(enemies.Sum(u => u.DisplayAttackPower + u.DisplayDefensePower * .75f + u.MaxHealth * .025f))
                        : troops * 32f;
                    // Region economy is scaled by 1000, e.g. 1.25 becomes 1250.
                    economy = region != null ? Mathf.RoundToInt(region.Economy * 1000f) : Mathf.RoundToInt(laborers * 90 + structures * 55);
                    // Non-player age is the starting age plus the difficulty enum's integer value,
                    // clamped to 1..4.
                    age = Mathf.Clamp(RtsMatchSetup.StartingAge + (GameFlowController.Instance != null ? (int)GameFlowController.Instance.Difficulty : 0), 1, 4);
                }

                // Economy uses integer division. For example, strength 480, economy 1250, age 2
                // and 6 structures give 480 + 125 + 500 + 150 = 1255.
                int score = Mathf.RoundToInt(strength) + economy / 10 + age * 250 + structures * 25;
                string label = (profile != null ? profile.shortName : "PHE " + (slot + 1)) + "  •  " + (profile != null ? profile.capital : "THÀNH " + (slot + 1).ToString());
                DrawColumns(rowRect, label, RtsMatchSetup.GetStrategicDirectionLabel(slot), age.ToString(), population.ToString(), troops.ToString(),
                    structures.ToString(), economy.ToString(), strength.ToString("0"), score.ToString(), rowStyle, teamColor);
                y += rowHeight;
            }

            GUI.Label(new Rect(panel.x + 12f, panel.yMax - 14f, panel.width - 24f, 16f), "F4: đóng cả hai   •   ×: chỉ đóng bảng trung tâm", smallStyle);
        }

        private void DrawArmyScorePanelV127(int count)
        {
            float panelWidth = 214f;
            float rowHeight = 22f;
            float panelHeight = 26f + count * rowHeight;
            // The bottom margin scales with screen height within 245..330, plus 18. At 1080 pixels
            // tall that is 307.8 + 18 = 325.8.
            float panelBottomMargin = Mathf.Clamp(Screen.height * 0.285f, 245f, 330f) + 18f;
            float bottom = Screen.height - panelBottomMargin;
            Rect minimap = RtsMinimap.GetGuiRectForHudV131();
            float preferredY = minimap.yMax + 12f;
            float fallbackY = bottom - panelHeight - 10f;
            // The list sits 12 pixels below the minimap when it still fits above the bottom limit.
            // Otherwise it moves up to the fallback position, but never higher than 4 pixels below
            // the minimap.
            float top = fallbackY >= preferredY ? preferredY : Mathf.Max(minimap.yMax + 4f, fallbackY);
            Rect r = new Rect(Screen.width - panelWidth - 14f, top, panelWidth, panelHeight);
            // Derived styles are rebuilt on each call, so edits here do not alter the shared
            // header and row styles.
            GUIStyle header = new GUIStyle(headerStyle) { alignment = TextAnchor.MiddleLeft, fontSize = 11 };
            header.normal.textColor = new Color(1f, 0.82f, 0.30f, 0.96f);
            GUI.Label(new Rect(r.x, r.y, r.width, 24f), "ĐỘI QUÂN                         ĐIỂM", header);
            float y = r.y + 27f;
            for (int slot = 0; slot < count; slot++)
            {
                var profile = FactionDataCatalogV63.Get(RtsMatchSetup.GetFactionSlot(slot));
                Color teamColor = profile != null ? profile.primary : Color.white;
                Rect rowRect = new Rect(r.x, y, r.width, rowHeight - 1f);
                GUIStyle leftStyle = new GUIStyle(rowStyle) { alignment = TextAnchor.MiddleLeft, fontSize = 11, fontStyle = FontStyle.Bold };
                GUIStyle rightStyle = new GUIStyle(rowStyle) { alignment = TextAnchor.MiddleRight, fontSize = 12, fontStyle = FontStyle.Bold };
                leftStyle.normal.textColor = teamColor;
                rightStyle.normal.textColor = new Color(1f, 0.84f, 0.30f, 1f);
                // An arrow marks the player's row and squares mark the other factions.
                string marker = slot == 0 ? "▶ " : "■ ";
                GUI.Label(new Rect(rowRect.x, rowRect.y, rowRect.width - 76f, rowRect.height), marker + (profile != null ? profile.shortName : "PHE " + (slot + 1).ToString()), leftStyle);
                // The score is recomputed from a scene search on every GUI pass, for each slot.
                GUI.Label(new Rect(rowRect.x + rowRect.width - 72f, rowRect.y, 70f, rowRect.height), ScoreForSlotV125(slot).ToString(), rightStyle);
                y += rowHeight;
            }
        }

        /// <summary>
        /// Repeats the per-slot calculation from OnGUI, minus population, and returns only the
        /// score. Slot index rules, the 420-unit radius, the fallbacks and the weights must match
        /// OnGUI exactly.
        /// </summary>
        private int ScoreForSlotV125(int i)
        {
            int age = Mathf.Clamp(RtsMatchSetup.StartingAge, 1, 4);
            int troops = 0, structures = 0, economy = 0;
            float strength = 0f;
            if (i == 0)
            {
                var player = UnityEngine.Object.FindObjectsByType<RtsUnit>()
                    .Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Player).ToArray();
                var buildings = UnityEngine.Object.FindObjectsByType<RtsBuilding>()
                    .Where(b => b != null && b.IsAlive && b.Team == RtsTeam.Player).ToArray();
                int laborers = player.Count(u => u.Role == RtsUnitRole.Worker);
                troops = player.Length - laborers;
                structures = buildings.Length;
                strength = Mathf.Round(player.Sum(u => u.DisplayAttackPower + u.DisplayDefensePower * 0.75f + u.MaxHealth * 0.025f));
                var econ = UnityEngine.Object.FindAnyObjectByType<PlayerEconomy>();
                if (econ != null) economy = econ.Food + econ.Wood + econ.Gold;
                if (AgeProgressionController.Instance != null) age = AgeProgressionController.Instance.AgeLevel;
            }
            else
            {
                var controller = RtsMultiMapPassageController.Instance;
                string id = i == 1 ? "capital_enemy" : "capital_slot_" + (i + 1);
                var region = controller != null ? controller.Regions.FirstOrDefault(x => x != null && x.Id == id) : null;
                var enemies = region != null
                    ? UnityEngine.Object.FindObjectsByType<RtsUnit>(FindObjectsInactive.Include)
                        .Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Enemy &&
                                    (u.transform.position - region.Center).sqrMagnitude < 420f * 420f).ToArray()
                    : Array.Empty<RtsUnit>();
                var buildings = region != null
                    ? UnityEngine.Object.FindObjectsByType<RtsBuilding>(FindObjectsInactive.Include)
                        .Where(b => b != null && b.IsAlive && b.Team == RtsTeam.Enemy &&
                                    (b.transform.position - region.Center).sqrMagnitude < 420f * 420f).ToArray()
                    : Array.Empty<RtsBuilding>();
                int laborers = enemies.Count(u => u.Role == RtsUnitRole.Worker);
                troops = enemies.Length > 0 ? enemies.Length - laborers : (region != null ? Mathf.Max(0, region.EnemyGarrison) : 0);
                structures = buildings.Length;
                strength = enemies.Length > 0
                    ? Mathf.Round(enemies.Sum(u => u.DisplayAttackPower + u.DisplayDefensePower * .75f + u.MaxHealth * .025f))
                    : troops * 32f;
                economy = region != null ? Mathf.RoundToInt(region.Economy * 1000f) : Mathf.RoundToInt(laborers * 90 + buildings.Length * 55);
                age = Mathf.Clamp(RtsMatchSetup.StartingAge + (GameFlowController.Instance != null ? (int)GameFlowController.Instance.Difficulty : 0), 1, 4);
            }
            return Mathf.RoundToInt(strength) + economy / 10 + age * 250 + structures * 25;
        }

        private void DrawColumns(Rect r, string c0, string c1, string c2, string c3, string c4, string c5, string c6, string c7, string c8,
            GUIStyle style, Color factionColor)
        {
            // The fractions sum to 1.00, so the nine cells exactly fill the usable width inside an
            // 8-pixel inset on each side.
            float[] widths = { 0.25f, 0.11f, 0.06f, 0.07f, 0.07f, 0.08f, 0.11f, 0.12f, 0.13f };
            string[] values = { c0, c1, c2, c3, c4, c5, c6, c7, c8 };
            float x = r.x + 8f;
            float usable = r.width - 16f;
            for (int i = 0; i < widths.Length; i++)
            {
                Rect cell = new Rect(x, r.y, usable * widths[i], r.height);
                Color old = style.normal.textColor;
                // The score column is gold, the name column takes the faction colour, and the rest
                // are off-white.
                style.normal.textColor = i == 8 ? new Color(1f, 0.82f, 0.28f) : (i == 0 ? factionColor : new Color(0.93f, 0.93f, 0.88f));
                GUI.Label(cell, values[i], style);
                // The shared style's colour is restored after each cell, so the temporary colour
                // never carries into the next cell or another caller.
                style.normal.textColor = old;
                x += usable * widths[i];
            }
        }

        /// <summary>
        /// Styles are created lazily here because GUI.skin is only usable inside OnGUI. Title and
        /// footer colours are reassigned on every call.
        /// </summary>
        private void EnsureStyles()
        {
            if (titleStyle == null)
                titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            titleStyle.normal.textColor = new Color(1f, 0.80f, 0.28f);

            if (headerStyle == null)
                headerStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };

            if (rowStyle == null)
                rowStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 11,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    clipping = TextClipping.Clip
                };

            if (smallStyle == null)
                smallStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.LowerRight };

            smallStyle.normal.textColor = new Color(0.8f, 0.8f, 0.72f, 0.9f);
            if (scoreStyle == null) scoreStyle = rowStyle;
        }

        /// <summary>
        /// Tints the white texture with the given colour, then restores GUI.color so later GUI
        /// calls are not tinted.
        /// </summary>
        private void DrawFill(Rect r, Color c) { var old = GUI.color; GUI.color = c; GUI.DrawTexture(r, white); GUI.color = old; }
    }
}

/*
 * Shows a fixed info panel at the right of the screen for one unit or building, chosen by holding
 * Alt and left-clicking in the world. Update drops the held target when it dies or when Escape is
 * pressed, ignores clicks over other overlays, and on an Alt-click calls SelectTargetAt, which
 * raycasts and stores at most one target. OnGUI reads those fields on every GUI pass, builds its
 * styles on first use, and draws a background, a team-colored border and either the unit rows or
 * the building rows. Initialize must supply a camera before any click is handled.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class HoverTargetInfoPanel : MonoBehaviour
    {
        private Camera worldCamera;
        /// <summary>
        /// SelectTargetAt sets at most one of hoveredUnit and hoveredBuilding, and OnGUI shows the
        /// unit when it is set.
        /// </summary>
        private RtsUnit hoveredUnit;
        private RtsBuilding hoveredBuilding;

        /// <summary>
        /// These styles stay null until EnsureStyles first runs inside OnGUI, because they copy
        /// GUI.skin, which is only usable during a GUI pass.
        /// </summary>
        private GUIStyle titleStyle;
        private GUIStyle valueStyle;
        private GUIStyle smallStyle;
        private Texture2D pixel;

        /// <summary>
        /// Until this is called, worldCamera stays null and Update returns before reading clicks,
        /// so no target can be picked.
        /// </summary>
        public void Initialize(Camera cameraToUse)
        {
            worldCamera = cameraToUse;
        }

        private void Update()
        {
            // Dead targets are dropped every frame so the panel closes by itself; a destroyed
            // Unity object also compares equal to null here.
            if (hoveredUnit != null && !hoveredUnit.IsAlive) hoveredUnit = null;
            if (hoveredBuilding != null && !hoveredBuilding.IsAlive) hoveredBuilding = null;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                hoveredUnit = null;
                hoveredBuilding = null;
            }

            // Clicks over the build menu, the music controls, the minimap or the HUD are ignored
            // so the panel doesn't react to them; the death and Escape clearing above still runs
            // in those cases.
            if (worldCamera == null ||
                WorkerBuildMenuOverlay.IsOpen ||
                RtsMusicController.IsScreenPointInside(Input.mousePosition) ||
                RtsMinimap.IsScreenPointInside(Input.mousePosition) || RtsHud.IsScreenPointInside(Input.mousePosition)) return;

            bool inspectModifier = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            // Both a held Alt key and a left-button press in this very frame are needed, so
            // holding the mouse button down alone does nothing.
            if (!inspectModifier || !Input.GetMouseButtonDown(0)) return;

            SelectTargetAt(Input.mousePosition);
        }

        private void SelectTargetAt(Vector2 screenPosition)
        {
            // Clearing first means a click on empty ground, or on nothing but hidden enemies,
            // closes the panel.
            hoveredUnit = null;
            hoveredBuilding = null;

            // RaycastAll gives hits in no set order, so they are sorted nearest first to pick the
            // front-most target within 500 units.
            RaycastHit[] hits = Physics.RaycastAll(worldCamera.ScreenPointToRay(screenPosition), 500f);
            System.Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));

            foreach (RaycastHit hit in hits)
            {
                RtsUnit unit = hit.collider.GetComponentInParent<RtsUnit>();
                if (unit != null && unit.IsAlive)
                {
                    // Own and neutral units always count as seen; an enemy unit counts only when
                    // there is no fog-of-war controller or it reports the unit's position as
                    // visible.
                    bool visible = unit.Team != RtsTeam.Enemy || FogOfWarController.Instance == null || FogOfWarController.Instance.IsVisible(unit.transform.position);
                    if (visible)
                    {
                        hoveredUnit = unit;
                        return;
                    }

                    // A hidden enemy unit skips the building check for this collider, and the
                    // search moves on to farther hits.
                    continue;
                }

                RtsBuilding building = hit.collider.GetComponentInParent<RtsBuilding>();
                if (building != null && building.IsAlive)
                {
                    bool visible = building.Team != RtsTeam.Enemy || FogOfWarController.Instance == null || FogOfWarController.Instance.IsVisible(building.transform.position);
                    if (visible)
                    {
                        hoveredBuilding = building;
                        return;
                    }
                }
            }
        }

        private void OnGUI()
        {
            // While the gameplay UI gate is off, nothing is drawn, but the target is kept for when
            // it turns back on.
            if (!RtsGameplayUiGate.Visible) return;
            if (hoveredUnit == null && hoveredBuilding == null) return;

            EnsureStyles();
            // A low depth draws this panel in front of GUI drawn by scripts with a higher depth.
            GUI.depth = -25000;

            float width = 330f;
            // Unit rows end at 192 + 20 and building rows at 171 + 20, so the building panel is 20
            // pixels shorter.
            float height = hoveredUnit != null ? 222f : 202f;
            float x = Screen.width - width - 18f;
            // The top follows screen height within a band: at 900 px it is 126, while at 600 px
            // the 84 result is raised to 105.
            float y = Mathf.Clamp(Screen.height * 0.14f, 105f, 155f);
            Rect panel = new Rect(x, y, width, height);
            Color teamColor = GetTeamColor(hoveredUnit != null ? hoveredUnit.Team : hoveredBuilding.Team);

            GUI.color = new Color(0.025f, 0.035f, 0.045f, 0.96f);
            GUI.DrawTexture(panel, pixel);
            GUI.color = teamColor;
            DrawBorder(panel, 2f);
            GUI.color = Color.white;

            if (hoveredUnit != null) DrawUnit(panel, hoveredUnit, teamColor);
            else DrawBuilding(panel, hoveredBuilding, teamColor);

            GUI.color = Color.white;
        }

        private void DrawUnit(Rect panel, RtsUnit unit, Color teamColor)
        {
            string unitName = ThreeKingdomsGameData.GetUnitName(unit.Role).ToUpperInvariant();
            GUI.color = teamColor;
            GUI.Label(new Rect(panel.x + 12f, panel.y + 7f, panel.width - 24f, 28f), unitName, titleStyle);
            GUI.color = Color.white;

            DrawHealth(panel, unit.Health, unit.MaxHealth, 40f);
            // Health is rounded up, so a unit left with 0.3 health shows 1 instead of 0.
            DrawStat(panel, "MÁU", Mathf.CeilToInt(unit.Health) + " / " + Mathf.CeilToInt(unit.MaxHealth), 66f);
            DrawStat(panel, "TẤN CÔNG", unit.DisplayAttackPower.ToString("0.#") + "  •  " + unit.DamageType.ToString(), 87f);
            DrawStat(panel, "PHÒNG THỦ", unit.DisplayDefensePower.ToString("0.#") + "  •  " + unit.ArmorClass.ToString(), 108f);
            DrawStat(panel, "TẦM BẮN", unit.DisplayAttackRange.ToString("0.#"), 129f);
            // Commander takes precedence over elite when both flags are true.
            string tier = unit.IsCommander ? "CHỈ HUY" : unit.IsElite ? "TINH NHUỆ" : "THƯỜNG";
            DrawStat(panel, "CẤP / NÂNG CẤP", "Lv" + unit.Level + "  •  " + tier, 150f);
            DrawStat(panel, "TỐC ĐỘ DI CHUYỂN", unit.DisplayMoveSpeed.ToString("0.00") + " m/s", 171f);
            DrawStat(panel, "TRẠNG THÁI", unit.CurrentCommandName.ToUpperInvariant(), 192f);
        }

        private void DrawBuilding(Rect panel, RtsBuilding building, Color teamColor)
        {
            GUI.color = teamColor;
            GUI.Label(new Rect(panel.x + 12f, panel.y + 7f, panel.width - 24f, 28f), ThreeKingdomsCatalog.GetBuildingName(building.Type).ToUpperInvariant(), titleStyle);
            GUI.color = Color.white;

            DrawHealth(panel, building.Health, building.MaxHealth, 40f);
            DrawStat(panel, "MÁU", Mathf.CeilToInt(building.Health) + " / " + Mathf.CeilToInt(building.MaxHealth), 66f);
            DrawStat(panel, "TẤN CÔNG", building.DisplayAttackPower.ToString("0.#"), 87f);
            DrawStat(panel, "PHÒNG THỦ", building.DisplayDefensePower.ToString("0.#") + "  •  Fortified", 108f);
            DrawStat(panel, "TẦM BẮN", building.DisplayAttackRange.ToString("0.#"), 129f);
            // Construction progress is a fraction, so 0.456 shows as 46%; a finished building
            // shows its level out of a fixed 3.
            string upgrade = building.IsUnderConstruction ? "ĐANG XÂY " + Mathf.RoundToInt(building.ConstructionProgress * 100f) + "%" : "CẤP " + building.UpgradeLevel + " / 3";
            DrawStat(panel, "NÂNG CẤP", upgrade, 150f);
            DrawStat(panel, "TRẠNG THÁI", GetBuildingUpgradeStatus(building), 171f);
        }

        /// <summary>
        /// Construction is checked first, then whether the type is in the upgradable list, then
        /// whether the level is below 3; level 1, for example, reports readiness for level 2.
        /// </summary>
        private static string GetBuildingUpgradeStatus(RtsBuilding building)
        {
            if (building.IsUnderConstruction)
                return "CHƯA HOÀN THIỆN";

            bool supportsUpgrade = building.Type == RtsBuildingType.Farm ||
                                   building.Type == RtsBuildingType.WatchTower ||
                                   building.Type == RtsBuildingType.Wall ||
                                   building.Type == RtsBuildingType.Gate ||
                                   building.Type == RtsBuildingType.RecruitmentHall ||
                                   building.Type == RtsBuildingType.TownCenter ||
                                   building.Type == RtsBuildingType.Barracks ||
                                   building.Type == RtsBuildingType.Stable ||
                                   building.Type == RtsBuildingType.SiegeWorkshop;
            if (!supportsUpgrade)
                return "KHÔNG HỖ TRỢ NÂNG CẤP";
            return building.UpgradeLevel < 3 ? "SẴN SÀNG LÊN CẤP " + (building.UpgradeLevel + 1) : "ĐÃ ĐẠT CẤP TỐI ĐA";
        }

        private void DrawHealth(Rect panel, float health, float maximum, float top)
        {
            Rect bar = new Rect(panel.x + 12f, panel.y + top, panel.width - 24f, 12f);
            GUI.color = new Color(0.12f, 0.12f, 0.12f);
            GUI.DrawTexture(bar, pixel);
            // Max(1, maximum) prevents division by zero, and Clamp01 keeps the bar inside its
            // frame; for example, 30 of 120 gives 0.25, a quarter-width bar tinted a quarter of
            // the way from red to green.
            float ratio = Mathf.Clamp01(health / Mathf.Max(1f, maximum));
            GUI.color = Color.Lerp(new Color(0.9f, 0.12f, 0.08f), new Color(0.2f, 0.95f, 0.3f), ratio);
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * ratio, bar.height), pixel);
            GUI.color = Color.white;
        }

        /// <summary>
        /// The label sits in a 146-pixel left column, and the value is right-aligned in the space
        /// from 158 pixels in to 13 pixels before the right edge.
        /// </summary>
        private void DrawStat(Rect panel, string label, string value, float top)
        {
            GUI.Label(new Rect(panel.x + 13f, panel.y + top, 146f, 20f), label, smallStyle);
            GUI.Label(new Rect(panel.x + 158f, panel.y + top, panel.width - 171f, 20f), value, valueStyle);
        }

        private void EnsureStyles()
        {
            // A non-null titleStyle means all three styles and the pixel texture are already set,
            // so the setup runs once.
            if (titleStyle != null) return;
            pixel = Texture2D.whiteTexture;
            titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            valueStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleRight
            };
            smallStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                alignment = TextAnchor.MiddleLeft
            };
        }

        /// <summary>
        /// Any team other than Enemy or Player gets the yellow color.
        /// </summary>
        private static Color GetTeamColor(RtsTeam team)
        {
            switch (team)
            {
                case RtsTeam.Enemy: return new Color(1f, 0.2f, 0.12f);
                case RtsTeam.Player: return new Color(0.2f, 0.8f, 1f);
                default: return new Color(1f, 0.8f, 0.2f);
            }
        }

        /// <summary>
        /// Draws four strips of the given thickness in the current GUI.color; they overlap at the
        /// corners.
        /// </summary>
        private static void DrawBorder(Rect rect, float thickness)
        {
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, thickness), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, thickness, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), Texture2D.whiteTexture);
        }
    }
}

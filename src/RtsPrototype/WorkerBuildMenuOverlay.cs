/*
 * Shows a modal IMGUI build panel for the selected workers and turns tile clicks or hotkeys into
 * building placement requests. It opens with the B key or from the HUD. A single static instance
 * lets HUD code open, close and query the panel. Initialize must supply the selection and
 * placement controllers before Update, OnGUI or TryOpenFromHud do anything. While the panel is
 * open, selection input is suppressed, and Close releases it unless a placement is already
 * running. Each frame OnGUI lays out a grid from three parallel static arrays and routes clicks
 * through the same TryStartBuilding path as the hotkeys.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Hiển thị lưới xây dựng tối giản cho nông dân đang chọn.
    /// Ô đủ điều kiện = nền xanh, viền xanh; ô không đủ điều kiện = nền tối, viền xám mỏng.
    /// </summary>
    public sealed class WorkerBuildMenuOverlay : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy, so the static members act on the most recently
        /// awakened overlay.
        /// </summary>
        private static WorkerBuildMenuOverlay instance;

        private RtsSelectionController selection;
        private BuildingPlacementController buildings;
        /// <summary>
        /// Open flag: while true, Update handles build hotkeys and OnGUI draws the panel.
        /// </summary>
        private bool visible;
        /// <summary>
        /// Recomputed on every OnGUI pass from the current screen size.
        /// </summary>
        private Rect panelRect;

        private GUIStyle titleStyle;
        private GUIStyle nameStyle;
        private GUIStyle detailStyle;
        private GUIStyle hintStyle;
        /// <summary>
        /// Both textures are assigned in EnsureStyles. Panel and tile shading comes from the
        /// GUI.color tint set before each draw.
        /// </summary>
        private Texture2D darkTexture;
        private Texture2D brightTexture;

        public bool IsVisible => visible;
        public static bool IsOpen => instance != null && instance.visible;

        /// <summary>
        /// Does nothing when no overlay exists.
        /// </summary>
        public static void HideFromZ()
        {
            if (instance != null) instance.Close();
        }

        /// <summary>
        /// Does nothing when no overlay exists.
        /// </summary>
        public static void ResetPanelState()
        {
            if (instance != null) instance.Close();
        }

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            // The identity check stops a destroyed overlay from clearing a newer instance's
            // registration.
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Until both controllers are set, Update, OnGUI and TryOpenFromHud return early.
        /// </summary>
        public void Initialize(RtsSelectionController selectionController, BuildingPlacementController buildingController)
        {
            selection = selectionController;
            buildings = buildingController;
        }

        public static bool TryOpenFromHud()
        {
            // Returns false without any notice when there is no instance or it was never
            // initialized.
            if (instance == null || instance.selection == null || instance.buildings == null) return false;
            if (!instance.selection.HasWorker)
            {
                RtsTopNotification.Show("CHỌN ÍT NHẤT MỘT NÔNG DÂN ĐỂ MỞ BẢNG XÂY DỰNG", RtsNotificationType.Warning, 2.0f);
                return false;
            }

            // Opening is refused while a placement is in progress, and no message is shown.
            if (instance.buildings.IsPlacing) return false;
            instance.visible = true;
            instance.selection.InputSuppressed = true;
            return true;
        }

        private void Update()
        {
            if (selection == null || buildings == null) return;
            // B opens the panel only while it is closed and no placement is running. Because this
            // branch returns, the same B press cannot also start Barracks in HandleBuildHotkeys on
            // this frame.
            if (!visible && Input.GetKeyDown(KeyCode.B) && !buildings.IsPlacing)
            {
                if (!selection.HasWorker)
                {
                    // Close runs even though the panel is already shut. It re-enables selection
                    // input when no placement is active.
                    Close();
                    RtsTopNotification.Show("CẦN CHỌN ÍT NHẤT MỘT NÔNG DÂN", RtsNotificationType.Error, 3.4f);
                    return;
                }

                visible = true;
                selection.InputSuppressed = true;
                return;
            }

            // Losing every worker from the selection closes the panel just as Escape does.
            if (visible && (!selection.HasWorker || Input.GetKeyDown(KeyCode.Escape)))
            {
                Close();
                return;
            }

            if (visible) HandleBuildHotkeys();
        }

        private void HandleBuildHotkeys()
        {
            // Shifted combinations are tested first because GetKeyDown(F) is also true while Shift
            // is held. In the other order, Shift+F would start a Farm instead of a Granary. Every
            // match returns, so at most one building starts per frame.
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (shift && Input.GetKeyDown(KeyCode.F)) { TryStartBuilding(RtsBuildingType.Granary); return; }
            if (shift && Input.GetKeyDown(KeyCode.K)) { TryStartBuilding(RtsBuildingType.LumberCamp); return; }
            if (shift && Input.GetKeyDown(KeyCode.M)) { TryStartBuilding(RtsBuildingType.MiningCamp); return; }
            if (shift && Input.GetKeyDown(KeyCode.H)) { TryStartBuilding(RtsBuildingType.Temple); return; }
            if (shift && Input.GetKeyDown(KeyCode.O)) { TryStartBuilding(RtsBuildingType.SiegeWorkshop); return; }
            if (shift && Input.GetKeyDown(KeyCode.J)) { TryStartBuilding(RtsBuildingType.RecruitmentHall); return; }
            if (shift && Input.GetKeyDown(KeyCode.Semicolon)) { TryStartBuilding(RtsBuildingType.Gate); return; }
            if (shift && Input.GetKeyDown(KeyCode.W)) { TryStartBuilding(RtsBuildingType.Wonder); return; }
            if (shift && Input.GetKeyDown(KeyCode.P)) { TryStartBuilding(RtsBuildingType.Harbor); return; }
            // Plain keys are checked after all the shift checks have failed.
            if (Input.GetKeyDown(KeyCode.H)) { TryStartBuilding(RtsBuildingType.House); return; }
            if (Input.GetKeyDown(KeyCode.F)) { TryStartBuilding(RtsBuildingType.Farm); return; }
            if (Input.GetKeyDown(KeyCode.B)) { TryStartBuilding(RtsBuildingType.Barracks); return; }
            if (Input.GetKeyDown(KeyCode.K)) { TryStartBuilding(RtsBuildingType.WatchTower); return; }
            if (Input.GetKeyDown(KeyCode.O)) { TryStartBuilding(RtsBuildingType.Stable); return; }
            if (Input.GetKeyDown(KeyCode.M)) { TryStartBuilding(RtsBuildingType.Market); return; }
            if (Input.GetKeyDown(KeyCode.Semicolon)) { TryStartBuilding(RtsBuildingType.Wall); return; }
            // Backquote has no shifted variant, so it starts a Blacksmith with or without Shift.
            if (Input.GetKeyDown(KeyCode.BackQuote)) { TryStartBuilding(RtsBuildingType.Blacksmith); return; }
        }

        /// <summary>
        /// Closes the panel and hands the type to placement when it can begin; otherwise shows the
        /// controller's hint and leaves the panel open.
        /// </summary>
        private void TryStartBuilding(RtsBuildingType type)
        {
            if (buildings.CanBeginBuilding(type))
            {
                // Close runs before BeginPlacementFromHud, so its IsPlacing check sees the state
                // from before this placement.
                Close();
                buildings.BeginPlacementFromHud(type);
                return;
            }

            string hint = buildings.GetConstructionHint(type);
            // A hint containing "tài nguyên" in any letter case is shown as an Error and any other
            // hint as a Warning, both for 3.4 seconds.
            RtsNotificationType notice = hint.ToLowerInvariant().Contains("tài nguyên") ? RtsNotificationType.Error : RtsNotificationType.Warning;
            RtsTopNotification.Show(hint, notice, 3.4f);
        }

        private void Close()
        {
            visible = false;
            // Suppression is kept only while a placement is running. It is released when there is
            // no placement controller or nothing is being placed.
            if (selection != null && (buildings == null || !buildings.IsPlacing))
                selection.InputSuppressed = false;
        }

        private void OnGUI()
        {
            // Drawing is skipped while the gameplay UI gate is off or RtsMapMoveV65.IsOpen is
            // true. visible stays set, so the panel reappears once both clear.
            if (!RtsGameplayUiGate.Visible || RtsMapMoveV65.IsOpen) return;
            if (!visible || selection == null || buildings == null) return;
            if (!selection.HasWorker) { Close(); return; }

            // A very negative depth draws this GUI above OnGUI scripts that use higher depth
            // values.
            GUI.depth = -900000;
            EnsureStyles();

            // Example at 1280×720: width = min(960, 1244) = 960 and height = min(610, 575) = 575.
            // The panel's x is (1280−960)/2 = 160 and its y is max(88, 145×0.42 ≈ 60.9) = 88.
            float width = Mathf.Min(960f, Screen.width - 36f);
            float height = Mathf.Min(610f, Screen.height - 145f);
            panelRect = new Rect((Screen.width - width) * 0.5f, Mathf.Max(88f, (Screen.height - height) * 0.42f), width, height);

            GUI.color = new Color(0.025f, 0.035f, 0.045f, 0.985f);
            GUI.DrawTexture(panelRect, darkTexture);
            GUI.color = new Color(0.90f, 0.62f, 0.16f, 1f);
            DrawBorder(panelRect, 3f);
            GUI.color = Color.white;

            GUI.Label(new Rect(panelRect.x + 22f, panelRect.y + 10f, panelRect.width - 90f, 42f), "BẢNG XÂY DỰNG  •  NÔNG DÂN ĐANG CHỌN", titleStyle);
            if (GUI.Button(new Rect(panelRect.xMax - 52f, panelRect.y + 12f, 36f, 30f), RtsUiIconRegistry.Content(UiIconId.Close, "Đóng bảng xây dựng", "X"))) { Close(); return; }

            // With 21 types at 1280 px wide, the grid has 5 columns and ceil(21/5) = 5 rows. In
            // the 960×575 panel, tileW = (960−36−32)/5 = 178.4 and tileH = (575−72−48−32)/5 =
            // 84.6.
            int columns = Screen.width >= 1450 ? 6 : (Screen.width >= 1050 ? 5 : 4);
            int rows = Mathf.CeilToInt(BuildingTypes.Length / (float)columns);
            float gap = 8f;
            float left = panelRect.x + 18f;
            float top = panelRect.y + 58f;
            float footer = 48f;
            float tileW = (panelRect.width - 36f - gap * (columns - 1)) / columns;
            float tileH = (panelRect.height - 72f - footer - gap * (rows - 1)) / rows;
            string footerInfo = "Nhấn phím trên ô để xây nhanh • B = Trại Lính • Esc hoặc X để đóng";

            // Index i ties BuildingTypes, BuildingNames and BuildingHotkeys together, so all three
            // arrays must keep the same length and order. Feasibility and the hint are requested
            // again for every tile on every GUI event.
            for (int i = 0; i < BuildingTypes.Length; i++)
            {
                int col = i % columns;
                int row = i / columns;
                Rect rect = new Rect(left + col * (tileW + gap), top + row * (tileH + gap), tileW, tileH);
                RtsBuildingType type = BuildingTypes[i];
                bool possible = buildings.CanBeginBuilding(type);
                string reason = buildings.GetConstructionHint(type);

                GUI.color = possible ? new Color(0.16f, 0.34f, 0.25f, 1f) : new Color(0.025f, 0.028f, 0.032f, 0.98f);
                GUI.DrawTexture(rect, possible ? brightTexture : darkTexture);
                GUI.color = possible ? new Color(0.40f, 1f, 0.55f, 0.95f) : new Color(0.18f, 0.20f, 0.22f, 1f);
                DrawBorder(rect, possible ? 2f : 1f);

                // Falls back to the Shu faction when no FactionController exists.
                RtsFaction viewedFaction = FactionController.Instance != null ? FactionController.Instance.CurrentFaction : RtsFaction.Shu;
                BuildingVisualAssetDataRecord visualAsset = ThreeKingdomsGameData.GetBuildingVisualAsset(type, viewedFaction);
                // Uses the asset's previewKey when it is non-blank and otherwise the path
                // "Sprites/Buildings/" plus the enum name. The load runs for every tile on every
                // GUI event.
                Texture2D icon = Resources.Load<Texture2D>(visualAsset != null && !string.IsNullOrWhiteSpace(visualAsset.previewKey) ? visualAsset.previewKey : "Sprites/Buildings/" + type);
                // The icon keeps at least 35 px of height even on short tiles.
                Rect iconRect = new Rect(rect.x + 8f, rect.y + 7f, rect.width - 16f, Mathf.Max(35f, rect.height - 55f));
                GUI.color = possible ? Color.white : new Color(0.08f, 0.08f, 0.08f, 0.95f);
                // A missing texture falls back to a flat block tinted with the building's
                // construction color, or near-black when the building cannot be started.
                if (icon != null) GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit, true);
                else
                {
                    GUI.color = possible ? buildings.GetConstructionColor(type) : new Color(0.06f, 0.06f, 0.06f);
                    GUI.DrawTexture(iconRect, Texture2D.whiteTexture);
                }

                GUI.color = possible ? Color.white : new Color(0.35f, 0.35f, 0.35f);
                GUI.Label(new Rect(rect.x + 5f, rect.yMax - 48f, rect.width - 10f, 23f), BuildingNames[i], nameStyle);
                GUI.Label(new Rect(rect.x + 5f, rect.yMax - 25f, rect.width - 10f, 20f), buildings.GetConstructionCostLabel(type), detailStyle);
                GUI.color = possible ? new Color(1f, 0.82f, 0.28f) : new Color(0.28f, 0.28f, 0.28f);
                GUI.Label(new Rect(rect.x + 5f, rect.y + 4f, rect.width - 10f, 19f), BuildingHotkeys[i], detailStyle);

                // Hovering replaces the footer text with the tile's name and hint.
                if (rect.Contains(Event.current.mousePosition)) footerInfo = BuildingNames[i] + " • " + reason;
                // An invisible button covers the whole tile, so a click goes through the same path
                // as a hotkey.
                if (GUI.Button(rect, GUIContent.none, GUIStyle.none)) TryStartBuilding(type);
            }

            GUI.color = new Color(0.95f, 0.76f, 0.25f);
            GUI.Label(new Rect(panelRect.x + 20f, panelRect.yMax - 42f, panelRect.width - 40f, 30f), footerInfo, hintStyle);
            GUI.color = Color.white;
        }

        private void EnsureStyles()
        {
            // Styles are built lazily on the first OnGUI pass because GUI.skin is only available
            // inside OnGUI.
            if (titleStyle != null) return;
            darkTexture = Texture2D.whiteTexture;
            brightTexture = Texture2D.whiteTexture;
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 25, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            nameStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            detailStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
            hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        }

        /// <summary>
        /// Draws four strips inside the rect's edges, tinted by whatever GUI.color is current.
        /// </summary>
        private static void DrawBorder(Rect rect, float thickness)
        {
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, thickness), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, thickness, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), Texture2D.whiteTexture);
        }

        /// <summary>
        /// This order sets the grid's row-major tile order.
        /// </summary>
        private static readonly RtsBuildingType[] BuildingTypes =
        {
            RtsBuildingType.House, RtsBuildingType.Farm, RtsBuildingType.Barracks,
            RtsBuildingType.WatchTower, RtsBuildingType.Stable, RtsBuildingType.Market,
            RtsBuildingType.Blacksmith, RtsBuildingType.Granary, RtsBuildingType.LumberCamp,
            RtsBuildingType.MiningCamp, RtsBuildingType.Temple, RtsBuildingType.SiegeWorkshop,
            RtsBuildingType.RecruitmentHall, RtsBuildingType.HouseholdOffice, RtsBuildingType.Armory, RtsBuildingType.Cooperative, RtsBuildingType.AgriculturalExtensionCenter,
            RtsBuildingType.Wall, RtsBuildingType.Gate, RtsBuildingType.Wonder, RtsBuildingType.Harbor
        };
        private static readonly string[] BuildingNames =
        {
            "NHÀ DÂN", "NÔNG TRẠI", "TRẠI LÍNH", "THÁP CANH", "CHUỒNG NGỰA", "CHỢ", "LÒ RÈN", "KHO LƯƠNG",
            "TRẠI GỖ", "TRẠI MỎ", "THÁI HỌC", "XƯỞNG CÔNG THÀNH", "CHIÊU HIỀN QUÁN", "HỘ TÀO", "QUÂN KHÍ", "HỢP TÁC XÃ", "KHUYẾN NÔNG TRANG",
            "TƯỜNG", "CỔNG", "ĐẠI KỲ QUAN", "BẾN CẢNG 6 Ô"
        };
        /// <summary>
        /// Types marked "—" have no key in HandleBuildHotkeys and can only be started by clicking
        /// their tile.
        /// </summary>
        private static readonly string[] BuildingHotkeys =
        {
            "H", "F", "B", "K", "O", "M", "`", "Shift+F", "Shift+K", "Shift+M", "Shift+H", "Shift+O", "Shift+J",
            "—", "—", "—", "—", ";", "Shift+;", "Shift+W", "Shift+P"
        };
    }
}

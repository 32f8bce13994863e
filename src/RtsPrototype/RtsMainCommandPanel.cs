/*
 * Draws the player's bottom command panel with Unity's immediate-mode GUI and passes its button
 * clicks to the game's controllers. Awake registers the static Instance and restores the expanded
 * flag from PlayerPrefs. Initialize must then be called to receive the selection, economy,
 * placement, camera and technology controllers and to look up the remaining controllers in the
 * scene. Each OnGUI pass draws either a small collapsed button or the full panel, stores the drawn
 * rectangle for IsGuiPointInside, and draws the tab chosen by activeTab. Tab, page, scroll and
 * selection choices live in fields and persist between passes. Unit, building and camp counts are
 * queried again from the scene on every pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsMainCommandPanel : MonoBehaviour
    {
        /// <summary>
        /// Immutable data for one card in the travel strip. It holds a display label and a world
        /// position for camera focus. Multi-map cards also carry the region id, whether fast travel
        /// there is allowed, and whether the army is already there.
        /// </summary>
        readonly struct TravelTarget
        {
            public readonly string label;
            public readonly Vector3 position;
            public readonly string destinationId;
            public readonly bool isMultiMap;
            public readonly bool available;
            public readonly bool current;

            /// <summary>
            /// Short form, used for single-map cards. isMultiMap is false here, so DrawFastTravel
            /// sends both the card click and the go click to FocusAt with the stored position.
            /// </summary>
            public TravelTarget(string label, Vector3 position)
            {
                this.label = label;
                this.position = position;
                destinationId = string.Empty;
                isMultiMap = false;
                available = true;
                current = false;
            }

            /// <summary>
            /// Full form, filled by the multi-map branch of BuildTravelTargets. destinationId is
            /// compared with the viewed region and passed to the passage controller's view and
            /// travel calls.
            /// </summary>
            public TravelTarget(string label, Vector3 position, string destinationId, bool isMultiMap, bool available, bool current)
            {
                this.label = label;
                this.position = position;
                this.destinationId = destinationId;
                this.isMultiMap = isMultiMap;
                this.available = available;
                this.current = current;
            }
        }

        /// <summary>
        /// Tab captions. Their order matches the switch in OnGUI: index 0 is the main tab, 1 army,
        /// 2 economy, 3 buildings, 4 technology, and any other index the mission tab. The array
        /// length also sets how many tab buttons DrawTabs lays out.
        /// </summary>
        static readonly string[] TabLabels = { "CHÍNH", "QUÂN ĐỘI", "KINH TẾ", "CÔNG TRÌNH", "CÔNG NGHỆ", "NHIỆM VỤ" };
        /// <summary>
        /// Tab icons, indexed with the same i as TabLabels in DrawTabs. The array needs at least as
        /// many entries as TabLabels.
        /// </summary>
        static readonly UiIconId[] TabIcons =
        {
            UiIconId.HomeCapital,
            UiIconId.Army,
            UiIconId.Gold,
            UiIconId.Build,
            UiIconId.Upgrade,
            UiIconId.Objective
        };
        /// <summary>
        /// Building types listed in the catalog box, in display order. With 21 entries and
        /// BuildingsPerPageV33 at 8, there are 3 pages holding 8, 8 and 5 cards.
        /// </summary>
        static readonly RtsBuildingType[] BuildingCatalogTypesV33 =
        {
            RtsBuildingType.House,
            RtsBuildingType.Farm,
            RtsBuildingType.Barracks,
            RtsBuildingType.WatchTower,
            RtsBuildingType.Stable,
            RtsBuildingType.Market,
            RtsBuildingType.Blacksmith,
            RtsBuildingType.Granary,
            RtsBuildingType.LumberCamp,
            RtsBuildingType.MiningCamp,
            RtsBuildingType.Temple,
            RtsBuildingType.SiegeWorkshop,
            RtsBuildingType.RecruitmentHall,
            RtsBuildingType.HouseholdOffice,
            RtsBuildingType.Armory,
            RtsBuildingType.Cooperative,
            RtsBuildingType.AgriculturalExtensionCenter,
            RtsBuildingType.Wall,
            RtsBuildingType.Gate,
            RtsBuildingType.Wonder,
            RtsBuildingType.Harbor
        };

        /// <summary>
        /// The first five controllers come from Initialize and the rest from scene lookups there.
        /// Each one can be null, so every drawing method checks it first and shows fallback text or
        /// disables buttons.
        /// </summary>
        RtsSelectionController selection;
        PlayerEconomy economy;
        BuildingPlacementController buildings;
        RtsCameraController cameraController;
        TechnologyController technology;
        StrategicMapController strategy;
        FactionController faction;
        HeroController heroes;
        AgeProgressionController age;
        ScenarioObjectiveController scenario;
        VictoryConditionController victory;

        /// <summary>
        /// Built once by EnsureStyles on the first OnGUI pass. A null panelStyle means the styles
        /// have not been created yet.
        /// </summary>
        GUIStyle panelStyle;
        GUIStyle titleStyle;
        GUIStyle tabStyle;
        GUIStyle tabActiveStyle;
        GUIStyle textStyle;
        GUIStyle smallStyle;
        GUIStyle cardTitleStyle;
        GUIStyle buttonStyle;
        GUIStyle centerStyle;
        /// <summary>
        /// Index into TabLabels for the open tab. It starts at 0, the main tab, and only DrawTabs
        /// changes it.
        /// </summary>
        int activeTab;
        /// <summary>
        /// Sub-tab of the multi-map quick area: 0 cities, 1 camps, and any other value passages.
        /// </summary>
        int multiMapQuickTabV151;
        /// <summary>
        /// Scroll offset of the passage list. It is kept across passes so the list does not jump
        /// back to the top.
        /// </summary>
        Vector2 passageScrollV151;
        /// <summary>
        /// GUI-space rectangle of the panel last drawn, collapsed or full. It has zero width until
        /// the first draw, which IsGuiPointInside relies on.
        /// </summary>
        Rect lastPanelRect;
        const string VisiblePref = "rts.main.command.panel.visible";
        /// <summary>
        /// Overwritten in Awake from the stored preference. SetExpanded is the only other writer.
        /// </summary>
        bool expanded = true;
        /// <summary>
        /// Toggled by the "?" button in the tab row and cleared by the popup's X button.
        /// </summary>
        bool victoryHelpOpenV7;
        /// <summary>
        /// Zero-based catalog page. DrawBuildingCatalogBoxV33 clamps it into range on every draw.
        /// </summary>
        int buildingCatalogPageV33;
        /// <summary>
        /// Starts as the enum's default value, so the detail box shows that type until the player
        /// clicks a catalog card.
        /// </summary>
        RtsBuildingType selectedBuildingCatalogTypeV33;
        /// <summary>
        /// Fills a grid of 2 rows by 4 columns in the catalog box.
        /// </summary>
        const int BuildingsPerPageV33 = 8;

        /// <summary>
        /// Points at the last panel to run Awake. Static helpers such as IsGuiPointInside read it.
        /// </summary>
        public static RtsMainCommandPanel Instance { get; private set; }
        public bool IsExpanded => expanded;

        /// <summary>
        /// A missing preference reads as 1, so the panel starts expanded the first time.
        /// </summary>
        void Awake()
        {
            Instance = this;
            expanded = PlayerPrefs.GetInt(VisiblePref, 1) != 0;
        }

        /// <summary>
        /// Clears Instance only while it still refers to this panel, so destroying an older copy
        /// does not unregister a newer one.
        /// </summary>
        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Stores the controllers passed in and resolves the optional ones with
        /// FindAnyObjectByType. The lookups run only here, so a controller that appears in the
        /// scene later is not picked up until Initialize runs again.
        /// </summary>
        public void Initialize(RtsSelectionController selectionController, PlayerEconomy playerEconomy,
            BuildingPlacementController buildingController, RtsCameraController rtsCamera,
            TechnologyController technologyController)
        {
            selection = selectionController;
            economy = playerEconomy;
            buildings = buildingController;
            cameraController = rtsCamera;
            technology = technologyController;
            strategy = FindAnyObjectByType<StrategicMapController>();
            faction = FindAnyObjectByType<FactionController>();
            heroes = FindAnyObjectByType<HeroController>();
            age = FindAnyObjectByType<AgeProgressionController>();
            scenario = FindAnyObjectByType<ScenarioObjectiveController>();
            victory = FindAnyObjectByType<VictoryConditionController>();
        }

        /// <summary>
        /// Lets other input code tell whether a GUI-space point, with its origin at the top left,
        /// lies over the panel. The width check returns false before the panel has ever been drawn.
        /// </summary>
        public static bool IsGuiPointInside(Vector2 guiPoint)
        {
            return Instance != null && Instance.lastPanelRect.width > 0f && Instance.lastPanelRect.Contains(guiPoint);
        }

        /// <summary>
        /// Saves the new state to PlayerPrefs and flushes at once, so the collapsed or expanded
        /// choice survives a restart.
        /// </summary>
        public void SetExpanded(bool value)
        {
            expanded = value;
            PlayerPrefs.SetInt(VisiblePref, expanded ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Both early returns skip all drawing, including the collapsed button, while the settings
        /// hide bottom panels or the gameplay UI gate is closed.
        /// </summary>
        void OnGUI()
        {
            if (RtsQPanelSettingsV1.Instance != null && RtsQPanelSettingsV1.Instance.BottomPanelsHidden) return;
            if (!RtsGameplayUiGate.Visible) return;
            // Styles copy GUI.skin, which is only usable inside OnGUI, so they are built here
            // rather than in Awake.
            EnsureStyles();
            // A lower GUI.depth draws over OnGUI scripts with higher depth values, keeping the
            // panel above most other IMGUI elements.
            GUI.depth = -25000;
            const float margin = 8f;

            if (!expanded)
            {
                float collapsedWidth = 150f;
                // Centered 150×34 strip, 42 pixels above the screen bottom. On a 1920-wide screen
                // its x is (1920 − 150) × 0.5 = 885.
                lastPanelRect = new Rect((Screen.width - collapsedWidth) * 0.5f, Screen.height - 42f, collapsedWidth, 34f);
                GUI.color = new Color(0.035f, 0.028f, 0.021f, 0.985f);
                GUI.Box(lastPanelRect, GUIContent.none, panelStyle);
                GUI.color = Color.white;
                // Expanding takes effect on the next pass, because the return that follows ends
                // this one.
                if (GUI.Button(new Rect(lastPanelRect.x + 8f, lastPanelRect.y + 5f, lastPanelRect.width - 16f, 24f),
                    RtsUiIconRegistry.ContentWithText(UiIconId.Information, "HIỆN ĐIỀU KHIỂN", "Hiện bảng điều khiển"), buttonStyle))
                    SetExpanded(true);
                return;
            }

            // Panel height is 24.5% of the screen, clamped between 248 and 300. At 1080 high this
            // gives 264.6. At 720 it gives 176.4, raised to 248. At 1440 it gives 352.8, capped at
            // 300.
            float height = Mathf.Clamp(Screen.height * 0.245f, 248f, 300f);
            // Spans the full width minus an 8-pixel margin on each side and sits 8 pixels above
            // the bottom edge.
            lastPanelRect = new Rect(margin, Screen.height - height - margin, Screen.width - margin * 2f, height);

            // The tint applies only to the background box and is reset to white so later controls
            // are not darkened.
            GUI.color = new Color(0.035f, 0.028f, 0.021f, 0.985f);
            GUI.Box(lastPanelRect, GUIContent.none, panelStyle);
            GUI.color = Color.white;

            DrawTabs(lastPanelRect);
            // Content starts 44 pixels below the panel top, clearing the tab row (5 + 32 plus
            // spacing). The 53-pixel height cut leaves a 9-pixel bottom margin.
            Rect content = new Rect(lastPanelRect.x + 10f, lastPanelRect.y + 44f, lastPanelRect.width - 20f, lastPanelRect.height - 53f);
            switch (activeTab)
            {
                case 0: DrawMainTab(content); break;
                case 1: DrawArmyTab(content); break;
                case 2: DrawEconomyTab(content); break;
                case 3: DrawBuildingTab(content); break;
                case 4: DrawTechnologyTab(content); break;
                default: DrawMissionTab(content); break;
            }
            // The victory line and popup are drawn after the tab body so they appear over it. The
            // hover tooltip comes last so it sits above everything.
            DrawVictoryStatusV7(lastPanelRect);
            if (victoryHelpOpenV7) DrawVictoryHelpPopupV7();
            RtsUiIconRegistry.DrawHoverTooltip();
        }

        /// <summary>
        /// Tab width is the space left after the hide button (58), the help button (38) and 24
        /// pixels of spacing, split over all tabs and capped at 142. On a 1904-wide panel, 1784 / 6
        /// ≈ 297 is capped to 142. On an 800-wide panel each tab gets 680 / 6 ≈ 113.
        /// </summary>
        void DrawTabs(Rect panel)
        {
            float hideWidth = 58f;
            float tabArea = panel.width - hideWidth - 38f - 24f;
            float tabWidth = Mathf.Min(142f, tabArea / TabLabels.Length);
            float x = panel.x + 8f;
            for (int i = 0; i < TabLabels.Length; i++)
            {
                Rect rect = new Rect(x + i * tabWidth, panel.y + 5f, tabWidth - 3f, 32f);
                GUIContent label = RtsUiIconRegistry.ContentWithText(TabIcons[i], TabLabels[i], "Mở tab " + TabLabels[i]);
                if (GUI.Button(rect, label, i == activeTab ? tabActiveStyle : tabStyle)) activeTab = i;
            }
            // The "?" button toggles the victory popup, so a second click closes it again.
            if (GUI.Button(new Rect(panel.xMax - hideWidth - 38f - 11f, panel.y + 5f, 38f, 32f),
                new GUIContent("?", "Điều kiện chiến thắng của trận hiện tại"), buttonStyle))
                victoryHelpOpenV7 = !victoryHelpOpenV7;
            // Collapses the panel and saves that state. The full layout is still drawn this pass,
            // and the next pass shows the collapsed strip.
            if (GUI.Button(new Rect(panel.xMax - hideWidth - 7f, panel.y + 5f, hideWidth, 32f),
                RtsUiIconRegistry.Content(UiIconId.Close, "Ẩn bảng điều khiển", "ẨN"), buttonStyle))
                SetExpanded(false);
        }

        /// <summary>
        /// Shown only in multi-map matches. With the Jingzhou rule on, it shows how many of the 8
        /// central camps have an owner and switches its wording at 8. Otherwise it shows the
        /// configured victory label. A missing camp controller counts as 0 owned.
        /// </summary>
        void DrawVictoryStatusV7(Rect panel)
        {
            if (!RtsMatchSetup.IsMultiMapMode) return;
            RtsCentralFieldCampControllerV75 camps = RtsCentralFieldCampControllerV75.Instance;
            int owned = camps != null ? camps.OwnedCampCountV4 : 0;
            string status = RtsMatchSetup.JingzhouVictoryEnabled
                ? "KINH CHÂU • " + owned + "/8 • " + (owned >= 8 ? "FINAL HIT ENABLED" : "VICTORY LOCKED")
                : "CHIẾN THẮNG • " + RtsMatchSetup.VictoryLabel;
            // Takes 34% of the panel width, capped at 390, and sits 112 pixels in from the right
            // edge along the panel's bottom line.
            float width = Mathf.Min(390f, panel.width * 0.34f);
            GUI.Label(new Rect(panel.xMax - width - 112f, panel.yMax - 22f, width, 18f), status, smallStyle);
        }

        /// <summary>
        /// Centered modal sized up to 650×430 and shrunk to fit smaller screens with 40 and 60
        /// pixels of margin.
        /// </summary>
        void DrawVictoryHelpPopupV7()
        {
            float width = Mathf.Min(650f, Screen.width - 40f);
            float height = Mathf.Min(430f, Screen.height - 60f);
            Rect rect = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
            GUI.depth = -32000;
            GUI.Box(rect, GUIContent.none, panelStyle);
            GUI.Label(new Rect(rect.x + 18f, rect.y + 14f, rect.width - 80f, 30f), "ĐIỀU KIỆN CHIẾN THẮNG", titleStyle);
            // The early return skips the rules text on the pass where the popup closes.
            if (GUI.Button(new Rect(rect.xMax - 52f, rect.y + 12f, 36f, 30f), new GUIContent("X", "Đóng bảng điều kiện chiến thắng"), buttonStyle))
            {
                victoryHelpOpenV7 = false;
                return;
            }
            RtsCentralFieldCampControllerV75 camps = RtsCentralFieldCampControllerV75.Instance;
            int owned = camps != null ? camps.OwnedCampCountV4 : 0;
            string text;
            // The numbered Jingzhou rules appear only when the match is multi-map and the rule is
            // enabled. Every other case, including single-map matches where the "?" button is
            // still shown, gets the generic victory label.
            if (RtsMatchSetup.IsMultiMapMode && RtsMatchSetup.JingzhouVictoryEnabled)
            {
                text = "CHIẾN THẮNG — KINH CHÂU\n\n" +
                       "1. Tất cả 8/8 doanh trại CENTRAL phải có chủ.\n" +
                       "2. Không cần cùng một phe sở hữu cả 8.\n" +
                       "3. Trước 8/8, Kinh Châu có thể đổi chủ nhưng trận chưa kết thúc.\n" +
                       "4. Khi 8/8 có chủ, Victory Gate mở.\n" +
                       "5. Force/Player gây đòn kết liễu cuối cùng lên objective Kinh Châu SAU KHI gate mở sẽ chiến thắng.\n\n" +
                       "DOANH TRẠI: " + owned + "/8\nVICTORY GATE: " + (owned >= 8 ? "ĐÃ MỞ" : "CHƯA MỞ") +
                       (owned >= 8 ? "\nHẠ KINH CHÂU ĐỂ QUYẾT ĐỊNH CHIẾN THẮNG" : "");
            }
            else
            {
                text = "CHẾ ĐỘ HIỆN TẠI\n\n" + RtsMatchSetup.VictoryLabel +
                       "\n\nTrận này không dùng luật final-hit Kinh Châu. Điều kiện runtime được đọc từ cấu hình Victory hiện tại.";
            }
            GUI.Label(new Rect(rect.x + 22f, rect.y + 58f, rect.width - 44f, rect.height - 78f), text, textStyle);
        }

        /// <summary>
        /// Four columns: commander, main city, actions and travel. The first three are clamped and
        /// travel takes what remains. With content 1884 wide: commander 320.3 → 270, city 376.8 →
        /// 320, action 414.5 → 350, and travel gets 1884 − 940 − 24 = 920.
        /// </summary>
        void DrawMainTab(Rect content)
        {
            const float gap = 8f;
            float commanderWidth = Mathf.Clamp(content.width * 0.17f, 205f, 270f);
            float cityWidth = Mathf.Clamp(content.width * 0.20f, 245f, 320f);
            float actionWidth = Mathf.Clamp(content.width * 0.22f, 260f, 350f);
            float travelWidth = content.width - commanderWidth - cityWidth - actionWidth - gap * 3f;

            Rect commanderRect = new Rect(content.x, content.y, commanderWidth, content.height);
            Rect cityRect = new Rect(commanderRect.xMax + gap, content.y, cityWidth, content.height);
            Rect actionRect = new Rect(cityRect.xMax + gap, content.y, actionWidth, content.height);
            Rect travelRect = new Rect(actionRect.xMax + gap, content.y, travelWidth, content.height);

            DrawCommanderCard(commanderRect);
            DrawMainCityCard(cityRect);
            DrawMainActions(actionRect);
            DrawFastTravel(travelRect);
        }

        /// <summary>
        /// Shows the active hero when HeroController has one. Otherwise it shows the catalog hero
        /// for the current faction, using Shu when there is no faction controller. Stats follow the
        /// same order of preference.
        /// </summary>
        void DrawCommanderCard(Rect rect)
        {
            DrawCardBackground(rect);
            RtsHero hero = heroes != null ? heroes.ActiveHero : null;
            HeroDataRecord data = hero != null ? ThreeKingdomsGameData.GetHeroByCode(hero.HeroCode) : ThreeKingdomsGameData.GetHero(faction != null ? faction.CurrentFaction : RtsFaction.Shu);

            GUI.Label(new Rect(rect.x + 10f, rect.y + 7f, rect.width - 20f, 21f), "COMMANDER", cardTitleStyle);
            Rect portrait = new Rect(rect.x + 10f, rect.y + 31f, Mathf.Min(112f, rect.width * 0.46f), rect.height - 44f);
            // An empty portrait key returns null from LoadResourceTexture, which sends drawing to
            // the officer sprite sheet.
            Texture2D portraitTexture = LoadResourceTexture(data != null ? data.portraitKey : string.Empty);
            if (portraitTexture != null)
            {
                GUI.color = Color.white;
                GUI.DrawTexture(portrait, portraitTexture, ScaleMode.ScaleAndCrop, true);
                RtsUiIconRegistry.DrawPortraitFrame(portrait, false, true);
            }
            else
            {
                // Second fallback: the faction's commander cell from the world sprite catalog.
                // spec.Uv selects that cell within the shared sheet texture.
                ThreeKingdomsWorldSpriteCatalog.OfficerSpriteSpec spec = ThreeKingdomsWorldSpriteCatalog.GetOfficer(
                    FactionDataCatalogV63.Code(faction != null ? faction.CurrentFaction : RtsFaction.Shu), CommandStaffRole.Commander);
                Texture2D officerTexture = Resources.Load<Texture2D>(spec.ResourcePath);
                if (officerTexture != null)
                {
                    GUI.color = Color.white;
                    GUI.DrawTextureWithTexCoords(portrait, officerTexture, spec.Uv);
                }
                else
                {
                    // Last fallback when neither texture loads: a flat dark box labelled with the
                    // hero's name or a generic title.
                    GUI.color = new Color(0.13f, 0.17f, 0.15f, 1f);
                    GUI.DrawTexture(portrait, Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    GUI.Label(portrait, data != null ? data.name : "VÕ TƯỚNG", centerStyle);
                }
            }

            float textX = portrait.xMax + 9f;
            float textWidth = rect.xMax - textX - 8f;
            // Each value prefers the live hero, then the catalog record, then a default (level 1,
            // stats 0), so the card still renders with no hero data at all.
            string commanderName = hero != null ? hero.HeroName : (data != null ? data.name : "VÕ TƯỚNG");
            int commanderLevel = hero != null ? hero.Level : (data != null ? data.baseLevel : 1);
            int martial = hero != null ? hero.Martial : (data != null ? data.martial : 0);
            int command = hero != null ? hero.Command : (data != null ? data.command : 0);
            int intelligence = hero != null ? hero.Intelligence : (data != null ? data.intelligence : 0);
            // ToUpperInvariant uppercases the same way under every system culture.
            GUI.Label(new Rect(textX, rect.y + 35f, textWidth, 24f), commanderName.ToUpperInvariant(), titleStyle);
            string stats = "Lv. " + commanderLevel + "\nVÕ  " + martial + "\nTHỐNG  " + command + "\nTRÍ  " + intelligence;
            GUI.Label(new Rect(textX, rect.y + 62f, textWidth, rect.height - 70f), stats, textStyle);
        }

        void DrawMainCityCard(Rect rect)
        {
            DrawCardBackground(rect);
            GUI.Label(new Rect(rect.x + 10f, rect.y + 7f, rect.width - 20f, 21f), "THÀNH CHÍNH", cardTitleStyle);
            // Uses the same town lookup as the buildings tab and the return-to-capital routine.
            // Without a town, the card shows only the image and a "not found" line.
            RtsBuilding tc = FindPlayerTownCenter();
            Rect image = new Rect(rect.x + 10f, rect.y + 32f, rect.width - 20f, Mathf.Max(72f, rect.height - 126f));
            DrawBuildingImage(image, RtsBuildingType.TownCenter);
            if (tc != null)
            {
                // Health values are rounded up, so a town at 0.2 HP still reads as 1 instead of 0.
                string status = "HP " + Mathf.CeilToInt(tc.Health) + "/" + Mathf.CeilToInt(tc.MaxHealth) +
                                "   •   CẤP " + tc.UpgradeLevel + "   •   CỜ " + (tc.HasRallyPoint ? "ĐÃ ĐẶT" : "CHƯA");
                GUI.Label(new Rect(rect.x + 10f, image.yMax + 2f, rect.width - 20f, 22f), status, smallStyle);
                // The rally button is allowed in single-map matches, when there is no passage
                // controller, or when the active region is "capital_player". It is blocked only
                // while the army is in another region of a multi-map match.
                bool rallySelectionAllowedV486 = !RtsMatchSetup.IsMultiMapMode ||
                    RtsMultiMapPassageController.Instance == null ||
                    string.Equals(RtsMultiMapPassageController.Instance.ActiveRegionId, "capital_player", StringComparison.OrdinalIgnoreCase);
                // Recall stays disabled without a passage controller and while an arrival
                // placement is in progress. GUI.enabled is reset afterward so the controls below
                // are unaffected.
                GUI.enabled = RtsMultiMapPassageController.Instance != null && !RtsMultiMapPassageController.Instance.ArrivalPlacementInProgressV476;
                if (GUI.Button(new Rect(rect.x + 10f, rect.yMax - 58f, rect.width - 20f, 24f),
                    RtsUiIconRegistry.ContentWithText(UiIconId.Return, "TRIỆU HỒI", "Triệu hồi toàn bộ quân lực về Thành Chính"),
                    buttonStyle))
                    RecallAllForcesToCapitalV486(tc);
                GUI.enabled = true;
                // Splits the row into two buttons: 10 pixels of left inset, a 6-pixel gap between
                // them, and 10 on the right.
                float buttonWidth = (rect.width - 26f) * 0.5f;
                // Also requires the placement controller to accept a rally point for this
                // building. The click begins interactive rally placement rather than setting a
                // point directly.
                GUI.enabled = rallySelectionAllowedV486 && buildings != null && buildings.CanSetRallyForBuilding(tc);
                if (GUI.Button(new Rect(rect.x + 10f, rect.yMax - 30f, buttonWidth, 24f),
                    RtsUiIconRegistry.Content(UiIconId.RallyPoint, "Đặt điểm tập kết (cờ rally)", "ĐẶT CỜ"), buttonStyle))
                    buildings.BeginRallyPlacementForBuilding(tc);
                GUI.enabled = true;
                if (GUI.Button(new Rect(rect.x + 16f + buttonWidth, rect.yMax - 30f, buttonWidth, 24f),
                    RtsUiIconRegistry.Content(UiIconId.HomeCapital, "Về Thành Chính", "VỀ THÀNH"), buttonStyle))
                    ReturnViewToCapitalV151();
            }
            else
            {
                GUI.Label(new Rect(rect.x + 10f, rect.yMax - 28f, rect.width - 20f, 20f), "Chưa tìm thấy Thành Chính", smallStyle);
            }
        }

        /// <summary>
        /// Staging point is the town's rally point, or 12 units in front of the town. Inactive
        /// objects are included, so units in unloaded battlefields are recalled too. Dead,
        /// non-existent and garrisoned units are left out.
        /// </summary>
        void RecallAllForcesToCapitalV486(RtsBuilding town)
        {
            if (town == null || RtsMultiMapPassageController.Instance == null) return;
            Vector3 staging = town.HasRallyPoint ? town.RallyPoint : (town.transform.position + town.transform.forward * 12f);
            var units = FindObjectsByType<RtsUnit>(FindObjectsInactive.Include).Where(u => u != null && u.Team == RtsTeam.Player && u.Exists && !u.IsGarrisoned).ToList();
            // The summary notification appears only when the passage controller accepts the
            // recall. Gatherers count as peasants and every other recalled unit as combat.
            if (RtsMultiMapPassageController.Instance.QueueCapitalRecallV486(units, staging))
            {
                int peasants = units.Count(u => u.CanGather); int combat = units.Count - peasants;
                RtsTopNotification.Show("TRIỆU HỒI • Quân chiến đấu " + combat + " • Nông dân " + peasants, RtsNotificationType.Info, 3f);
            }
        }

        /// <summary>
        /// Lays out a two-column grid of action buttons in rows 41 pixels apart, followed by a
        /// summary of the current selection.
        /// </summary>
        void DrawMainActions(Rect rect)
        {
            DrawCardBackground(rect);
            GUI.Label(new Rect(rect.x + 10f, rect.y + 7f, rect.width - 20f, 21f), "HÀNH QUÂN / THAO TÁC NHANH", cardTitleStyle);
            float y = rect.y + 34f;
            float width = (rect.width - 28f) * 0.5f;
            if (GUI.Button(new Rect(rect.x + 10f, y, width, 34f), RtsUiIconRegistry.ContentWithText(UiIconId.SelectAll, "TẬP HỢP", "Tập hợp / chọn toàn bộ quân"), buttonStyle))
            {
                RtsGameAudioFeedbackV1.PlayUiClick();
                SelectAllMilitary();
            }

            // Tints the button only when at least one live unit is selected and every live
            // selected unit already has this stance. The Any check is needed because All returns
            // true for an empty set.
            bool defensiveSelected = selection != null && selection.SelectedUnits.Any(u => u != null && u.IsAlive) &&
                                     selection.SelectedUnits.Where(u => u != null && u.IsAlive).All(u => u.Stance == RtsCombatStance.Defensive);
            // The color is saved once and restored after each tinted button, so a highlight never
            // leaks into the next control.
            Color previousColor = GUI.color;
            if (defensiveSelected) GUI.color = RtsUiIconRegistry.StateTint(RtsUiVisualState.Selected);
            if (GUI.Button(new Rect(rect.x + 18f + width, y, width, 34f), RtsUiIconRegistry.ContentWithText(UiIconId.Defense, "PHÒNG THỦ", "Đặt thế phòng thủ"), buttonStyle))
            {
                RtsGameAudioFeedbackV1.PlayUiClick();
                SetSelectedStance(RtsCombatStance.Defensive);
            }
            GUI.color = previousColor;
            y += 41f;

            bool aggressiveSelected = selection != null && selection.SelectedUnits.Any(u => u != null && u.IsAlive) &&
                                     selection.SelectedUnits.Where(u => u != null && u.IsAlive).All(u => u.Stance == RtsCombatStance.Aggressive);
            if (aggressiveSelected) GUI.color = RtsUiIconRegistry.StateTint(RtsUiVisualState.Selected);
            if (GUI.Button(new Rect(rect.x + 10f, y, width, 34f), RtsUiIconRegistry.ContentWithText(UiIconId.Attack, "TIẾN CÔNG", "Đặt thế tiến công"), buttonStyle))
            {
                RtsGameAudioFeedbackV1.PlayUiClick();
                SetSelectedStance(RtsCombatStance.Aggressive);
            }
            GUI.color = previousColor;
            bool holdSelected = selection != null && selection.SelectedUnits.Any(u => u != null && u.IsAlive) &&
                                selection.SelectedUnits.Where(u => u != null && u.IsAlive).All(u => u.Stance == RtsCombatStance.HoldGround);
            if (holdSelected) GUI.color = RtsUiIconRegistry.StateTint(RtsUiVisualState.Selected);
            if (GUI.Button(new Rect(rect.x + 18f + width, y, width, 34f), RtsUiIconRegistry.ContentWithText(UiIconId.HoldPosition, "GIỮ VỊ TRÍ", "Giữ vị trí hiện tại"), buttonStyle))
            {
                RtsGameAudioFeedbackV1.PlayUiClick();
                SetSelectedStance(RtsCombatStance.HoldGround);
            }
            GUI.color = previousColor;
            y += 41f;

            // Opens the worker build overlay through its HUD entry point. The overlay decides
            // whether it can open.
            if (GUI.Button(new Rect(rect.x + 10f, y, width, 34f), RtsUiIconRegistry.ContentWithText(UiIconId.Build, "XÂY DỰNG", "Mở bảng xây dựng"), buttonStyle)) { RtsGameAudioFeedbackV1.PlayUiClick(); WorkerBuildMenuOverlay.TryOpenFromHud(); }
            // The world map opens only when a WorldRegionController exists. Otherwise the click
            // only plays the sound.
            if (GUI.Button(new Rect(rect.x + 18f + width, y, width, 34f), RtsUiIconRegistry.ContentWithText(UiIconId.WorldMap, "BẢN ĐỒ", "Mở bản đồ thế giới"), buttonStyle))
            {
                RtsGameAudioFeedbackV1.PlayUiClick();
                if (WorldRegionController.Instance != null) WorldRegionController.Instance.SetWorldRouteOverlayVisible(true);
            }
            y += 43f;
            if (selection != null)
            {
                int count = selection.SelectedCount;
                // Selections of 12 or more units get a longer label, but both forms show the count
                // and the role.
                string selectedText = count >= 12
                    ? "Đang chọn: " + count + " quân • " + selection.SelectedRole + " • nhóm lớn (hiển thị gọn)"
                    : "Đang chọn: " + count + " • " + selection.SelectedRole;
                GUI.Label(new Rect(rect.x + 10f, y, rect.width - 20f, 20f), selectedText, smallStyle);
                // The tactical status label takes the rest of the card height, never less than 18
                // pixels.
                GUI.Label(new Rect(rect.x + 10f, y + 19f, rect.width - 20f, Mathf.Max(18f, rect.yMax - y - 25f)),
                    selection.TacticalStatus, smallStyle);
            }
            else
            {
                GUI.Label(new Rect(rect.x + 10f, y, rect.width - 20f, 22f), "Chưa chọn quân", smallStyle);
            }
        }

        /// <summary>
        /// In multi-map matches the whole column becomes the three quick sub-tabs. The card strip
        /// below is used only in single-map matches.
        /// </summary>
        void DrawFastTravel(Rect rect)
        {
            if (RtsMatchSetup.IsMultiMapMode) { DrawMultiMapQuickTabsV151(rect); return; }
            DrawCardBackground(rect);
            GUI.Label(new Rect(rect.x + 10f, rect.y + 7f, rect.width - 20f, 21f),
                "BẢN ĐỒ VÙNG  •  CLICK THẺ ĐỂ XEM  •  NÚT ĐI ĐỂ CHUYỂN QUÂN", cardTitleStyle);
            var targets = BuildTravelTargets();
            if (targets.Count == 0)
            {
                GUI.Label(new Rect(rect.x + 10f, rect.y + 38f, rect.width - 20f, 44f), "Chưa có battlefield để hiển thị.", textStyle);
                return;
            }
            RtsMultiMapPassageController mm = RtsMultiMapPassageController.Instance;
            // Cards share the width evenly, with at most 6 shown. For width 920 and 4 targets:
            // (920 − 20 − 3 × 6) / 4 = 220.5 per card.
            int visibleCount = Mathf.Clamp(targets.Count, 1, 6);
            const float gap = 6f;
            float elementWidth = (rect.width - 20f - gap * (visibleCount - 1)) / visibleCount;
            float height = rect.height - 66f;
            for (int i = 0; i < targets.Count && i < 6; i++)
            {
                TravelTarget target = targets[i];
                Rect card = new Rect(rect.x + 10f + i * (elementWidth + gap), rect.y + 34f, elementWidth, height);
                // Single-map cards have an empty destinationId, which cannot match a real viewed
                // region, so they never show as being viewed.
                bool viewing = mm != null && string.Equals(mm.ViewedRegionId, target.destinationId, StringComparison.OrdinalIgnoreCase);
                // Border color priority: viewed region, then the army's current region, then
                // available (gold for "central", green otherwise), then grey for locked.
                GUI.color = viewing ? new Color(0.20f, 0.70f, 1f, 1f) :
                    target.current ? new Color(0.18f, 0.52f, 1f, 1f) :
                    target.available ? (target.destinationId == "central" ? new Color(1f, 0.68f, 0.08f, 1f) : new Color(0.18f, 0.95f, 0.24f, 1f)) :
                    new Color(0.22f, 0.22f, 0.22f, 1f);
                // The border is a white texture tinted and inflated 3 pixels on each side, and the
                // card fill is drawn over it.
                GUI.DrawTexture(new Rect(card.x - 3f, card.y - 3f, card.width + 6f, card.height + 6f), Texture2D.whiteTexture);
                GUI.color = target.available || target.current ? new Color(0.08f, 0.07f, 0.045f, 0.98f) : new Color(0.025f, 0.025f, 0.025f, 0.97f);
                GUI.DrawTexture(card, Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.Label(new Rect(card.x + 5f, card.y + 4f, card.width - 10f, 28f), target.label, smallStyle);
                Rect image = new Rect(card.x + 5f, card.y + 31f, card.width - 10f, Mathf.Max(35f, card.height - 84f));
                Color oldColor = GUI.color;
                GUI.color = target.available || target.current ? Color.white : new Color(0.28f, 0.28f, 0.28f, 0.72f);
                DrawBuildingImage(image, RtsBuildingType.TownCenter);
                GUI.color = oldColor;
                string state = viewing ? "ĐANG XEM" : (target.current ? "QUÂN ĐANG Ở ĐÂY" : (target.available ? "CÓ THỂ ĐI" : "CHƯA MỞ"));
                GUI.Label(new Rect(card.x + 4f, card.yMax - 46f, card.width - 8f, 17f), state, smallStyle);
                // An invisible button covers the card except its bottom 25 pixels, so the go
                // button underneath still gets clicks. A card click only changes the view for
                // multi-map targets.
                if (GUI.Button(new Rect(card.x, card.y, card.width, Mathf.Max(20f, card.height - 25f)),
                    new GUIContent("", "Click để xem / chuyển tới khu vực này"), GUIStyle.none))
                {
                    if (!target.isMultiMap) FocusAt(target.position, target.label);
                    else if (mm != null && mm.ViewRegionV469(target.destinationId, true))
                        RtsTopNotification.Show("ĐANG XEM • " + target.label, RtsNotificationType.Info, 1.5f);
                }
                // Go is enabled only when the target is available and not current. Multi-map
                // targets also need a passage controller with no transfer already pending.
                GUI.enabled = target.available && !target.current && (!target.isMultiMap || (mm != null && !mm.HasPendingTransferV465));
                if (GUI.Button(new Rect(card.x + 5f, card.yMax - 25f, card.width - 10f, 21f),
                    target.current ? RtsUiIconRegistry.ContentWithText(UiIconId.CenterCamera, "ĐANG Ở", "Quân đang ở khu vực này") : RtsUiIconRegistry.ContentWithText(UiIconId.Move, "ĐI", "Hành quân tới " + target.label), buttonStyle))
                {
                    if (!target.isMultiMap) FocusAt(target.position, target.label);
                    else if (mm != null && mm.QueueFastTravelSelectedArmyV464(target.destinationId))
                        RtsTopNotification.Show("HÀNH QUÂN • " + target.label, RtsNotificationType.Info, 2f);
                }
                GUI.enabled = true;
            }
        }

        /// <summary>
        /// Three equal sub-tab buttons above the body. multiMapQuickTabV151 keeps the choice across
        /// passes.
        /// </summary>
        void DrawMultiMapQuickTabsV151(Rect rect)
        {
            DrawCardBackground(rect);
            const float gap = 5f;
            float width = (rect.width - 20f - gap * 2f) / 3f;
            Rect cityTab = new Rect(rect.x + 10f, rect.y + 7f, width, 30f);
            Rect campTab = new Rect(cityTab.xMax + gap, rect.y + 7f, width, 30f);
            Rect passageTab = new Rect(campTab.xMax + gap, rect.y + 7f, width, 30f);
            if (GUI.Button(cityTab, RtsUiIconRegistry.ContentWithText(UiIconId.Capital, "THÀNH TRÌ", "Kinh Châu và các thành trì trong trận"), multiMapQuickTabV151 == 0 ? tabActiveStyle : tabStyle)) multiMapQuickTabV151 = 0;
            if (GUI.Button(campTab, RtsUiIconRegistry.ContentWithText(UiIconId.Captured, "DOANH TRẠI", "Căn cứ chính và 8 doanh trại CENTRAL"), multiMapQuickTabV151 == 1 ? tabActiveStyle : tabStyle)) multiMapQuickTabV151 = 1;
            if (GUI.Button(passageTab, RtsUiIconRegistry.ContentWithText(UiIconId.Passage, "ĐƯỜNG ĐI", "Đường di chuyển giữa các khu vực"), multiMapQuickTabV151 == 2 ? tabActiveStyle : tabStyle)) multiMapQuickTabV151 = 2;
            Rect body = new Rect(rect.x + 8f, rect.y + 42f, rect.width - 16f, rect.height - 50f);
            if (multiMapQuickTabV151 == 0) DrawFortressTabBodyV6(body);
            else if (multiMapQuickTabV151 == 1) DrawCapturedCampTabBodyV151(body);
            else DrawPassageMovementTabV151(body);
        }

        /// <summary>
        /// Left card shows the central castle and its gate state. Right card shows a grid of city
        /// buttons. Without a passage controller only a message is drawn.
        /// </summary>
        void DrawFortressTabBodyV6(Rect rect)
        {
            RtsMultiMapPassageController mm = RtsMultiMapPassageController.Instance;
            if (mm == null) { GUI.Label(rect, "Chưa có dữ liệu REAL MultiMap.", smallStyle); return; }
            const float gap = 6f;
            float kingWidth = Mathf.Clamp(rect.width * 0.30f, 126f, 190f);
            Rect kingRect = new Rect(rect.x, rect.y, kingWidth, rect.height);
            Rect cityRect = new Rect(kingRect.xMax + gap, rect.y, Mathf.Max(80f, rect.width - kingWidth - gap), rect.height);
            DrawCardBackground(kingRect);
            DrawCardBackground(cityRect);

            bool centralViewed = string.Equals(mm.ViewedRegionId, "central", StringComparison.OrdinalIgnoreCase);
            RtsCentralXiangyangCastleV1 king = RtsCentralXiangyangCastleV1.Instance;
            RtsCentralFieldCampControllerV75 camps = RtsCentralFieldCampControllerV75.Instance;
            int claimed = camps != null ? camps.OwnedCampCountV4 : 0;
            // The gate counts as open when the Jingzhou rule is off or when all 8 camps have an
            // owner, whoever owns them.
            bool victoryGateOpen = !RtsMatchSetup.JingzhouVictoryEnabled || claimed >= 8;
            float hp = king != null ? king.Health01 : 0f;
            GUI.Label(new Rect(kingRect.x + 7f, kingRect.y + 5f, kingRect.width - 14f, 18f), "KINH CHÂU • TƯƠNG DƯƠNG", cardTitleStyle);
            Color oldHp = GUI.color;
            GUI.color = victoryGateOpen ? new Color(0.95f, 0.68f, 0.16f, 1f) : new Color(0.35f, 0.78f, 1f, 1f);
            GUI.Label(new Rect(kingRect.x + 7f, kingRect.y + 25f, kingRect.width - 14f, 18f), victoryGateOpen ? "FINAL HIT ENABLED" : "BẢO HỘ • KHÔNG THỂ CÔNG KÍCH", smallStyle);
            GUI.color = oldHp;
            Rect hpRect = new Rect(kingRect.x + 7f, kingRect.y + 46f, kingRect.width - 14f, 8f);
            GUI.color = new Color(0.08f, 0.08f, 0.08f, 0.90f); GUI.DrawTexture(hpRect, Texture2D.whiteTexture);
            // The red fill is scaled by Health01. At 0.4 it covers 40% of the dark track. With no
            // castle, hp is 0 and only the track shows.
            GUI.color = new Color(0.82f, 0.18f, 0.14f, 1f); GUI.DrawTexture(new Rect(hpRect.x, hpRect.y, hpRect.width * hp, hpRect.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(kingRect.x + 7f, kingRect.y + 57f, kingRect.width - 14f, 18f), "HP " + (hp * 100f).ToString("0") + "% • DOANH TRẠI " + claimed + "/8", smallStyle);
            const float miniGap = 2f;
            float miniY = kingRect.y + 77f;
            // Eight segments with seven 2-pixel gaps. A 190-wide card gives (190 − 14 − 14) / 8 =
            // 20.25 pixels each.
            float miniWidth = (kingRect.width - 14f - miniGap * 7f) / 8f;
            for (int c = 0; c < 8; c++)
            {
                // Camp slots are numbered from 1, hence c + 1. A segment lights when the owner
                // code is anything other than "neutral". A missing controller reads as "neutral",
                // so every segment stays dark.
                bool ownedCamp = !string.Equals(camps != null ? camps.GetCampOwnerCodeV7(c + 1) : "neutral", "neutral", StringComparison.OrdinalIgnoreCase);
                Rect mini = new Rect(kingRect.x + 7f + c * (miniWidth + miniGap), miniY, miniWidth, 6f);
                Color oldMini = GUI.color;
                GUI.color = ownedCamp ? new Color(0.98f, 0.72f, 0.14f, 1f) : new Color(0.20f, 0.24f, 0.30f, 1f);
                GUI.DrawTexture(mini, Texture2D.whiteTexture);
                GUI.color = oldMini;
            }
            GUI.Label(new Rect(kingRect.x + 7f, kingRect.y + 87f, kingRect.width - 14f, 17f), victoryGateOpen ? "8/8 • BẢO HỘ ĐÃ PHÁ" : "PHONG TỎA • CHIẾM ĐỦ 8 TRẠI", smallStyle);
            string objective = king != null ? king.JingzhouObjectiveStatusV4 : "CENTRAL • mục tiêu chiến lược";
            GUI.Label(new Rect(kingRect.x + 7f, kingRect.y + 105f, kingRect.width - 14f, Mathf.Max(22f, kingRect.height - 136f)), objective, smallStyle);
            // The button is always drawn, but the && stops the view change when central is already
            // being viewed. The notification appears only if the view request succeeds.
            if (GUI.Button(new Rect(kingRect.x + 5f, kingRect.yMax - 27f, kingRect.width - 10f, 22f),
                RtsUiIconRegistry.ContentWithText(centralViewed ? UiIconId.Explored : UiIconId.CenterCamera, centralViewed ? "ĐANG XEM" : "XEM", "Xem battlefield Kinh Châu"), buttonStyle) && !centralViewed)
                if (mm.ViewRegionV469("central", true)) RtsTopNotification.Show("ĐANG XEM • KINH CHÂU", RtsNotificationType.Info, 1.6f);

            // Lists city regions only, up to the number of active faction slots clamped to 2–8.
            var cities = mm.Regions.Where(r => r != null && r.IsCity).Take(Mathf.Clamp(RtsMatchSetup.ActiveFactionSlots, 2, 8)).ToList();
            GUI.Label(new Rect(cityRect.x + 6f, cityRect.y + 4f, cityRect.width - 12f, 18f), "THÀNH TRÌ TRONG TRẬN • " + cities.Count, smallStyle);
            if (cities.Count == 0) return;
            const float itemGap = 4f;
            const float rowGap = 4f;
            // Cities fill a 4-column grid. Five cities need ceil(5 / 4) = 2 rows. Row height is
            // split from the space left and never drops below 31.
            int rows = Mathf.Max(1, Mathf.CeilToInt(cities.Count / 4f));
            float topY = cityRect.y + 24f;
            float itemWidth = (cityRect.width - itemGap * 2f - rowGap * 3f) / 4f;
            float itemHeight = Mathf.Max(31f, (cityRect.yMax - topY - itemGap - rowGap * (rows - 1)) / rows);
            for (int i = 0; i < cities.Count; i++)
            {
                int col = i % 4;
                int row = i / 4;
                RtsMultiMapPassageController.RegionState city = cities[i];
                Rect item = new Rect(cityRect.x + itemGap + col * (itemWidth + rowGap), topY + row * (itemHeight + rowGap), itemWidth, itemHeight);
                bool viewed = string.Equals(mm.ViewedRegionId, city.Id, StringComparison.OrdinalIgnoreCase);
                // "capital_player" always counts as the player's city, even when its PlayerOwned
                // flag is false.
                bool owned = city.PlayerOwned || string.Equals(city.Id, "capital_player", StringComparison.OrdinalIgnoreCase);
                string ownerText = owned ? "★ CỦA BẠN" : (city.EnemyOwned ? "ĐỐI THỦ" : "TRUNG LẬP");
                // Uses the region's own display name, falling back to a lookup by id that returns
                // the raw id when no name exists.
                string displayName = !string.IsNullOrEmpty(city.DisplayName) ? city.DisplayName : RegionDisplayNameV151(city.Id);
                Color oldColor = GUI.backgroundColor;
                GUI.backgroundColor = owned ? new Color(0.30f, 0.72f, 0.36f, 1f) : (city.EnemyOwned ? new Color(0.78f, 0.30f, 0.24f, 1f) : new Color(0.72f, 0.68f, 0.52f, 1f));
                if (GUI.Button(item, RtsUiIconRegistry.ContentWithText(owned ? UiIconId.Captured : UiIconId.City, displayName + "\n" + ownerText, "Click trái để xem thành trì này"), viewed ? tabActiveStyle : buttonStyle))
                    if (!viewed && mm.ViewRegionV469(city.Id, true)) RtsTopNotification.Show("ĐANG XEM • " + displayName, RtsNotificationType.Info, 1.6f);
                GUI.backgroundColor = oldColor;
            }
        }

        /// <summary>
        /// Left card views the player's home base. Right card shows the 8 central camps as a 2×4
        /// grid of buttons with capture or health bars.
        /// </summary>
        void DrawCapturedCampTabBodyV151(Rect rect)
        {
            RtsMultiMapPassageController mm = RtsMultiMapPassageController.Instance;
            RtsCentralFieldCampControllerV75 camps = RtsCentralFieldCampControllerV75.Instance;
            // Counts only the player's camps, used for the "TA" figure. The gate state below uses
            // OwnedCampCountV4, which counts camps held by any owner.
            int ownedCount = camps != null ? camps.PlayerOwnedCampCount : 0;
            const float gap = 6f;
            float homeWidth = Mathf.Clamp(rect.width * 0.235f, 92f, 150f);
            Rect homeRect = new Rect(rect.x, rect.y, homeWidth, rect.height);
            Rect campRect = new Rect(homeRect.xMax + gap, rect.y, Mathf.Max(80f, rect.width - homeWidth - gap), rect.height);
            DrawCardBackground(homeRect); DrawCardBackground(campRect);

            bool capitalViewed = mm != null && string.Equals(mm.ViewedRegionId, "capital_player", StringComparison.OrdinalIgnoreCase);
            GUI.Label(new Rect(homeRect.x + 5f, homeRect.y + 5f, homeRect.width - 10f, 18f), "CĂN CỨ CHÍNH", cardTitleStyle);
            // Shows the template name for city slot 0, the first player slot.
            GUI.Label(new Rect(homeRect.x + 5f, homeRect.y + 28f, homeRect.width - 10f, Mathf.Max(26f, homeRect.height - 62f)),
                "Thành khởi đầu của Player Slot 1\n" + RtsMapTemplateCatalogV4.Get(RtsMatchSetup.GetCityTemplateSlot(0)).displayName, smallStyle);
            if (GUI.Button(new Rect(homeRect.x + 5f, homeRect.yMax - 27f, homeRect.width - 10f, 22f),
                RtsUiIconRegistry.ContentWithText(capitalViewed ? UiIconId.Explored : UiIconId.Captured,
                    capitalViewed ? "ĐANG XEM" : "XEM", "Xem căn cứ chính"), buttonStyle) && mm != null && !capitalViewed)
                if (mm.ViewRegionV469("capital_player", true)) RtsTopNotification.Show("ĐANG XEM • CĂN CỨ CHÍNH", RtsNotificationType.Info, 1.6f);

            int ownedCampsV7 = camps != null ? camps.OwnedCampCountV4 : 0;
            GUI.Label(new Rect(campRect.x + 5f, campRect.y + 3f, campRect.width - 82f, 18f), "8 DOANH TRẠI CENTRAL • CÓ CHỦ " + ownedCampsV7 + "/8 • TA " + ownedCount, smallStyle);
            Color oldGateColor = GUI.color;
            GUI.color = ownedCampsV7 >= 8 ? new Color(1f, 0.68f, 0.12f, 1f) : new Color(0.35f, 0.80f, 1f, 1f);
            GUI.Label(new Rect(campRect.x + 5f, campRect.y + 20f, campRect.width - 82f, 16f), ownedCampsV7 >= 8 ? "VICTORY GATE • ĐÃ MỞ" : "VICTORY GATE • PHONG TỎA", smallStyle);
            GUI.color = oldGateColor;
            // Opens the recruitment window through the window manager by its "recruitment" key.
            if (GUI.Button(new Rect(campRect.xMax - 74f, campRect.y + 1f, 68f, 22f),
                RtsUiIconRegistry.ContentWithText(UiIconId.TrainUnit, "LÍNH +", "Mở bảng tuyển quân"), buttonStyle))
                RtsUiWindowManager.SetVisible("recruitment", true);

            const float miniGap = 3f;
            float miniStrip = 4f;
            float miniTop = campRect.y + 39f;
            // Two rows of camp tiles share the height below the header, with a floor of 30 pixels
            // per row.
            float miniHeight = Mathf.Max(30f, (campRect.yMax - miniTop - miniGap - miniStrip) / 2f);
            float miniWidth = (campRect.width - miniGap * 2f - miniStrip * 3f) / 4f;
            for (int slot = 1; slot <= 8; slot++)
            {
                int col = (slot - 1) % 4;
                int row = (slot - 1) / 4;
                Rect mini = new Rect(campRect.x + miniGap + col * (miniWidth + miniStrip), miniTop + row * (miniHeight + miniStrip), miniWidth, miniHeight);
                bool owned = camps != null && camps.IsPlayerCamp(slot);
                string ownerCode = camps != null ? camps.GetCampOwnerCodeV7(slot) : "neutral";
                // Any owner other than "neutral" passes this test, including the player. Player
                // camps are still labelled correctly because owned is checked first in each choice
                // below.
                bool enemyOwned = !string.Equals(ownerCode, "neutral", StringComparison.OrdinalIgnoreCase);
                string ownerText = owned ? "★ CỦA BẠN" : (enemyOwned ? FactionVisualRegistry.ShortName(ownerCode) : "TRUNG LẬP");
                float health = camps != null ? camps.GetCampHealth01(slot) : 0f;
                float capture = camps != null ? camps.GetCampCaptureProgressV10(slot) : 0f;
                float next = camps != null ? camps.GetCampNextPayoutSeconds(slot) : -1f;
                // The payout countdown is shown only for player camps with a non-negative timer,
                // rounded up to whole minutes: 61 seconds shows as 2.
                string economy = owned && next >= 0f ? " • +100/+100 " + Mathf.CeilToInt(next / 60f) + "p" : string.Empty;
                string action = camps != null ? camps.GetCampContextActionV10(slot) : "XEM";
                // Capture progress above 0.1% takes priority over the ownership wording, and is
                // shown as a percentage.
                string captureText = capture > 0.001f ? ("CHIẾM " + (capture * 100f).ToString("0") + "%") :
                    owned ? "ĐANG KIỂM SOÁT" : (enemyOwned ? "ĐỐI PHƯƠNG" : "CHƯA CÓ CHỦ");
                string text = "TRẠI " + slot + "  •  " + ownerText + "\n" + captureText + "  •  " + action +
                              "\nHP " + (health * 100f).ToString("0") + "%" + economy;
                Color oldBg = GUI.backgroundColor;
                GUI.backgroundColor = owned ? new Color(0.24f, 0.68f, 0.34f, 1f) :
                    (enemyOwned ? new Color(0.76f, 0.27f, 0.23f, 1f) : new Color(0.64f, 0.58f, 0.40f, 1f));
                // Clicking passes the slot to the camp controller's focus call. The tooltip says
                // this moves the view, not troops.
                if (GUI.Button(mini, RtsUiIconRegistry.ContentWithText(UiIconId.FriendlyCamp, text,
                    "VIEW ACTION • chuyển view sang CENTRAL rồi đưa camera tới đúng doanh trại; không ra lệnh hành quân"), buttonStyle) && camps != null)
                    camps.FocusCampV7(slot);
                GUI.backgroundColor = oldBg;
                Rect bar = new Rect(mini.x + 5f, mini.yMax - 6f, mini.width - 10f, 3f);
                GUI.color = new Color(0.05f, 0.05f, 0.05f, 0.90f); GUI.DrawTexture(bar, Texture2D.whiteTexture);
                GUI.color = capture > 0f ? new Color(0.96f, 0.72f, 0.12f, 1f) : new Color(0.25f, 0.88f, 0.36f, 1f);
                // The thin bar shows capture progress while a capture is running and camp health
                // otherwise.
                GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * (capture > 0f ? capture : health), bar.height), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
        }

        /// <summary>
        /// Lists enabled passages that start in the viewed region, sorted by destination and then
        /// id so the rows keep a stable order between passes.
        /// </summary>
        void DrawPassageMovementTabV151(Rect rect)
        {
            RtsMultiMapPassageController mm = RtsMultiMapPassageController.Instance;
            if (mm == null) { GUI.Label(rect, "Chưa có hệ thống lối thông MultiMap.", smallStyle); return; }
            string viewed = mm.ViewedRegionId;
            var passages = mm.Passages.Where(p => p != null && p.Enabled && string.Equals(p.FromRegion, viewed, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.ToRegion).ThenBy(p => p.Id).ToList();
            GUI.Label(new Rect(rect.x + 3f, rect.y, rect.width - 6f, 19f), "Lối thông trên map: " + RegionDisplayNameV151(viewed) + " • " + passages.Count + " lối", smallStyle);
            if (passages.Count == 0) { GUI.Label(new Rect(rect.x + 3f, rect.y + 24f, rect.width - 6f, 40f), "Map này chưa có lối thông đang hoạt động.", smallStyle); return; }
            float listTop = rect.y + 22f;
            Rect viewport = new Rect(rect.x, listTop, rect.width, Mathf.Max(40f, rect.yMax - listTop - 23f));
            const float rowHeight = 32f;
            // Content height is 35 pixels per row (32 plus a 3-pixel gap). Width leaves 18 pixels
            // for the vertical scrollbar, with a minimum of 100.
            Rect content = new Rect(0f, 0f, Mathf.Max(100f, viewport.width - 18f), passages.Count * (rowHeight + 3f));
            passageScrollV151 = GUI.BeginScrollView(viewport, passageScrollV151, content);
            for (int i = 0; i < passages.Count; i++)
            {
                RtsMultiMapPassageController.PassageState passage = passages[i];
                string destination = RegionDisplayNameV151(passage.ToRegion);
                Rect row = new Rect(0f, i * (rowHeight + 3f), content.width, rowHeight);
                float viewWidth = Mathf.Clamp(row.width * 0.28f, 54f, 82f);
                Rect moveRect = new Rect(row.x, row.y, row.width - viewWidth - 4f, row.height);
                Rect viewRect = new Rect(moveRect.xMax + 4f, row.y, viewWidth, row.height);
                string tooltip = "Đến " + destination + ". Nhấn để đưa đội/lính đang chọn tới lối thông này.";
                GUIContent moveContent = RtsUiIconRegistry.ContentWithText(UiIconId.Passage, destination + " • " + passage.Kind, tooltip);
                if (GUI.Button(moveRect, moveContent, buttonStyle))
                {
                    // With units selected, it orders them to the passage and reports success or
                    // failure. With nothing selected, it only centers the camera on the gate and
                    // asks the player to select troops.
                    if (selection != null && selection.SelectedCount > 0)
                    {
                        bool ok = mm.MoveSelectedArmyToPassageV474(passage.Id);
                        RtsTopNotification.Show(ok ? "ĐI LỐI THÔNG • " + destination : "Không thể ra lệnh tới lối thông này", ok ? RtsNotificationType.Info : RtsNotificationType.Warning, 2f);
                    }
                    else { cameraController?.FocusAt(mm.GetPresentationGate(passage)); RtsTopNotification.Show("LỐI THÔNG → " + destination + " • hãy chọn quân để di chuyển", RtsNotificationType.Info, 2f); }
                }
                // Viewing the destination region is a separate button, and it is skipped when that
                // region is already being viewed.
                bool isViewed = string.Equals(mm.ViewedRegionId, passage.ToRegion, StringComparison.OrdinalIgnoreCase);
                if (GUI.Button(viewRect, RtsUiIconRegistry.ContentWithText(isViewed ? UiIconId.Explored : UiIconId.CenterCamera, isViewed ? "ĐANG XEM" : "XEM", "Chuyển battlefield đang xem tới " + destination), buttonStyle) && !isViewed)
                    if (mm.ViewRegionV469(passage.ToRegion, true)) RtsTopNotification.Show("ĐANG XEM • " + destination, RtsNotificationType.Info, 1.6f);
            }
            GUI.EndScrollView();
            // After the scroll view closes, the tooltip of any hovered row is shown in the footer
            // line, since the rows have no other room for it.
            if (!string.IsNullOrEmpty(GUI.tooltip)) GUI.Label(new Rect(rect.x + 3f, rect.yMax - 20f, rect.width - 6f, 18f), GUI.tooltip, smallStyle);
        }

        /// <summary>
        /// Returns the region's display name, or the id itself when there is no controller, no
        /// matching region or an empty name.
        /// </summary>
        string RegionDisplayNameV151(string regionId)
        {
            RtsMultiMapPassageController mm = RtsMultiMapPassageController.Instance;
            RtsMultiMapPassageController.RegionState state = mm != null ? mm.Regions.FirstOrDefault(r => r != null && string.Equals(r.Id, regionId, StringComparison.OrdinalIgnoreCase)) : null;
            return state == null || string.IsNullOrEmpty(state.DisplayName) ? regionId : state.DisplayName;
        }

        void DrawCapturedCampManagementV124(Rect rect)
        {
            DrawCardBackground(rect);
            RtsCentralFieldCampControllerV75 camps = RtsCentralFieldCampControllerV75.Instance;
            int owned = camps != null ? camps.PlayerOwnedCampCount : 0;
            GUI.Label(new Rect(rect.x + 10f, rect.y + 7f, rect.width - 20f, 21f), "DOANH TRẠI ĐÃ CHIẾM  •  " + owned + "/8", cardTitleStyle);
            GUI.Label(new Rect(rect.x + 10f, rect.y + 28f, rect.width - 76f, 18f), "Mở bản đồ bằng M  •  +100 Vàng +100 Bạc / 5 phút", smallStyle);
            if (GUI.Button(new Rect(rect.xMax - 82f, rect.y + 20f, 72f, 30f), RtsUiIconRegistry.Content(UiIconId.TrainUnit, "Mở bảng tuyển quân", "LÍNH +"), buttonStyle))
            {
                RtsUiWindowManager.SetVisible("recruitment", true);
            }

            const float gap = 9f;
            const float stripHeight = 5f;
            float top = rect.y + 50f;
            float miniHeight = Mathf.Max(46f, rect.yMax - top - 8f);
            float singleRowHeight = Mathf.Min(54f, (miniHeight - stripHeight) / 2f);
            float width = (rect.width - gap * 2f - stripHeight * 3f) / 4f;
            for (int slot = 1; slot <= 8; slot++)
            {
                int col = (slot - 1) % 4;
                int row = (slot - 1) / 4;
                Rect mini = new Rect(rect.x + gap + col * (width + stripHeight), top + row * (singleRowHeight + stripHeight), width, singleRowHeight);
                bool player = camps != null && camps.IsPlayerCamp(slot);
                GUI.color = player ? new Color(0.18f, 0.48f, 0.22f, 0.98f) : new Color(0.08f, 0.08f, 0.08f, 0.82f);
                GUI.DrawTexture(mini, Texture2D.whiteTexture);
                GUI.color = Color.white;
                if (!player)
                {
                    GUI.Label(new Rect(mini.x + 4f, mini.y + 4f, mini.width - 8f, mini.height - 8f), "TRẠI " + slot + "\n—", smallStyle);
                }
                else
                {
                    float health = camps.GetCampHealth01(slot);
                    float next = camps.GetCampNextPayoutSeconds(slot);
                    string timer = next < 0f ? "—" : Mathf.CeilToInt(next / 60f) + "p";
                    if (GUI.Button(mini, RtsUiIconRegistry.ContentWithText(UiIconId.FriendlyCamp, "TRẠI " + slot + "\nHP " + (health * 100f).ToString("0") + "% • Thu " + timer,
                        "Đưa camera tới doanh trại đã chiếm"), buttonStyle))
                    {
                        camps.FocusPlayerCamp(slot);
                    }
                }
            }
        }

        /// <summary>
        /// Counts are re-scanned each pass over active units only. Combat units are the player's
        /// live units that cannot gather.
        /// </summary>
        void DrawArmyTab(Rect rect)
        {
            DrawCardBackground(rect);
            GUI.Label(new Rect(rect.x + 14f, rect.y + 10f, 360f, 25f), "QUÂN ĐỘI", titleStyle);
            int total = FindObjectsByType<RtsUnit>().Count(u => u != null && u.IsAlive && u.Team == RtsTeam.Player);
            int military = FindObjectsByType<RtsUnit>().Count(u => u != null && u.IsAlive && u.Team == RtsTeam.Player && !u.CanGather);
            GUI.Label(new Rect(rect.x + 14f, rect.y + 42f, 420f, 60f), "Tổng quân: " + total + "   •   Quân chiến đấu: " + military +
                "\nĐang chọn: " + (selection != null ? selection.SelectedCount : 0) + "   •   " + (selection != null ? selection.SelectedRole : "-"), textStyle);

            float x = rect.x + 14f;
            float y = rect.y + 110f;
            string[] labels = { "TẬP HỢP", "TIẾN CÔNG", "PHÒNG THỦ", "GIỮ VỊ TRÍ", "KHÔNG ĐÁNH" };
            UiIconId[] icons = { UiIconId.SelectAll, UiIconId.Attack, UiIconId.Defense, UiIconId.HoldPosition, UiIconId.Stop };
            string[] tips = { "Chọn toàn bộ quân chiến đấu", "Đặt thế chiến đấu chủ động", "Đặt thế phòng thủ", "Giữ nguyên vị trí", "Không chủ động tấn công" };
            // Button i maps to: 0 select all combat units, 1 aggressive, 2 defensive, 3 hold
            // ground, 4 no attack. Buttons are 118 wide and placed every 126 pixels.
            for (int i = 0; i < labels.Length; i++)
            {
                if (GUI.Button(new Rect(x + i * 126f, y, 118f, 38f), RtsUiIconRegistry.ContentWithText(icons[i], labels[i], tips[i]), buttonStyle))
                {
                    if (i == 0) SelectAllMilitary();
                    else SetSelectedStance(i == 1 ? RtsCombatStance.Aggressive : (i == 2 ? RtsCombatStance.Defensive : (i == 3 ? RtsCombatStance.HoldGround : RtsCombatStance.NoAttack)));
                }
            }

            // Opens the separate army center instead of changing this panel.
            if (GUI.Button(new Rect(rect.xMax - 180f, rect.y + 12f, 164f, 32f),
                RtsUiIconRegistry.ContentWithText(UiIconId.SelectAll, "XEM QUÂN ĐỘI", "Mở Trung tâm Quân đội độc lập trên Bottom Panel"), buttonStyle))
                RtsBottomCommandCentersV35.Open(RtsBottomCommandCentersV35.CenterMode.Army);
            GUI.Label(new Rect(rect.x + 14f, y + 49f, rect.width - 28f, 60f),
                "Các chức năng xây nhà không còn chiếm chỗ trong thanh quân đội. XEM QUÂN ĐỘI mở bảng quản trị độc lập, không thay card chiến trường.", smallStyle);
        }

        /// <summary>
        /// Shows the player's resources and population, or a placeholder when there is no economy.
        /// Auto-build and auto-production toggles appear only when a strategic map controller was
        /// found.
        /// </summary>
        void DrawEconomyTab(Rect rect)
        {
            DrawCardBackground(rect);
            GUI.Label(new Rect(rect.x + 14f, rect.y + 10f, 360f, 25f), "KINH TẾ", titleStyle);
            string resources = economy == null ? "Chưa có dữ liệu" :
                "LƯƠNG " + economy.Food + "   GỖ " + economy.Wood + "   VÀNG " + economy.Gold +
                "   ĐÁ " + economy.Stone + "   SẮT " + economy.Iron + "   DƯỢC " + economy.Herbs +
                "\nDÂN SỐ " + economy.Population + "/" + economy.PopulationCapacity;
            GUI.Label(new Rect(rect.x + 14f, rect.y + 43f, rect.width - 28f, 55f), resources, textStyle);
            if (GUI.Button(new Rect(rect.xMax - 180f, rect.y + 12f, 164f, 32f),
                RtsUiIconRegistry.ContentWithText(UiIconId.ResourceAmount, "XEM KINH TẾ", "Mở Trung tâm Kinh tế độc lập trên Bottom Panel"), buttonStyle))
                RtsBottomCommandCentersV35.Open(RtsBottomCommandCentersV35.CenterMode.Economy);

            if (strategy != null)
            {
                if (GUI.Button(new Rect(rect.x + 14f, rect.y + 112f, 190f, 38f),
                    RtsUiIconRegistry.ContentWithText(UiIconId.Build, "AUTO XÂY: " + (strategy.AutoBuildEnabled ? "BẬT" : "TẮT"), "Bật/tắt tự động xây dựng"), buttonStyle))
                    strategy.ToggleAutoBuild();
                if (GUI.Button(new Rect(rect.x + 214f, rect.y + 112f, 210f, 38f),
                    RtsUiIconRegistry.ContentWithText(UiIconId.TrainUnit, "AUTO SẢN XUẤT: " + (strategy.AutoProductionEnabled ? "BẬT" : "TẮT"), "Bật/tắt tự động sản xuất quân"), buttonStyle))
                    strategy.ToggleAutoProduction();
                GUI.Label(new Rect(rect.x + 14f, rect.y + 160f, rect.width - 28f, 60f), "Nhân công F/W/G: " + strategy.AutoFoodWorkers + "/" + strategy.AutoWoodWorkers + "/" + strategy.AutoGoldWorkers + "   •   Nhà ở: " + strategy.HousingStatus + "   •   Hạ tầng: " + strategy.InfrastructureStatus, smallStyle);
            }
        }

        /// <summary>
        /// Three boxes: town on the left, an 8-card catalog in the middle, details on the right.
        /// With content 1884 wide: left 376.8 → 300, middle 0.55 × 1884 = 1036.2, and right gets
        /// 1884 − 300 − 1036.2 − 14 = 533.8.
        /// </summary>
        void DrawBuildingTab(Rect rect)
        {
            const float gap = 7f;
            float leftWidth = Mathf.Clamp(rect.width * 0.20f, 220f, 300f);
            float detailWidth = Mathf.Clamp(rect.width * 0.55f, 520f, rect.width * 0.60f);
            float catalogWidth = Mathf.Max(250f, rect.width - leftWidth - detailWidth - gap * 2f);

            Rect leftRect = new Rect(rect.x, rect.y, leftWidth, rect.height);
            Rect catalogRect = new Rect(leftRect.xMax + gap, rect.y, detailWidth, rect.height);
            Rect infoRect = new Rect(catalogRect.xMax + gap, rect.y, catalogWidth, rect.height);

            DrawCardBackground(leftRect);
            DrawCardBackground(catalogRect);
            DrawCardBackground(infoRect);

            DrawBuildingTownBoxV33(leftRect);
            DrawBuildingCatalogBoxV33(catalogRect);
            DrawBuildingDetailBoxV33(infoRect);
        }

        void DrawBuildingTownBoxV33(Rect box)
        {
            RtsBuilding tc = FindPlayerTownCenter();
            GUI.Label(new Rect(box.x + 8f, box.y + 5f, box.width - 16f, 20f), new GUIContent("Ô 1 • THÀNH CHÍNH", "Thông tin Thành Chính và các thao tác nhanh"), cardTitleStyle);

            Rect image = new Rect(box.x + 8f, box.y + 28f, box.width - 16f, Mathf.Clamp(box.height * 0.43f, 76f, 112f));
            DrawBuildingImage(image, RtsBuildingType.TownCenter);
            // An empty label over the image adds a hover tooltip without drawing anything.
            GUI.Label(image, new GUIContent("", "Hình Thành Chính • trung tâm quản lý và sản xuất cơ bản"), GUIStyle.none);
            string status = tc != null
                ? "HP " + Mathf.CeilToInt(tc.Health) + "/" + Mathf.CeilToInt(tc.MaxHealth) + " • Cấp " + tc.UpgradeLevel
                : "Chưa có dữ liệu Thành Chính";
            GUI.Label(new Rect(box.x + 8f, image.yMax + 4f, box.width - 16f, 34f), new GUIContent(status, "HP hiện tại / HP tối đa • cấp nâng cấp Thành Chính"), smallStyle);

            float y = image.yMax + 42f;
            if (GUI.Button(new Rect(box.x + 8f, y, box.width - 16f, 28f), RtsUiIconRegistry.ContentWithText(UiIconId.Build, "MỞ BẢNG XÂY", "Mở bảng xây dựng chuyên dụng • phím B"), buttonStyle))
                WorkerBuildMenuOverlay.TryOpenFromHud();
            y += 32f;

            // The return-to-capital button is disabled while no town center is found.
            GUI.enabled = tc != null;
            if (GUI.Button(new Rect(box.x + 8f, y, box.width - 16f, 28f), RtsUiIconRegistry.ContentWithText(UiIconId.HomeCapital, "VỀ THÀNH", "Đưa camera về Thành Chính"), buttonStyle))
                ReturnViewToCapitalV151();
            GUI.enabled = true;
            GUI.Label(new Rect(box.x + 8f, y + 34f, box.width - 16f, Mathf.Max(32f, box.yMax - y - 42f)),
                new GUIContent("Chọn công trình ở Ô 2 để xem mô tả, chỉ số, cấp nâng cấp và điều kiện mở khóa ở Ô 3.", "Ô 2 hỗ trợ phân trang khi danh sách công trình dài"), smallStyle);
        }

        /// <summary>
        /// Page count rounds up and is at least 1. The stored page is clamped each draw, so an
        /// out-of-range value shows the nearest valid page.
        /// </summary>
        void DrawBuildingCatalogBoxV33(Rect box)
        {
            int pageCount = Mathf.Max(1, Mathf.CeilToInt(BuildingCatalogTypesV33.Length / (float)BuildingsPerPageV33));
            buildingCatalogPageV33 = Mathf.Clamp(buildingCatalogPageV33, 0, pageCount - 1);
            GUI.Label(new Rect(box.x + 8f, box.y + 5f, box.width - 150f, 20f), new GUIContent("Ô 2 • CÔNG TRÌNH XÂY ĐƯỢC • " + BuildingCatalogTypesV33.Length + " LOẠI", "Click một công trình để xem chi tiết ở Ô 3"), cardTitleStyle);

            Rect prev = new Rect(box.xMax - 136f, box.y + 4f, 28f, 22f);
            Rect page = new Rect(box.xMax - 104f, box.y + 4f, 68f, 22f);
            Rect next = new Rect(box.xMax - 32f, box.y + 4f, 28f, 22f);
            // Previous is disabled on the first page and next on the last. GUI.enabled is reset
            // after each so the page label draws normally.
            GUI.enabled = buildingCatalogPageV33 > 0;
            if (GUI.Button(prev, new GUIContent("◀", "Trang công trình trước"), buttonStyle)) buildingCatalogPageV33--;
            GUI.enabled = true;
            GUI.Label(page, (buildingCatalogPageV33 + 1) + "/" + pageCount, centerStyle);
            GUI.enabled = buildingCatalogPageV33 < pageCount - 1;
            if (GUI.Button(next, new GUIContent("▶", "Trang công trình sau"), buttonStyle)) buildingCatalogPageV33++;
            GUI.enabled = true;

            // Page index 2 gives start 16 and end min(21, 24) = 21, so the last page shows 5
            // cards.
            int start = buildingCatalogPageV33 * BuildingsPerPageV33;
            int end = Mathf.Min(BuildingCatalogTypesV33.Length, start + BuildingsPerPageV33);
            const float itemGap = 5f;
            float top = box.y + 31f;
            const int maxRows = 2;
            float visibleHeight = box.height - 36f;
            float itemWidth = (box.width - 16f - itemGap * 3f) / 4f;
            // Cards form 4 columns and 2 rows inside the box, separated by 5-pixel gaps.
            float itemHeight = (visibleHeight - itemGap * (maxRows - 1)) / maxRows;

            for (int index = start; index < end; index++)
            {
                int local = index - start;
                int row = local / 4;
                int col = local % 4;
                Rect item = new Rect(box.x + 8f + col * (itemWidth + itemGap), top + row * (itemHeight + itemGap), itemWidth, itemHeight);
                RtsBuildingType type = BuildingCatalogTypesV33[index];
                bool canBegin = buildings != null && buildings.CanBeginBuilding(type);
                string hint = buildings != null ? buildings.GetConstructionHint(type) : "BuildingPlacement chưa sẵn sàng";
                // The hint text decides whether a blocked building is shown as not yet unlocked or
                // as short of resources.
                bool structuralLock = IsStructuralBuildingLockV33(hint);
                bool selected = type == selectedBuildingCatalogTypeV33;

                Color oldBg = GUI.backgroundColor;
                Color oldColor = GUI.color;
                // Background priority: the selected card is gold, a buildable card green, anything
                // else grey.
                GUI.backgroundColor = selected ? new Color(0.82f, 0.58f, 0.16f, 1f) : (canBegin ? new Color(0.28f, 0.50f, 0.27f, 1f) : new Color(0.13f, 0.13f, 0.13f, 1f));
                GUI.Box(item, GUIContent.none, panelStyle);
                GUI.backgroundColor = oldBg;

                Rect img = new Rect(item.x + 5f, item.y + 5f, item.width - 10f, Mathf.Max(36f, item.height - 48f));
                GUI.color = canBegin || selected ? Color.white : new Color(0.34f, 0.34f, 0.34f, 1f);
                DrawBuildingImage(img, type);
                GUI.color = oldColor;

                BuildingTypeDataRecord data = ThreeKingdomsGameData.GetBuildingType(type);
                string name = data != null && !string.IsNullOrWhiteSpace(data.name) ? data.name : FriendlyBuildingNameV33(type);
                // Any blocked type whose hint does not match a structural phrase is labelled as
                // short of resources.
                string state = canBegin ? "SẴN SÀNG" : (structuralLock ? "CHƯA KÍCH HOẠT" : "THIẾU TÀI NGUYÊN");
                string tip = name + " • " + (buildings != null ? buildings.GetConstructionCostLabel(type) : "") + "\n" + state + " • " + hint + "\nClick để xem chi tiết ở Ô 3";
                GUI.Label(new Rect(item.x + 4f, item.yMax - 42f, item.width - 8f, 18f), new GUIContent(name, tip), smallStyle);
                Color oldText = GUI.color;
                GUI.color = canBegin ? new Color(0.68f, 1f, 0.65f) : new Color(0.52f, 0.52f, 0.52f);
                GUI.Label(new Rect(item.x + 4f, item.yMax - 24f, item.width - 8f, 18f), new GUIContent(state, tip), smallStyle);
                GUI.color = oldText;
                // An invisible button over the whole card selects the type for the detail box. It
                // does not start construction.
                if (GUI.Button(item, new GUIContent("", tip), GUIStyle.none))
                    selectedBuildingCatalogTypeV33 = type;
            }
        }

        /// <summary>
        /// Shows the selected catalog type's image, state, stats and purpose, with buttons to
        /// browse owned copies or open the build overlay.
        /// </summary>
        void DrawBuildingDetailBoxV33(Rect box)
        {
            RtsBuildingType type = selectedBuildingCatalogTypeV33;
            BuildingTypeDataRecord data = ThreeKingdomsGameData.GetBuildingType(type);
            string hint = buildings != null ? buildings.GetConstructionHint(type) : "BuildingPlacement chưa sẵn sàng";
            bool canBegin = buildings != null && buildings.CanBeginBuilding(type);
            bool structuralLock = IsStructuralBuildingLockV33(hint);
            string name = data != null && !string.IsNullOrWhiteSpace(data.name) ? data.name : FriendlyBuildingNameV33(type);

            GUI.Label(new Rect(box.x + 8f, box.y + 5f, box.width - 16f, 20f), new GUIContent("Ô 3 • CHI TIẾT", "Thông tin canonical, trạng thái mở khóa và nâng cấp hiện có"), cardTitleStyle);
            Rect image = new Rect(box.x + 8f, box.y + 29f, Mathf.Min(104f, box.width * 0.38f), 82f);
            DrawBuildingImage(image, type);
            GUI.Label(image, new GUIContent("", name + " • hình minh họa công trình"), GUIStyle.none);
            float x = image.xMax + 7f;
            GUI.Label(new Rect(x, image.y, box.xMax - x - 7f, 38f), new GUIContent(name, name), centerStyle);
            string stateText = canBegin ? "SẴN SÀNG XÂY" : (structuralLock ? "CHƯA KÍCH HOẠT" : "THIẾU TÀI NGUYÊN");
            GUI.Label(new Rect(x, image.y + 41f, box.xMax - x - 7f, 36f), new GUIContent(stateText, hint), smallStyle);

            // Inactive objects are included, so buildings in unloaded battlefields still count as
            // built.
            int built = FindObjectsByType<RtsBuilding>(FindObjectsInactive.Include)
                .Count(b => b != null && b.IsAlive && b.Team == RtsTeam.Player && b.Type == type);
            // DefaultIfEmpty(0) makes the highest upgrade level read 0 instead of throwing when
            // the player owns none of this type.
            int selectedMax = FindObjectsByType<RtsBuilding>(FindObjectsInactive.Include)
                .Where(b => b != null && b.IsAlive && b.Team == RtsTeam.Player && b.Type == type)
                .Select(b => b.UpgradeLevel).DefaultIfEmpty(0).Max();
            float baseHealth = data != null ? data.baseHealth : 0f;
            // A required age of 0 or less in the data falls back to the fixed table in
            // RequiredAgeFallbackV33.
            int requiredAge = data != null && data.requiredAge > 0 ? data.requiredAge : RequiredAgeFallbackV33(type);
            string cost = buildings != null ? buildings.GetConstructionCostLabel(type) : "-";
            string purpose = data != null && !string.IsNullOrWhiteSpace(data.description) ? data.description : BuildingPurposeFallbackV33(type);
            string stats = "HP cơ bản: " + baseHealth.ToString("0") + "\n" +
                           "Yêu cầu đời: " + RomanV33(requiredAge) + "\n" +
                           "Chi phí: " + cost + "\n" +
                           "Đã xây: " + built + " • Cấp cao nhất: " + selectedMax + "\n" +
                           "Trạng thái: " + stateText + "\n" +
                           "Điều kiện: " + hint;
            float y = image.yMax + 6f;
            GUI.Label(new Rect(box.x + 8f, y, box.width - 16f, 82f), new GUIContent(stats, "Chỉ số và điều kiện hiện tại của " + name), smallStyle);
            y += 84f;
            GUI.Label(new Rect(box.x + 8f, y, box.width - 16f, Mathf.Max(34f, box.yMax - y - 44f)), new GUIContent(purpose, "Công dụng của " + name), textStyle);

            const float bottomGap = 5f;
            float half = (box.width - 16f - bottomGap) * 0.5f;
            Rect viewOwned = new Rect(box.x + 8f, box.yMax - 36f, half, 28f);
            Rect craft = new Rect(viewOwned.xMax + bottomGap, box.yMax - 36f, half, 28f);

            int ownedCount = FindObjectsByType<RtsBuilding>(FindObjectsInactive.Include)
                .Count(b => b != null && b.IsAlive && b.Team == RtsTeam.Player && b.Type == type);
            // "XEM" is enabled only when at least one live player building of this type exists. It
            // opens the building browser for that type.
            GUI.enabled = ownedCount > 0;
            if (GUI.Button(viewOwned, RtsUiIconRegistry.ContentWithText(UiIconId.CenterCamera, "XEM", ownedCount > 0 ? "Mở PanelAB • có " + ownedCount + " công trình " + name : "Bạn chưa sở hữu công trình loại này"), buttonStyle))
                RtsBuildingBrowserPanelV34.Open(type);
            GUI.enabled = true;

            GUI.enabled = canBegin;
            // The build button opens the general worker build overlay. It does not start placing
            // this specific type.
            if (GUI.Button(craft, RtsUiIconRegistry.ContentWithText(canBegin ? UiIconId.Build : UiIconId.Disabled, canBegin ? "XÂY" : "CHƯA THỂ XÂY", canBegin ? "Bắt đầu đặt " + name : "Không thể xây lúc này • " + hint), buttonStyle))
                WorkerBuildMenuOverlay.TryOpenFromHud();
            GUI.enabled = true;
        }

        /// <summary>
        /// Lowercases the hint and looks for fixed phrases that describe unlock, prerequisite or
        /// limit conditions. A null or blank hint returns false.
        /// </summary>
        static bool IsStructuralBuildingLockV33(string hint)
        {
            if (string.IsNullOrWhiteSpace(hint)) return false;
            string lower = hint.ToLowerInvariant();
            return lower.Contains("mở ở") || lower.Contains("cần xây") || lower.Contains("chỉ được xây") ||
                   lower.Contains("chỉ được có") || lower.Contains("nông dân") || lower.Contains("chưa sẵn sàng");
        }

        /// <summary>
        /// Used when the data gives no age. Recruitment hall, gate and household office need age 2.
        /// Siege workshop, armory and extension center need 3. Wonder needs 4. Everything else
        /// needs 1.
        /// </summary>
        static int RequiredAgeFallbackV33(RtsBuildingType type)
        {
            if (type == RtsBuildingType.RecruitmentHall || type == RtsBuildingType.Gate || type == RtsBuildingType.HouseholdOffice) return 2;
            if (type == RtsBuildingType.SiegeWorkshop || type == RtsBuildingType.Armory || type == RtsBuildingType.AgriculturalExtensionCenter) return 3;
            if (type == RtsBuildingType.Wonder) return 4;
            return 1;
        }

        /// <summary>
        /// Values of 4 and above give "IV", while 0, 1 and negative values give "I".
        /// </summary>
        static string RomanV33(int value)
        {
            if (value >= 4) return "IV";
            switch (value)
            {
                case 2: return "II";
                case 3: return "III";
                default: return "I";
            }
        }

        /// <summary>
        /// Names used when the data record has no name. Unlisted types show their enum name in
        /// upper case.
        /// </summary>
        static string FriendlyBuildingNameV33(RtsBuildingType type)
        {
            switch (type)
            {
                case RtsBuildingType.House: return "NHÀ DÂN";
                case RtsBuildingType.Farm: return "NÔNG TRẠI";
                case RtsBuildingType.Barracks: return "TRẠI LÍNH";
                case RtsBuildingType.WatchTower: return "THÁP CANH";
                case RtsBuildingType.Stable: return "CHUỒNG NGỰA";
                case RtsBuildingType.Market: return "CHỢ";
                case RtsBuildingType.Blacksmith: return "LÒ RÈN";
                case RtsBuildingType.Granary: return "KHO LƯƠNG";
                case RtsBuildingType.LumberCamp: return "TRẠI GỖ";
                case RtsBuildingType.MiningCamp: return "TRẠI MỎ";
                case RtsBuildingType.Temple: return "THÁI HỌC";
                case RtsBuildingType.SiegeWorkshop: return "XƯỞNG CÔNG THÀNH";
                case RtsBuildingType.RecruitmentHall: return "CHIÊU HIỀN QUÁN";
                case RtsBuildingType.HouseholdOffice: return "HỘ TÀO";
                case RtsBuildingType.Armory: return "QUÂN KHÍ";
                case RtsBuildingType.Cooperative: return "HỢP TÁC XÃ";
                case RtsBuildingType.AgriculturalExtensionCenter: return "KHUYẾN NÔNG TRANG";
                case RtsBuildingType.Wall: return "TƯỜNG";
                case RtsBuildingType.Gate: return "CỔNG";
                case RtsBuildingType.Wonder: return "ĐẠI KỲ QUAN";
                case RtsBuildingType.Harbor: return "BẾN CẢNG";
                default: return type.ToString().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Descriptions used when the data record has none. Unlisted types get a generic line.
        /// </summary>
        static string BuildingPurposeFallbackV33(RtsBuildingType type)
        {
            switch (type)
            {
                case RtsBuildingType.House: return "Tăng sức chứa dân số và hỗ trợ phát triển khu dân cư.";
                case RtsBuildingType.Farm: return "Nguồn sản xuất lương thực ổn định cho nền kinh tế.";
                case RtsBuildingType.Barracks: return "Huấn luyện các đơn vị bộ binh cơ bản.";
                case RtsBuildingType.WatchTower: return "Quan sát và phòng thủ khu vực bằng hỏa lực tầm xa.";
                case RtsBuildingType.Stable: return "Huấn luyện các đơn vị kỵ binh.";
                case RtsBuildingType.Market: return "Trung tâm kinh tế và trao đổi tài nguyên.";
                case RtsBuildingType.Blacksmith: return "Nâng cấp trang bị, công kích và phòng thủ.";
                case RtsBuildingType.Granary: return "Hỗ trợ lưu trữ và chuỗi sản xuất lương thực.";
                case RtsBuildingType.LumberCamp: return "Hỗ trợ khai thác và tiếp nhận gỗ.";
                case RtsBuildingType.MiningCamp: return "Hỗ trợ khai thác các loại khoáng sản.";
                case RtsBuildingType.Temple: return "Công trình học thuật/tinh thần và mở các khả năng đặc biệt.";
                case RtsBuildingType.SiegeWorkshop: return "Sản xuất khí giới và đơn vị công thành.";
                case RtsBuildingType.RecruitmentHall: return "Chiêu mộ nhân vật và lực lượng đặc biệt.";
                case RtsBuildingType.HouseholdOffice: return "Cơ quan quản lý dân hộ và hành chính.";
                case RtsBuildingType.Armory: return "Kho quân khí và hỗ trợ trang bị quân đội.";
                case RtsBuildingType.Cooperative: return "Trung tâm hợp tác sản xuất nông nghiệp.";
                case RtsBuildingType.AgriculturalExtensionCenter: return "Công trình nâng cao cho chuỗi công nghệ nông nghiệp.";
                case RtsBuildingType.Wall: return "Công sự phòng thủ ngăn chặn tiếp cận trực tiếp.";
                case RtsBuildingType.Gate: return "Cổng kiểm soát lối ra vào tuyến tường.";
                case RtsBuildingType.Wonder: return "Đại công trình cấp cao, yêu cầu phát triển cuối thời đại.";
                case RtsBuildingType.Harbor: return "Cơ sở ven nước phục vụ hoạt động hải quân và vận tải thủy.";
                default: return "Công trình chức năng trong hệ thống căn cứ.";
            }
        }

        /// <summary>
        /// Shows research levels and the current age, adding the next age while the level is below
        /// 4. Research buttons require a technology controller, and the age button requires an age
        /// controller.
        /// </summary>
        void DrawTechnologyTab(Rect rect)
        {
            DrawCardBackground(rect);
            GUI.Label(new Rect(rect.x + 14f, rect.y + 10f, 360f, 25f), "CÔNG NGHỆ", titleStyle);
            GUI.Label(new Rect(rect.x + 14f, rect.y + 45f, 520f, 54f), technology == null ? "Chưa có Technology Controller" : "Công kích Lv." + technology.AttackLevel + "   •   Sinh lực Lv." + technology.HealthLevel + "   •   Giáp Lv." + technology.ArmorLevel + "\nThời đại: " + (age != null ? age.AgeName : "-") + (age != null && age.AgeLevel < 4 ? " → " + age.NextAgeName : ""), textStyle);
            if (GUI.Button(new Rect(rect.xMax - 180f, rect.y + 12f, 164f, 32f),
                RtsUiIconRegistry.ContentWithText(UiIconId.Upgrade, "XEM CÔNG NGHỆ", "Mở Trung tâm Công nghệ độc lập; kiến trúc tạm thời sẵn sàng thay Technology Authority sau này"), buttonStyle))
                RtsBottomCommandCentersV35.Open(RtsBottomCommandCentersV35.CenterMode.Technology);
            if (technology != null)
            {
                if (GUI.Button(new Rect(rect.x + 14f, rect.y + 112f, 150f, 38f), RtsUiIconRegistry.ContentWithText(UiIconId.Attack, "NGHIÊN CỨU CÔNG", "Nâng cấp công kích quân đội"), buttonStyle)) technology.ResearchAttack();
                if (GUI.Button(new Rect(rect.x + 174f, rect.y + 112f, 150f, 38f), RtsUiIconRegistry.ContentWithText(UiIconId.Health, "NGHIÊN CỨU HP", "Nâng cấp sinh lực quân đội"), buttonStyle)) technology.ResearchHealth();
                if (GUI.Button(new Rect(rect.x + 334f, rect.y + 112f, 150f, 38f), RtsUiIconRegistry.ContentWithText(UiIconId.Armor, "NGHIÊN CỨU GIÁP", "Nâng cấp giáp quân đội"), buttonStyle)) technology.ResearchArmor();
            }
            if (age != null)
            {
                // Clicking always calls TryAdvanceAge, even at the maximum age. Only the label and
                // icon change.
                if (GUI.Button(new Rect(rect.x + 494f, rect.y + 112f, 190f, 38f), age.AgeLevel < 4 ? RtsUiIconRegistry.ContentWithText(UiIconId.Upgrade, "LÊN ĐỜI • " + age.NextAgeCostLabel, "Nâng thời đại") : RtsUiIconRegistry.ContentWithText(UiIconId.Disabled, "ĐÃ TỐI ĐA", "Đã đạt thời đại tối đa"), buttonStyle)) age.TryAdvanceAge();
            }
        }

        /// <summary>
        /// Shows scenario and victory status text, or sandbox placeholders when those controllers
        /// are missing. The button opens the "help" window.
        /// </summary>
        void DrawMissionTab(Rect rect)
        {
            DrawCardBackground(rect);
            GUI.Label(new Rect(rect.x + 14f, rect.y + 10f, 360f, 25f), "NHIỆM VỤ / CHIẾN DỊCH", titleStyle);
            string main = scenario != null ? scenario.ScenarioName + "\n" + scenario.MainObjective : "Sandbox / Chưa có nhiệm vụ chính";
            string secondary = scenario != null ? scenario.SecondaryStatus : "-";
            string victoryText = victory != null ? victory.Status : "-";
            GUI.Label(new Rect(rect.x + 14f, rect.y + 46f, rect.width - 28f, 120f), main + "\n\nPHỤ: " + secondary + "\nCHIẾN THẮNG: " + victoryText, textStyle);
            if (GUI.Button(new Rect(rect.x + 14f, rect.yMax - 48f, 180f, 36f),
                RtsUiIconRegistry.ContentWithText(UiIconId.Help, "CHỈ HUY", "Mở bảng chỉ huy / trợ giúp"), buttonStyle)) RtsUiWindowManager.SetVisible("help", true);
        }

        /// <summary>
        /// In multi-map matches, builds up to six cards in a fixed region order and skips ids that
        /// have no region. Otherwise it builds the town card plus the nearest player-held capture
        /// sites, capped at four cards in total.
        /// </summary>
        List<TravelTarget> BuildTravelTargets()
        {
            var targets = new List<TravelTarget>();
            RtsMultiMapPassageController mm = RtsMultiMapPassageController.Instance;
            if (RtsMatchSetup.IsMultiMapMode && mm != null)
            {
                string[] order = { "capital_player", "forest", "central", "mountain", "river", "capital_enemy" };
                foreach (string id in order)
                {
                    var state = mm.Regions.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));
                    if (state == null) continue;
                    bool current = string.Equals(mm.ActiveRegionId, state.Id, StringComparison.OrdinalIgnoreCase);
                    bool available = mm.IsFastTravelAvailableV464(state.Id);
                    // Three ids get fixed labels. The rest use the region's display name in upper
                    // case.
                    string label = state.DisplayName.ToUpperInvariant();
                    if (id == "capital_player") label = "THÀNH CHÍNH";
                    else if (id == "central") label = "TRUNG NGUYÊN";
                    else if (id == "capital_enemy") label = "ĐỊCH THÀNH";
                    targets.Add(new TravelTarget(label, state.Center, state.Id, true, available, current));
                }
                return targets;
            }
            RtsBuilding town = FindPlayerTownCenter();
            // Single-map cards use the short constructor, so destinationId is empty, available is
            // true and current is false. Their card and go button move the camera to the stored
            // position.
            if (town != null) targets.Add(new TravelTarget("THÀNH CHÍNH", town.transform.position));
            // Only active capture sites are scanned. The counter numbers the held sites in the
            // order they are added.
            StrategicCaptureSite[] captureSites = FindObjectsByType<StrategicCaptureSite>();
            int owned = 1;
            // Sites are sorted by squared distance from the town, or from the world origin when
            // there is no town, so the closest held sites are listed first.
            foreach (StrategicCaptureSite site in captureSites.OrderBy(s => (s.transform.position - (town != null ? town.transform.position : Vector3.zero)).sqrMagnitude))
            {
                if (site == null || !site.IsPlayerControlled) continue;
                targets.Add(new TravelTarget("THÀNH CHIẾM " + owned, site.transform.position));
                owned++;
                if (targets.Count >= 4) break;
            }
            return targets;
        }

        /// <summary>
        /// In single-map matches, or without the phase-3 region tracker, it returns the first live
        /// player town center. In multi-map matches it prefers one the tracker places in
        /// "capital_player", falling back to the first found. It returns null when there are none.
        /// </summary>
        RtsBuilding FindPlayerTownCenter()
        {
            RtsBuilding[] towns = FindObjectsByType<RtsBuilding>(FindObjectsInactive.Include)
                .Where(b => b != null && b.IsAlive && b.Team == RtsTeam.Player && b.Type == RtsBuildingType.TownCenter)
                .ToArray();
            if (!RtsMatchSetup.IsMultiMapMode || RtsTrueMultiMapPhase3V40.Instance == null)
                return towns.FirstOrDefault();
            foreach (RtsBuilding town in towns)
            {
                if (RtsTrueMultiMapPhase3V40.Instance.TryGetEntityRegion(town.gameObject, out string regionId) &&
                    string.Equals(regionId, "capital_player", StringComparison.OrdinalIgnoreCase))
                    return town;
            }
            return towns.FirstOrDefault();
        }

        /// <summary>
        /// Runs as a coroutine because the multi-map path waits for the battlefield to finish
        /// loading before it moves the camera.
        /// </summary>
        void ReturnViewToCapitalV151()
        {
            StartCoroutine(ReturnViewToCapitalRoutineV151());
        }

        IEnumerator ReturnViewToCapitalRoutineV151()
        {
            RtsMultiMapPassageController mm = RtsMultiMapPassageController.Instance;
            // Requests the capital view, then waits while the additive loader reports Busy, for at
            // most 6 seconds of unscaled time so a paused game does not stall it. One extra frame
            // lets newly loaded objects register.
            if (RtsMatchSetup.IsMultiMapMode && mm != null)
            {
                mm.ViewRegionV469("capital_player", true);
                float deadline = Time.unscaledTime + 6f;
                while (RtsAdditiveBattlefieldLoaderV41.Instance != null &&
                       RtsAdditiveBattlefieldLoaderV41.Instance.Busy &&
                       Time.unscaledTime < deadline)
                    yield return null;
                yield return null;
            }

            RtsBuilding town = FindPlayerTownCenter();
            // Focus target is the town's position, else the center of the "capital_player" region,
            // else the world origin.
            Vector3 target = town != null ? town.transform.position :
                (mm != null ? mm.Regions.FirstOrDefault(r => r != null && r.Id == "capital_player")?.Center : Vector3.zero) ?? Vector3.zero;
            cameraController?.FocusAt(target);
            Debug.Log("[Home V151] VIEW CAPITAL • region=" + (mm != null ? mm.ViewedRegionId : "single") +
                      " • town=" + (town != null ? town.name : "missing") + " • position=" + target);
            RtsTopNotification.Show("VỀ THÀNH • Thành Chính", RtsNotificationType.Info, 1.8f);
        }

        /// <summary>
        /// Moves the camera only and always shows the notification, even when no camera controller
        /// is set.
        /// </summary>
        void FocusAt(Vector3 position, string label)
        {
            cameraController?.FocusAt(position);
            RtsTopNotification.Show("DỊCH CHUYỂN NHANH • " + label, RtsNotificationType.Info, 1.8f);
        }

        /// <summary>
        /// Replaces the selection with every live, active player unit that cannot gather. It does
        /// nothing without a selection controller.
        /// </summary>
        void SelectAllMilitary()
        {
            if (selection == null) return;
            RtsUnit[] units = FindObjectsByType<RtsUnit>();
            selection.SelectOnly(units.Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Player && !u.CanGather));
            RtsTopNotification.Show("TẬP HỢP QUÂN • " + selection.SelectedCount, RtsNotificationType.Info, 1.6f);
        }

        /// <summary>
        /// Applies the stance to live selected units only and reports how many changed. The count
        /// can be 0 when nothing live is selected.
        /// </summary>
        void SetSelectedStance(RtsCombatStance stance)
        {
            if (selection == null) return;
            int count = 0;
            foreach (RtsUnit unit in selection.SelectedUnits)
            {
                if (unit == null || !unit.IsAlive) continue;
                unit.SetStance(stance);
                count++;
            }
            RtsTopNotification.Show("THẾ TRẬN " + stance.ToString().ToUpperInvariant() + " • " + count + " QUÂN", RtsNotificationType.Info, 1.6f);
        }

        /// <summary>
        /// Turns a key into a Resources path: backslashes become slashes, anything up to
        /// "Resources/" is removed, and the extension is dropped. "Assets/Resources/Heroes/a.png"
        /// becomes "Heroes/a". A dot inside a folder name is kept because it comes before the last
        /// slash.
        /// </summary>
        static Texture2D LoadResourceTexture(string resourceKey)
        {
            if (string.IsNullOrWhiteSpace(resourceKey)) return null;
            string normalized = resourceKey.Replace('\\', '/').Trim();
            int resourcesIndex = normalized.IndexOf("Resources/", StringComparison.OrdinalIgnoreCase);
            if (resourcesIndex >= 0) normalized = normalized.Substring(resourcesIndex + "Resources/".Length);
            int dot = normalized.LastIndexOf('.');
            if (dot > normalized.LastIndexOf('/')) normalized = normalized.Substring(0, dot);
            // Tries a Texture2D first, then a Sprite, returning the sprite's full texture. Null
            // means neither asset exists.
            Texture2D direct = Resources.Load<Texture2D>(normalized);
            if (direct != null) return direct;
            Sprite sprite = Resources.Load<Sprite>(normalized);
            return sprite != null ? sprite.texture : null;
        }

        /// <summary>
        /// Draws the building's themed sprite, or a dark placeholder with a fixed label when no
        /// sprite loads.
        /// </summary>
        void DrawBuildingImage(Rect rect, RtsBuildingType type)
        {
            Sprite sprite = ThreeKingdomsSpriteTheme.LoadBuilding(type);
            if (sprite != null && sprite.texture != null)
            {
                Rect r = sprite.textureRect;
                // Converts the sprite's pixel rectangle into 0–1 texture coordinates. x = 128 on a
                // 512-wide atlas gives 0.25, so only that sprite's region is drawn.
                Rect uv = new Rect(r.x / sprite.texture.width, r.y / sprite.texture.height, r.width / sprite.texture.width, r.height / sprite.texture.height);
                GUI.color = Color.white;
                GUI.DrawTextureWithTexCoords(rect, sprite.texture, uv);
            }
            else
            {
                GUI.color = new Color(0.14f, 0.17f, 0.15f, 1f);
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.Label(rect, "THÀNH", centerStyle);
            }
        }

        /// <summary>
        /// Fills the rectangle with a dark color and draws 1-pixel bronze lines on its top and
        /// bottom edges.
        /// </summary>
        static void DrawCardBackground(Rect rect)
        {
            GUI.color = new Color(0.045f, 0.036f, 0.026f, 0.985f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = new Color(0.42f, 0.30f, 0.12f, 0.9f);
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 1f, rect.width, 1f), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Builds every style and background texture once. The panelStyle check makes later calls
        /// return immediately.
        /// </summary>
        void EnsureStyles()
        {
            if (panelStyle != null) return;
            Texture2D dark = MakeUiTextureV200(new Color(0.038f, 0.026f, 0.019f, 0.985f), new Color(0.49f, 0.33f, 0.12f, 1f));
            Texture2D button = MakeUiTextureV200(new Color(0.10f, 0.063f, 0.035f, 0.99f), new Color(0.38f, 0.27f, 0.11f, 1f));
            Texture2D hover = MakeUiTextureV200(new Color(0.19f, 0.115f, 0.05f, 1f), new Color(0.78f, 0.55f, 0.18f, 1f));
            Texture2D active = MakeUiTextureV200(new Color(0.32f, 0.18f, 0.06f, 1f), new Color(0.98f, 0.73f, 0.24f, 1f));
            Texture2D tab = MakeUiTextureV200(new Color(0.065f, 0.047f, 0.033f, 0.99f), new Color(0.24f, 0.19f, 0.12f, 1f));
            Texture2D tabActive = MakeUiTextureV200(new Color(0.22f, 0.125f, 0.045f, 1f), new Color(0.88f, 0.61f, 0.18f, 1f));

            panelStyle = new GUIStyle(GUI.skin.box)
            {
                border = new RectOffset(1, 1, 1, 1),
                padding = new RectOffset(8, 8, 7, 7)
            };
            panelStyle.normal.background = dark;
            panelStyle.normal.textColor = Color.white;

            titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(1f, 0.80f, 0.30f) },
                padding = new RectOffset(3, 3, 1, 1)
            };
            cardTitleStyle = new GUIStyle(titleStyle) { fontSize = 14 };
            textStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                wordWrap = true,
                normal = { textColor = new Color(0.93f, 0.89f, 0.79f) },
                padding = new RectOffset(3, 3, 1, 1)
            };
            // Inherits word wrap and color from textStyle, but is smaller and centered.
            smallStyle = new GUIStyle(textStyle) { fontSize = 11, alignment = TextAnchor.MiddleCenter };
            centerStyle = new GUIStyle(textStyle) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            buttonStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                padding = new RectOffset(6, 6, 4, 4)
            };
            buttonStyle.normal.background = button;
            buttonStyle.hover.background = hover;
            buttonStyle.active.background = active;
            buttonStyle.normal.textColor = new Color(0.97f, 0.80f, 0.36f);
            buttonStyle.hover.textColor = Color.white;
            buttonStyle.active.textColor = Color.white;

            // The tab styles derive from buttonStyle, so they keep its hover and active
            // backgrounds and override only the normal look.
            tabStyle = new GUIStyle(buttonStyle) { fontSize = 12 };
            tabStyle.normal.background = tab;
            tabStyle.normal.textColor = new Color(0.72f, 0.69f, 0.62f);
            tabActiveStyle = new GUIStyle(tabStyle) { fontSize = 13, fontStyle = FontStyle.Bold };
            tabActiveStyle.normal.background = tabActive;
            tabActiveStyle.hover.background = hover;
            tabActiveStyle.normal.textColor = new Color(1f, 0.84f, 0.38f);
        }

        /// <summary>
        /// Makes a 4×4 texture whose outer ring of pixels uses the border color and whose inner 2×2
        /// uses the fill. With a 1-pixel style border, the ring stays as a frame when the texture
        /// is stretched. Point filtering keeps the edges sharp, and Apply uploads the pixels.
        /// </summary>
        static Texture2D MakeUiTextureV200(Color fill, Color border)
        {
            Texture2D texture = new Texture2D(4, 4);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Point;
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 4; x++)
                    texture.SetPixel(x, y, (x == 0 || y == 0 || x == 3 || y == 3) ? border : fill);
            texture.Apply();
            return texture;
        }

        void DrawMultiMapQuickTravel(Rect area)
        {
            RtsMultiMapPassageController mm = RtsMultiMapPassageController.Instance;
            if (mm == null) return;
            float x = area.x;
            foreach (RtsMultiMapPassageController.RegionState owned in mm.OwnedCities().Take(4))
            {
                Rect item = new Rect(x, area.y, 132f, area.height);
                string text = owned.DisplayName + "\nĐồn trú " + owned.PlayerGarrison;
                GUIContent label = RtsUiIconRegistry.ContentWithText(UiIconId.City, text, "Di chuyển camera nhanh tới thành đã sở hữu");
                if (GUI.Button(item, label)) mm.QuickTravelCamera(owned.Id);
                x += 138f;
            }
        }
    }
}

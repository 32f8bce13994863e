using UnityEngine;
using UnityEngine.SceneManagement;

namespace RtsPrototype
{
    /// <summary>
    /// Owns the match flow around the gameplay: the chosen difficulty, scenario and peaceful test,
    /// whether a match has been started from the main menu, pause and game speed. The gameplay UI
    /// is shown only once a match is started; until then the main menu owns the screen.
    /// Time.timeScale is 0 while paused and GameSpeed otherwise. The world reads the match setup
    /// when it is built, so the menu's start and the return to the menu both build the runtime
    /// again, the way a reload of the scene does.
    /// </summary>
    public sealed class GameFlowController : MonoBehaviour
    {
        /// <summary>
        /// The speeds that - and = step through, slowest first.
        /// </summary>
        static readonly float[] SpeedSteps = { 0.5f, 1f, 2f };
        /// <summary>
        /// In RtsGameMode order, as RtsMatchSetup.GameModeLabel names them; RtsDifficulty order.
        /// </summary>
        static readonly string[] ModeLabels = { "Đánh Map Thuần Túy", "Đánh Tập", "Multi-Map / Công Thành Chiến" };
        static readonly string[] DifficultyLabels = { "Dễ", "Thường", "Khó" };
        static readonly Color Ink = new Color(0.2f, 0.10f, 0.025f, 1f), Paper = new Color(1f, 0.95f, 0.82f, 1f);
        /// <summary>
        /// Set by the menu's start for the runtime that is built next; statics outlive the reload.
        /// </summary>
        static bool startAfterReload;
        int optionCell;
        float optionTop, optionWidth;

        /// <summary>
        /// Set by the most recent Awake. OnDestroy clears it only while this instance still holds
        /// it.
        /// </summary>
        public static GameFlowController Instance { get; private set; }
        /// <summary>
        /// False while no flow controller exists or no match has been started, which is when the
        /// main menu owns the screen.
        /// </summary>
        public static bool GameplayUiVisible => Instance != null && Instance.IsStarted;

        public RtsDifficulty Difficulty { get; private set; } = RtsDifficulty.Normal;
        public RtsScenarioId SelectedScenario { get; private set; } = RtsScenarioId.FrontierConquest;
        public bool IsPeacefulTest { get; private set; }
        public bool IsStarted { get; private set; }
        public bool IsPaused { get; private set; }
        public float GameSpeed { get; private set; } = 1f;

        /// <summary>
        /// The menu's last choices come back from PlayerPrefs, and so do the saved user settings and
        /// the master volume.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Difficulty = (RtsDifficulty)Mathf.Clamp(PlayerPrefs.GetInt("RTS.Match.Difficulty", 1), 0, 2);
            SelectedScenario = (RtsScenarioId)Mathf.Clamp(PlayerPrefs.GetInt("RTS.Match.Scenario", 0), 0, 2);
            IsPeacefulTest = PlayerPrefs.GetInt("RTS.Match.PeacefulTest", 0) != 0;
            RtsUserSettings.Load();
            RtsUserSettings.ApplyFrontEndRuntime();
            AudioListener.volume = Mathf.Clamp01(PlayerPrefs.GetFloat("RTS.Audio.Master", AudioListener.volume));
            if (startAfterReload) { startAfterReload = false; StartGame(Difficulty, IsPeacefulTest); }
        }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Update()
        {
            // Keys act only in a running match with gameplay input allowed, so the settings
            // window's own pause and the frozen end screen are left alone.
            if (!IsStarted || !RtsGameplayUiGate.InputAllowed) return;
            if (RtsMatchController.Instance != null && RtsMatchController.Instance.IsFinished) return;
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // Shift+P is the worker build menu's Harbor hotkey.
            if (!shift && Input.GetKeyDown(KeyCode.P)) { SetPaused(!IsPaused); RtsTopNotification.Show(IsPaused ? "TẠM DỪNG" : "TIẾP TỤC", RtsNotificationType.Info, 2f); }
            if (Input.GetKeyDown(KeyCode.Minus)) StepSpeed(-1);
            if (Input.GetKeyDown(KeyCode.Equals)) StepSpeed(1);
        }

        /// <summary>
        /// Starts a match with these settings, or applies a loaded save's settings: the main menu
        /// closes, the game runs unpaused at 1x.
        /// </summary>
        public void StartGame(RtsDifficulty difficulty, bool peacefulTest)
        {
            Difficulty = difficulty; IsPeacefulTest = peacefulTest; IsStarted = true;
            IsPaused = false; GameSpeed = 1f; Time.timeScale = GameSpeed;
            Debug.Log("[GameFlow] START • difficulty=" + Difficulty + " • scenario=" + SelectedScenario + " • peaceful=" + IsPeacefulTest);
        }

        /// <summary>
        /// Sets the scenario a loaded save was playing; it does not start the match.
        /// </summary>
        public void RestoreScenario(RtsScenarioId scenarioId) { SelectedScenario = scenarioId; }

        /// <summary>
        /// A repeated call with the current state does nothing. Unpausing resumes at GameSpeed.
        /// </summary>
        public void SetPaused(bool paused)
        {
            if (IsPaused == paused) return;
            IsPaused = paused;
            Time.timeScale = IsPaused ? 0f : GameSpeed;
        }

        /// <summary>
        /// Called by KHỞI BINH once the faction is confirmed: the simulation runs from here. A match
        /// not yet started (no main menu start) is started with the current settings.
        /// </summary>
        public void CommitFactionSelectionStartSimulation()
        {
            if (!IsStarted) StartGame(Difficulty, IsPeacefulTest);
            else SetPaused(false);
            Debug.Log("[GameFlow] faction committed • simulation running • speed=" + GameSpeed + "x");
        }

        /// <summary>
        /// Leaves the match for the main menu: the gameplay UI hides and time runs at normal speed
        /// again, so the menu is not frozen by a pause.
        /// </summary>
        public void ReturnToMainMenu()
        {
            RtsUiWindowManager.PrepareForMainMenuTransition();
            IsStarted = false; IsPaused = false; GameSpeed = 1f; Time.timeScale = 1f;
            Debug.Log("[GameFlow] RETURN TO MAIN MENU • difficulty=" + Difficulty + " • scenario=" + SelectedScenario);
            // The faction picked on CHỌN THẾ LỰC lives in slot 0; the rebuilt runtime loads the setup.
            RtsMatchSetup.Save();
            Reload(false);
        }

        /// <summary>
        /// At the end of the frame every object outside DontDestroyOnLoad goes, and the runtime is
        /// created again from the saved setup; the kept ones are found, not duplicated.
        /// </summary>
        static void Reload(bool start)
        {
            startAfterReload = start;
            SceneManager.sceneLoaded -= RebuildRuntime;
            SceneManager.sceneLoaded += RebuildRuntime;
            SceneManager.LoadScene(SceneManager.GetActiveScene().name);
        }

        static void RebuildRuntime(Scene scene, LoadSceneMode mode)
        {
            SceneManager.sceneLoaded -= RebuildRuntime;
            RtsBuilding.ResetStaticSessionState();
            RtsBootstrap.CreateRuntime();
        }

        /// <summary>
        /// Practice leaves the campaign untouched, so every scenario is open there; elsewhere only
        /// the unlocked ones.
        /// </summary>
        static bool IsScenarioOpen(RtsScenarioId id) => RtsMatchSetup.IsPracticeMode || CampaignProgressionController.Instance == null || CampaignProgressionController.Instance.IsUnlocked(id);

        void StartFromMenu()
        {
            PlayerPrefs.SetInt("RTS.Match.Difficulty", (int)Difficulty);
            PlayerPrefs.SetInt("RTS.Match.Scenario", (int)SelectedScenario);
            PlayerPrefs.SetInt("RTS.Match.PeacefulTest", IsPeacefulTest ? 1 : 0);
            RtsMatchSetup.Save();
            Debug.Log("[GameFlow] MAIN MENU START • mode=" + RtsMatchSetup.GameMode + " • scenario=" + SelectedScenario + " • difficulty=" + Difficulty + " • peaceful=" + IsPeacefulTest);
            Reload(true);
        }

        /// <summary>
        /// The main menu, in the parchment style of the ESC settings window: game mode, scenario,
        /// difficulty and peaceful test on the left, RtsMatchSetup's options on the right; every
        /// option is a button that shows its value and steps it on a click.
        /// </summary>
        private void OnGUI()
        {
            RtsUiWindowManager ui = RtsUiWindowManager.Instance;
            if (IsStarted || ui == null) return;
            ui.EnsureStyles();
            GUI.depth = -1000000;
            GUI.color = new Color(0.100f, 0.052f, 0.028f, 0.97f);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            Rect panel = new Rect((Screen.width - 1240f) * 0.5f, Mathf.Max(18f, (Screen.height - 960f) * 0.5f), 1240f, Mathf.Min(960f, Screen.height - 36f));
            ui.DrawBuddhistFrame(panel);
            GUI.BeginGroup(panel);
            GUI.DrawTexture(new Rect(0f, 0f, panel.width, panel.height), ui.parchmentWindowTexture, ScaleMode.StretchToFill);
            GUI.DrawTexture(new Rect(18f, 12f, panel.width - 36f, 64f), ui.parchmentHeaderTexture, ScaleMode.StretchToFill);
            RtsUiWindowManager.DrawOutlinedLabel(new Rect(30f, 18f, panel.width - 60f, 36f), "TAM QUỐC • THIẾT LẬP TRẬN ĐẤU", ui.titleStyle, Ink, Paper);
            RtsUiWindowManager.DrawOutlinedLabel(new Rect(32f, 50f, panel.width - 64f, 20f), CampaignProgressionController.Instance?.Status, ui.smallStyle, Ink, Paper);

            float w = 500f, y = 0f;
            GUI.BeginGroup(new Rect(24f, 88f, w, panel.height - 100f));
            ui.Section("CHẾ ĐỘ CHƠI", ref y, w);
            for (int i = 0; i < ModeLabels.Length; i++)
                if (Choice(ui, new Rect(14f, y + i * 36f, w - 28f, 32f), ModeLabels[i] + " (" + (RtsGameMode)i + ")", (int)RtsMatchSetup.GameMode == i)) { RtsMatchSetup.GameMode = (RtsGameMode)i; RtsMatchSetup.ApplyGameModeDefaults(); }
            y += 118f;
            ui.Section("KỊCH BẢN", ref y, w);
            if (!IsScenarioOpen(SelectedScenario)) SelectedScenario = RtsScenarioId.FrontierConquest;
            for (int i = 0; i < 3; i++)
            {
                RtsScenarioId id = (RtsScenarioId)i;
                GUI.enabled = IsScenarioOpen(id);
                if (Choice(ui, new Rect(14f, y + i * 36f, w - 28f, 32f), CampaignProgressionController.GetScenarioName(id) + (GUI.enabled ? "" : " • chưa mở"), SelectedScenario == id)) SelectedScenario = id;
                GUI.enabled = true;
            }
            y += 118f;
            ui.Section("ĐỘ KHÓ", ref y, w);
            float third = (w - 44f) / 3f;
            for (int i = 0; i < DifficultyLabels.Length; i++)
                if (Choice(ui, new Rect(14f + i * (third + 8f), y, third, 32f), DifficultyLabels[i] + " (" + (RtsDifficulty)i + ")", (int)Difficulty == i)) Difficulty = (RtsDifficulty)i;
            y += 44f;
            if (Choice(ui, new Rect(14f, y, w - 28f, 32f), "Peaceful Test • không giao tranh: " + (IsPeacefulTest ? "BẬT" : "TẮT"), IsPeacefulTest)) IsPeacefulTest = !IsPeacefulTest;
            y += 52f;
            RtsUiWindowManager.DrawOutlinedLabel(new Rect(14f, y, w - 28f, 60f), ModeLabels[(int)RtsMatchSetup.GameMode] + " • " + CampaignProgressionController.GetScenarioName(SelectedScenario) + " • " + DifficultyLabels[(int)Difficulty] + "\nThắng: " + RtsMatchSetup.VictoryLabel, ui.smallStyle, Ink, Paper);
            if (GUI.Button(new Rect(14f, y + 70f, w - 28f, 52f), RtsUiIconRegistry.ContentWithText(UiIconId.Resume, "BẮT ĐẦU TRẬN", "Lưu thiết lập và vào trận"), ui.goldButtonStyle)) { RtsGameAudioFeedbackV1.PlaySettingsClick(); StartFromMenu(); }
            GUI.EndGroup();

            w = 680f; y = 0f;
            GUI.BeginGroup(new Rect(536f, 88f, w, panel.height - 100f));
            ui.Section("THIẾT LẬP TRẬN", ref y, w);
            optionCell = 0; optionTop = y; optionWidth = (w - 36f) / 2f;
            if (Option(ui, "Bản đồ: " + ThreeKingdomsMapController.Label(RtsMatchSetup.MapPreset))) RtsMatchSetup.MapPreset = Next(RtsMatchSetup.MapPreset);
            if (Option(ui, "Màu quân: " + RtsMatchSetup.ColorNames[RtsMatchSetup.PlayerColorIndex])) RtsMatchSetup.PlayerColorIndex = (RtsMatchSetup.PlayerColorIndex + 1) % RtsMatchSetup.Colors.Length;
            if (Option(ui, "Dân số tối đa: " + RtsMatchSetup.PopulationLimit)) RtsMatchSetup.PopulationLimit = Next(RtsMatchSetup.PopulationLimit, 50, 100, 200, 300, 500, 1000);
            if (Option(ui, "Thời đại đầu: " + ThreeKingdomsCatalog.GetAgeName(RtsMatchSetup.StartingAge))) RtsMatchSetup.StartingAge = RtsMatchSetup.StartingAge % 4 + 1;
            if (Option(ui, "Lương / Gỗ / Vàng: " + RtsMatchSetup.Food + " / " + RtsMatchSetup.Wood + " / " + RtsMatchSetup.Gold)) { RtsMatchSetup.Food = RtsMatchSetup.Wood = Next(RtsMatchSetup.Food, 200, 500, 1000, 5000); RtsMatchSetup.Gold = RtsMatchSetup.Food * 3 / 5; }
            if (Option(ui, "Đá / Sắt / Dược: " + RtsMatchSetup.Stone + " / " + RtsMatchSetup.Iron + " / " + RtsMatchSetup.Herbs)) RtsMatchSetup.Stone = RtsMatchSetup.Iron = RtsMatchSetup.Herbs = Next(RtsMatchSetup.Stone, 0, 200, 500, 1000);
            if (Option(ui, "Trữ lượng mỏ: x" + RtsMatchSetup.ResourceMultiplier)) RtsMatchSetup.ResourceMultiplier = Next(Mathf.RoundToInt(RtsMatchSetup.ResourceMultiplier * 2f), 1, 2, 3, 4, 6) / 2f;
            if (Option(ui, "Quân ta: " + RtsMatchSetup.StartingUnits)) RtsMatchSetup.StartingUnits = Next(RtsMatchSetup.StartingUnits, 6, 12, 20, 30, 40);
            if (Option(ui, "Quân địch: " + RtsMatchSetup.EnemyStartingUnits)) RtsMatchSetup.EnemyStartingUnits = Next(RtsMatchSetup.EnemyStartingUnits, 0, 4, 8, 16, 24);
            if (Option(ui, "Thắng: " + RtsMatchSetup.VictoryLabel)) RtsMatchSetup.VictoryMode = Next(RtsMatchSetup.VictoryMode);
            if (Option(ui, "Dân phu: " + RtsMatchSetup.WorkerAutomationLabel)) RtsMatchSetup.WorkerAutomation = Next(RtsMatchSetup.WorkerAutomation);
            Flag(ui, "Thắng Kinh Châu 8/8", ref RtsMatchSetup.JingzhouVictoryEnabled);
            Flag(ui, "AI địch", ref RtsMatchSetup.EnemyAiEnabled);
            Flag(ui, "AI kinh tế", ref RtsMatchSetup.AiEconomyEnabled);
            Flag(ui, "AI quân sự", ref RtsMatchSetup.AiMilitaryEnabled);
            Flag(ui, "AI đội hình", ref RtsMatchSetup.AiFormationEnabled);
            Flag(ui, "AI tự xây", ref RtsMatchSetup.AiAutoBuildEnabled);
            Flag(ui, "Lộ toàn bản đồ", ref RtsMatchSetup.RevealMap);
            Flag(ui, "Dân phu tự tìm tài nguyên", ref RtsMatchSetup.WorkerAutoFindResources);
            Flag(ui, "Dân phu tự sửa", ref RtsMatchSetup.WorkerAutoRepair);
            Flag(ui, "Dân phu sơ tán khẩn cấp", ref RtsMatchSetup.WorkerEmergencyEvacuation);
            Flag(ui, "Dân phu tự xây", ref RtsMatchSetup.WorkerAutoConstruction);
            Flag(ui, "Dân phu quay lại mỏ cũ", ref RtsMatchSetup.WorkerReturnToLastResource);
            y = optionTop + (optionCell + 1) / 2 * 34f + 8f;
            ui.Section("THẾ LỰC • THÀNH • CỜ", ref y, w);
            if (Choice(ui, new Rect(14f, y, w - 28f, 30f), "Số thế lực: " + RtsMatchSetup.ActiveFactionSlots + " / " + RtsMatchSetup.MaxFactionSlots, false)) RtsMatchSetup.SetActiveFactionSlots(RtsMatchSetup.ActiveFactionSlots % RtsMatchSetup.MaxFactionSlots + 1);
            third = (w - 44f) / 3f;
            for (int i = 0; i < RtsMatchSetup.ActiveFactionSlots; i++)
            {
                float rowY = y + 34f + i * 34f;
                if (Choice(ui, new Rect(14f, rowY, third, 30f), (i == 0 ? "Ta" : "P" + (i + 1)) + " • " + ThreeKingdomsCatalog.GetFactionShortName(RtsMatchSetup.GetFactionSlot(i)), false)) RtsMatchSetup.CycleFactionSlot(i, 1);
                if (Choice(ui, new Rect(22f + third, rowY, third, 30f), (i == 0 ? "Ta" : "P" + (i + 1)) + " • " + RtsMapTemplateCatalogV4.Get(RtsMatchSetup.GetCityTemplateSlot(i)).displayName, false)) RtsMatchSetup.CycleCityTemplateSlot(i, 1);
                if (Choice(ui, new Rect(30f + third * 2f, rowY, third, 30f), (i == 0 ? "Ta" : "P" + (i + 1)) + " • Cờ " + RtsMatchSetup.ColorNames[RtsMatchSetup.GetBannerColorSlot(i)], false)) RtsMatchSetup.CycleBannerColorSlot(i, 1);
            }
            GUI.EndGroup();
            GUI.EndGroup();
        }

        /// <summary>
        /// A choice button; the chosen one takes the selected-tab look and a ◆ mark.
        /// </summary>
        static bool Choice(RtsUiWindowManager ui, Rect rect, string text, bool selected)
        {
            if (!GUI.Button(rect, (selected ? "◆ " : "") + text, selected ? ui.selectedTabStyle : ui.goldButtonStyle)) return false;
            RtsGameAudioFeedbackV1.PlaySettingsClick();
            return true;
        }

        /// <summary>
        /// The next cell of the two-column option grid.
        /// </summary>
        bool Option(RtsUiWindowManager ui, string text) => Choice(ui, new Rect(14f + optionCell % 2 * (optionWidth + 8f), optionTop + optionCell++ / 2 * 34f, optionWidth, 30f), text, false);
        void Flag(RtsUiWindowManager ui, string text, ref bool value) { if (Option(ui, text + ": " + (value ? "BẬT" : "TẮT"))) value = !value; }

        /// <summary>
        /// The first step above value, or the first step once past the last.
        /// </summary>
        static int Next(int value, params int[] steps)
        {
            foreach (int step in steps) if (step > value) return step;
            return steps[0];
        }

        static T Next<T>(T value) where T : struct, System.Enum
        {
            T[] all = (T[])System.Enum.GetValues(typeof(T));
            return all[(System.Array.IndexOf(all, value) + 1) % all.Length];
        }

        /// <summary>
        /// Moves one step along SpeedSteps, stopping at either end. While paused the new speed is
        /// kept for the resume.
        /// </summary>
        void StepSpeed(int direction)
        {
            int index = System.Array.IndexOf(SpeedSteps, GameSpeed);
            if (index < 0) index = 1;
            GameSpeed = SpeedSteps[Mathf.Clamp(index + direction, 0, SpeedSteps.Length - 1)];
            if (!IsPaused) Time.timeScale = GameSpeed;
            RtsTopNotification.Show("TỐC ĐỘ " + GameSpeed + "x", RtsNotificationType.Info, 2f);
        }
    }
}

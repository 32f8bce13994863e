using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Owns the match flow around the gameplay: the chosen difficulty, scenario and peaceful test,
    /// whether a match has been started from the main menu, pause and game speed. The gameplay UI
    /// is shown only once a match is started; until then the main menu owns the screen.
    /// Time.timeScale is 0 while paused and GameSpeed otherwise.
    /// </summary>
    public sealed class GameFlowController : MonoBehaviour
    {
        /// <summary>
        /// The speeds that - and = step through, slowest first.
        /// </summary>
        static readonly float[] SpeedSteps = { 0.5f, 1f, 2f };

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

        private void Awake() { Instance = this; }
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

using UnityEngine;
using UnityEngine.SceneManagement;

namespace RtsPrototype
{
    /// <summary>
    /// Gates the gameplay UI on faction narrative confirmation rather than on
    /// the match scene opening. Input is additionally blocked while the
    /// settings window is open.
    /// </summary>
    public static class RtsGameplayUiGate
    {
        /// <summary>
        /// Shown only while the faction exists but is not yet confirmed; false when no
        /// FactionController exists.
        /// </summary>
        public static bool FactionSelectionVisible => GameFlowController.GameplayUiVisible && FactionController.Instance != null && !FactionController.Instance.IsConfirmed;
        public static bool Visible => GameFlowController.GameplayUiVisible && FactionController.Instance != null && FactionController.Instance.IsConfirmed;
        /// <summary>
        /// Input also needs the settings window closed, even while the UI is visible.
        /// </summary>
        public static bool InputAllowed => Visible && !RtsUiWindowManager.IsSettingsOpen;
    }
}

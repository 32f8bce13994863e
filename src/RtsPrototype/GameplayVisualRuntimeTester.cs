using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Runtime switch for the unit animation debug view, toggled from the settings window's
    /// advanced tab ("ANIM DEBUG"). It is off at start. What the debug view draws is not written
    /// yet; the switch only holds and logs its state.
    /// </summary>
    public sealed class GameplayVisualRuntimeTester : MonoBehaviour
    {
        public static GameplayVisualRuntimeTester Instance { get; private set; }
        public bool AnimationDebugEnabled { get; private set; }

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        public void ToggleAnimationDebug()
        {
            AnimationDebugEnabled = !AnimationDebugEnabled;
            Debug.Log("[Visual Runtime] animation debug=" + (AnimationDebugEnabled ? "ON" : "OFF"));
        }
    }
}

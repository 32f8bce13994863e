using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// The V22 environment port demo, switched from the settings window's advanced tab ("ENV
    /// DEMO"). Nothing creates it at start: the first toggle creates it, shown. What the demo
    /// displays is not written yet; it only holds and logs whether it is shown.
    /// </summary>
    public sealed class MtEnvironmentV22PortDemo : MonoBehaviour
    {
        public static MtEnvironmentV22PortDemo Instance { get; private set; }
        public bool IsDemoVisible { get; private set; }

        /// <summary>
        /// The name must not start with "MT ENV V22 DEMO": the V28 cleanup removes such objects.
        /// </summary>
        public static void ToggleFromAdvancedSettings()
        {
            MtEnvironmentV22PortDemo demo = Instance;
            if (demo == null) demo = new GameObject("MT Environment V22 Port Demo").AddComponent<MtEnvironmentV22PortDemo>();
            demo.IsDemoVisible = !demo.IsDemoVisible;
            Debug.Log("[MT ENV V22] demo=" + (demo.IsDemoVisible ? "ON" : "OFF"));
        }

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }
    }
}

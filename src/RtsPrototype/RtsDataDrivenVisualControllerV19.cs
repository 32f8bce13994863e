using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Holds the V19 visual profiles (Resources "RTSData/visual_profiles_v19") and resolves the
    /// profile for a kind, key and faction, as the selection portrait panel reads the same file: a
    /// profile for that faction wins, an "Any" profile is the fallback. A missing or unreadable
    /// file leaves no profiles, and every lookup gives null.
    /// </summary>
    public sealed class RtsDataDrivenVisualControllerV19 : MonoBehaviour
    {
        public const string ProfilePath = "RTSData/visual_profiles_v19";

        public static RtsDataDrivenVisualControllerV19 Instance { get; private set; }

        RtsVisualProfileCollectionV19 data = new RtsVisualProfileCollectionV19();

        void Awake()
        {
            Instance = this;
            TextAsset text = Resources.Load<TextAsset>(ProfilePath);
            if (text == null) { Debug.Log("[V19 Visual] " + ProfilePath + " missing • no data-driven profiles"); return; }
            try { data = JsonUtility.FromJson<RtsVisualProfileCollectionV19>(text.text) ?? new RtsVisualProfileCollectionV19(); }
            catch (System.Exception exception) { Debug.LogWarning("[V19 Visual] profile parse failed: " + exception.Message); }
            if (data.profiles == null) data.profiles = new System.Collections.Generic.List<RtsVisualProfileV19>();
            Debug.Log("[V19 Visual] profiles=" + data.profiles.Count);
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// kind is "unit" or "building", key the role or building type name, faction "Player",
        /// "Enemy" or a faction name.
        /// </summary>
        public RtsVisualProfileV19 ResolveProfile(string kind, string key, string faction)
        {
            return data.profiles.FirstOrDefault(p => p != null && p.kind == kind && p.key == key && p.faction == faction)
                ?? data.profiles.FirstOrDefault(p => p != null && p.kind == kind && p.key == key && p.faction == "Any");
        }
    }
}

using System.Collections;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Client of the game's backend for live game data: it holds the server address, which LAN
    /// discovery may point at a server it hears, and runs a sync on request. The exchange itself
    /// (published version, snapshot download, ThreeKingdomsGameData.TryInstallSnapshot) belongs
    /// to the server protocol and is not written yet, so a sync currently changes nothing.
    /// </summary>
    public sealed class ThreeKingdomsLiveDataSync : MonoBehaviour
    {
        /// <summary>
        /// Set by the most recent Awake. OnDestroy clears it only while this instance still holds
        /// it.
        /// </summary>
        public static ThreeKingdomsLiveDataSync Instance { get; private set; }
        /// <summary>
        /// Starts at LiveDataSyncConfig's local default, which LAN discovery treats as a
        /// placeholder it may replace.
        /// </summary>
        public string ServerUrl { get; private set; } = new LiveDataSyncConfig().serverUrl;

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Trims the address and drops a trailing '/', so paths can be appended; a blank address is
        /// ignored and the current one kept.
        /// </summary>
        public void SetServerUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            ServerUrl = url.Trim().TrimEnd('/');
            Debug.Log("[LiveDataSync] server=" + ServerUrl);
        }

        public IEnumerator SyncNow()
        {
            Debug.Log("[LiveDataSync] sync requested • server=" + ServerUrl + " • protocol not written yet, game data unchanged");
            yield break;
        }
    }
}

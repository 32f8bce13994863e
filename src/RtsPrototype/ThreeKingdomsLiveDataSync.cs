using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;

namespace RtsPrototype
{
    /// <summary>
    /// Client of the game's backend for live game data. A sync reads the published version and,
    /// when it differs from the content in use (ThreeKingdomsGameData.ContentVersion: the cached,
    /// bundled or last installed snapshot), downloads the snapshot, checks it against the published
    /// sha256 and installs it with ThreeKingdomsGameData.TryInstallSnapshot, which also writes the
    /// cache in persistentDataPath. The settings are LiveDataSyncConfig, read from ConfigPath when
    /// that file exists; with autoSync on, a sync runs at Start. LAN discovery may point the server
    /// address at a server it hears, and then syncs again.
    /// </summary>
    public sealed class ThreeKingdomsLiveDataSync : MonoBehaviour
    {
        public const string VersionPath = "/api/gamedata/version";
        public const string SnapshotPath = "/api/gamedata/snapshot";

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
        /// <summary>
        /// Beside the snapshot cache; JsonUtility text of LiveDataSyncConfig, where a missing key
        /// keeps its default.
        /// </summary>
        public static string ConfigPath =>
            Path.Combine(Application.persistentDataPath, "GameData", "live_data_sync_config.json");

        private LiveDataSyncConfig config = new LiveDataSyncConfig();

        private void Awake()
        {
            Instance = this;
            try
            {
                if (File.Exists(ConfigPath)) config = JsonUtility.FromJson<LiveDataSyncConfig>(File.ReadAllText(ConfigPath)) ?? config;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LiveDataSync] Cannot read " + ConfigPath + ": " + ex.Message);
            }
            SetServerUrl(config.serverUrl);
        }

        private void Start() { if (config.autoSync) StartCoroutine(SyncNow()); }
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

        /// <summary>
        /// Any failure (server unreachable, unreadable version, hash mismatch, snapshot rejected)
        /// is logged and leaves the game data as it was.
        /// </summary>
        public IEnumerator SyncNow()
        {
            string server = ServerUrl;
            PublishedGameDataVersion published = null;
            using (UnityWebRequest request = UnityWebRequest.Get(server + VersionPath))
            {
                request.timeout = config.versionTimeoutSeconds;
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[LiveDataSync] version check failed • " + server + " • " + request.error);
                    yield break;
                }
                try { published = JsonUtility.FromJson<PublishedGameDataVersion>(request.downloadHandler.text); }
                catch (ArgumentException ex) { Debug.LogWarning("[LiveDataSync] unreadable version • " + ex.Message); }
            }
            if (published == null || string.IsNullOrWhiteSpace(published.publishedVersion)) yield break;
            if (published.publishedVersion == ThreeKingdomsGameData.ContentVersion)
            {
                Debug.Log("[LiveDataSync] up to date • " + published.publishedVersion);
                yield break;
            }
            using (UnityWebRequest request = UnityWebRequest.Get(server + SnapshotPath))
            {
                request.timeout = config.snapshotTimeoutSeconds;
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[LiveDataSync] snapshot download failed • " + server + " • " + request.error);
                    yield break;
                }
                string sha256;
                using (SHA256 hash = SHA256.Create())
                    sha256 = BitConverter.ToString(hash.ComputeHash(request.downloadHandler.data)).Replace("-", "").ToLowerInvariant();
                if (!string.Equals(sha256, published.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    Debug.LogWarning("[LiveDataSync] sha256 mismatch • published " + published.sha256 + " • received " + sha256 + " • not installed");
                    yield break;
                }
                if (ThreeKingdomsGameData.TryInstallSnapshot(request.downloadHandler.text, true, out string error))
                    Debug.Log("[LiveDataSync] installed " + published.publishedVersion + " from " + server);
                else
                    Debug.LogWarning("[LiveDataSync] snapshot rejected • " + error);
            }
        }
    }
}

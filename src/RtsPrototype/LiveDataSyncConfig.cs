/*
 * Two serializable data holders: settings for syncing live game data (server location, auto-sync
 * flag, version and snapshot timeouts in seconds) and the fields of a published data version.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RtsPrototype
{
    [Serializable]
    internal sealed class LiveDataSyncConfig
    {
        public string serverUrl = "http://127.0.0.1:5160";
        public bool autoSync = true;
        public int versionTimeoutSeconds = 4;
        public int snapshotTimeoutSeconds = 8;
    }

    [Serializable]
    internal sealed class PublishedGameDataVersion
    {
        public string schemaVersion;
        public string publishedVersion;
        public string lastPublishedUtc;
        public string sha256;
    }
}

/*
 * Listens in the background for UDP server announcements on the local network and points the live
 * data sync at the first announced server, unless a non-local URL is already set. A background
 * thread receives and parses packets, then stores the newest URL and host under a lock. Update on
 * the main thread takes that pending pair, checks the sync component's current URL, applies it
 * once and starts a sync. One instance is created after the first scene loads and survives scene
 * changes, and a volatile flag ends the receive loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// APP-SIDE LAN auto-discovery.
    ///
    /// Server broadcasts UDP:
    ///   payload   = MT_RTS_SERVER_V1|hostname|httpPort
    ///
    /// This script listens on UDP 5161. When it receives a valid server announce
    /// and the current server URL is empty or local, it sets the
    /// ThreeKingdomsLiveDataSync server URL to http://SERVER_IP:PORT.
    /// </summary>
    public sealed class RtsLanDiscoveryV1 : MonoBehaviour
    {
        /// <summary>
        /// Holds the one live component; it is cleared in OnDestroy so a later EnsureRuntime call
        /// can create a new one.
        /// </summary>
        private static RtsLanDiscoveryV1 instance;

        private Thread listenerThread;
        private volatile bool stopping;

        /// <summary>
        /// Guards pendingUrl and pendingHost, which the listener thread writes and Update reads.
        /// </summary>
        private readonly object sync = new object();
        private string pendingUrl;
        private string pendingHost;
        /// <summary>
        /// Set once a URL was applied or a manual URL was kept; after that Update returns at once,
        /// although the listener keeps running.
        /// </summary>
        private bool applied;
        public string LastDiscoveredServer { get; private set; } = "";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void EnsureRuntime()
        {
            if (instance != null) return;

            GameObject go = new GameObject("MT RTS LAN Discovery V1");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<RtsLanDiscoveryV1>();
        }

        void Awake()
        {
            // Removes any second copy, such as one placed in a scene, so only one socket listener
            // starts.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            DontDestroyOnLoad(gameObject);

            listenerThread = new Thread(ListenLoop)
            {
                IsBackground = true,
                Name = "MT-RTS-LAN-Discovery"
            };
            listenerThread.Start();
        }

        void Update()
        {
            if (applied) return;

            string url = null;
            string host = null;

            lock (sync)
            {
                if (!string.IsNullOrEmpty(pendingUrl))
                {
                    url = pendingUrl;
                    host = pendingHost;
                    // Clearing the URL consumes it, so each announce is handled once; a newer
                    // packet overwrites one not yet taken.
                    pendingUrl = null;
                }
            }

            if (string.IsNullOrEmpty(url)) return;

            LastDiscoveredServer = host + " • " + url;

            ThreeKingdomsLiveDataSync liveSync = ThreeKingdomsLiveDataSync.Instance;
            // Without the sync component the URL is already consumed but applied stays false, so a
            // later announce is tried again.
            if (liveSync == null) return;

            string current = liveSync.ServerUrl ?? "";
            bool placeholder =
                string.IsNullOrWhiteSpace(current) ||
                current.Contains("127.0.0.1") ||
                current.Contains("localhost");

            if (!placeholder)
            {
                applied = true;
                Debug.Log("[LAN Discovery V1] Giữ server URL thủ công: " + current);
                return;
            }

            liveSync.SetServerUrl(url);
            applied = true;

            Debug.Log("[LAN Discovery V1] FOUND • " + LastDiscoveredServer + " • auto-sync");
            StartCoroutine(liveSync.SyncNow());
        }

        private void ListenLoop()
        {
            UdpClient udp = null;

            try
            {
                udp = new UdpClient();
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, 5161));
                // After 1.5 seconds with no packet, Receive throws a SocketException, which is
                // caught below so the loop can re-check stopping.
                udp.Client.ReceiveTimeout = 1500;

                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);

                while (!stopping)
                {
                    try
                    {
                        byte[] data = udp.Receive(ref remote);
                        string text = Encoding.UTF8.GetString(data);

                        if (!text.StartsWith("MT_RTS_SERVER_V1|", StringComparison.Ordinal))
                            continue;

                        string[] p = text.Split('|');

                        int port = 5160;
                        if (p.Length > 2)
                            int.TryParse(p[2], out port);

                        // The address comes from the packet sender, not the payload, so the
                        // hostname field only labels the server.
                        string serverUrl = "http://" + remote.Address + ":" + port;

                        lock (sync)
                        {
                            pendingUrl = serverUrl;
                            pendingHost = p.Length > 1 ? p[1] : remote.Address.ToString();
                        }
                    }
                    catch (SocketException)
                    {
                        // timeout, keep looping
                    }
                }
            }
            catch (Exception ex)
            {
                // Other failures, such as the port being unavailable at bind, end the listener for
                // the rest of the session.
                Debug.LogWarning("[LAN Discovery V1] Listener stopped: " + ex.Message);
            }
            finally
            {
                udp?.Close();
            }
        }

        void OnDestroy()
        {
            stopping = true;
            // Waits at most 250 ms, which is shorter than the receive timeout; because the thread
            // is a background thread, it does not keep the process alive.
            try { listenerThread?.Join(250); } catch { }

            if (instance == this)
                instance = null;
        }

        void OnApplicationQuit()
        {
            stopping = true;
        }
    }
}

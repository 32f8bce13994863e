/*
 * Tracks supply for each region in multi-map matches, using the regions and passages of the
 * passage controller singleton. Start creates one SupplyState per region and runs a breadth-first
 * search from the home region. Update then repeats that search every two seconds and ticks supply
 * every second. The search marks the player-owned regions that can be reached over enabled
 * passages the siege component does not block, and records hop counts and parent links that
 * RouteToHome walks back. Events fire when a region's connection flips or when it becomes
 * threatened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    // Keeps multi-map player regions supplied only when the home region can reach
    // them through enabled, unblocked passages. Block a passage and the player
    // regions beyond it become cut off; their supply drains, and once it is gone
    // their garrisons slowly shrink.
    public sealed class RtsMultiMapSupplyV33 : MonoBehaviour
    {
        /// <summary>
        /// Claimed by the first instance to wake; a later duplicate removes its own component, and
        /// OnDestroy clears the reference.
        /// </summary>
        public static RtsMultiMapSupplyV33 Instance { get; private set; }
        public event Action<string> RegionIsolated;
        public event Action<string> RegionReconnected;
        public event Action<string> RegionUnderAttack;

        /// <summary>
        /// Hops is int.MaxValue and Parent is null while a region is unreached; TickSupply keeps
        /// Supply between 0 and MaxSupply.
        /// </summary>
        public sealed class SupplyState
        {
            public string RegionId;
            public bool Connected;
            public int Hops;
            public float Supply = 100f;
            public float MaxSupply = 100f;
            public bool UnderAttack;
            public string Parent;
        }

        private RtsMultiMapPassageController graph;
        private RtsMultiMapSiegeRoutesV31 siege;
        /// <summary>
        /// Case-insensitive keys, so region ids that differ only in case share one entry.
        /// </summary>
        private readonly Dictionary<string, SupplyState> state =
            new Dictionary<string, SupplyState>(StringComparer.OrdinalIgnoreCase);
        private float nextNetwork;
        private float nextSupply;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            graph = RtsMultiMapPassageController.Instance;
            siege = RtsMultiMapSiegeRoutesV31.Instance;
            // Outside multi-map mode, or without a passage controller, the component disables
            // itself and the state map stays empty.
            if (!RtsMatchSetup.IsMultiMapMode || graph == null)
            {
                enabled = false;
                return;
            }
            foreach (RtsMultiMapPassageController.RegionState r in graph.Regions)
                state[r.Id] = new SupplyState { RegionId = r.Id };
            RebuildNetwork();
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Update()
        {
            if (!enabled) return;
            if (Time.unscaledTime >= nextNetwork)
            {
                // Unscaled time keeps both schedules running while Time.timeScale is zero.
                nextNetwork = Time.unscaledTime + 2f;
                RebuildNetwork();
            }
            if (Time.unscaledTime >= nextSupply)
            {
                nextSupply = Time.unscaledTime + 1f;
                TickSupply();
            }
        }

        private void RebuildNetwork()
        {
            // Snapshot taken before the reset, so the loop at the end can compare old and new
            // connectivity.
            Dictionary<string, bool> wasConnected = state.ToDictionary(k => k.Key, v => v.Value.Connected,
                StringComparer.OrdinalIgnoreCase);
            foreach (SupplyState s in state.Values)
            {
                s.Connected = false;
                s.Hops = int.MaxValue;
                s.Parent = null;
            }
            // Prefers a player-owned home region and falls back to any player-owned region.
            RtsMultiMapPassageController.RegionState home =
                graph.Regions.FirstOrDefault(r => r.IsHome && r.PlayerOwned)
                ?? graph.Regions.FirstOrDefault(r => r.PlayerOwned);
            // With no player-owned region, every entry stays disconnected and the event loop below
            // is skipped.
            if (home == null) return;

            // Breadth-first order reaches each region first by its fewest hops; for example, home
            // A to B to C gives B hops 1 with parent A, and C hops 2 with parent B.
            var q = new Queue<string>();
            state[home.Id].Connected = true;
            state[home.Id].Hops = 0;
            q.Enqueue(home.Id);
            while (q.Count > 0)
            {
                string cur = q.Dequeue();
                // Passages are followed one way only, from FromRegion to ToRegion.
                foreach (var p in graph.Passages.Where(x => x.FromRegion == cur && x.Enabled))
                {
                    if (siege != null && siege.IsBlocked(p.Id)) continue;
                    RtsMultiMapPassageController.RegionState next =
                        graph.Regions.FirstOrDefault(r => r.Id == p.ToRegion);
                    // Enemy-held regions stop the search, so supply cannot pass through them;
                    // skipping connected regions keeps the first, shortest parent.
                    if (next == null || !next.PlayerOwned || !state.TryGetValue(next.Id, out SupplyState n) || n.Connected)
                        continue;
                    n.Connected = true;
                    n.Hops = state[cur].Hops + 1;
                    n.Parent = cur;
                    q.Enqueue(next.Id);
                }
            }

            foreach (SupplyState s in state.Values)
            {
                // Regions missing from the snapshot count as previously disconnected.
                bool was = wasConnected.TryGetValue(s.RegionId, out bool w) && w;
                if (was && !s.Connected) RegionIsolated?.Invoke(s.RegionId);
                if (!was && s.Connected) RegionReconnected?.Invoke(s.RegionId);
            }
        }

        private void TickSupply()
        {
            foreach (RtsMultiMapPassageController.RegionState r in graph.Regions)
            {
                if (!state.TryGetValue(r.Id, out SupplyState s)) continue;
                // A region raises the event only on the tick it first becomes threatened.
                bool threatened = r.PlayerOwned && (r.Threat > 0.55f || r.EnemyGarrison > 0);
                if (threatened && !s.UnderAttack) RegionUnderAttack?.Invoke(r.Id);
                s.UnderAttack = threatened;
                if (!r.PlayerOwned)
                {
                    // Regions not owned by the player lose 2 supply per tick, down to zero.
                    s.Supply = Mathf.Max(0f, s.Supply - 2f);
                    continue;
                }
                // A connected region gains 5 per tick at home and 3 elsewhere. A cut-off garrison
                // of 25 loses 1 + 25 × 0.12 = 4 per tick, so a full 100 lasts 25 ticks.
                if (s.Connected) s.Supply = Mathf.Min(s.MaxSupply, s.Supply + (s.Hops == 0 ? 5f : 3f));
                else s.Supply = Mathf.Max(0f, s.Supply - (1f + r.PlayerGarrison * 0.12f));

                // Once supply is exhausted the garrison occasionally loses a man.
                if (s.Supply <= 0f && r.PlayerGarrison > 0 && Time.frameCount % 5 == 0)
                    r.PlayerGarrison = Mathf.Max(0, r.PlayerGarrison - 1);
            }
        }

        public SupplyState Get(string id) =>
            state.TryGetValue(id, out SupplyState s) ? s : null;

        /// <summary>
        /// Uses the same threshold as the default amount of ConsumeForReinforcement.
        /// </summary>
        public bool CanReinforce(string destination)
        {
            SupplyState d = Get(destination);
            return d != null && d.Connected && d.Supply >= 10f;
        }

        /// <summary>
        /// On false, supply is left unchanged.
        /// </summary>
        public bool ConsumeForReinforcement(string destination, float amount = 10f)
        {
            SupplyState d = Get(destination);
            if (d == null || !d.Connected || d.Supply < amount) return false;
            d.Supply -= amount;
            return true;
        }

        /// <summary>
        /// Lazily yields the region itself, then each parent up to home, using the links from the
        /// most recent rebuild. An unknown or disconnected id yields only itself; the seen set ends
        /// the walk if the links form a cycle.
        /// </summary>
        public IEnumerable<string> RouteToHome(string id)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string cur = id;
            while (!string.IsNullOrEmpty(cur) && seen.Add(cur))
            {
                yield return cur;
                cur = Get(cur)?.Parent;
            }
        }
    }
}

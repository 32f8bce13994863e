using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// True multi-map runtime V29: how many gameplay objects (living units, standing buildings,
    /// resource nodes left) each region holds, counted once a second (unscaled), hidden objects of
    /// other regions included. An object's region is the one the V40 runtime recorded for it, else
    /// the region whose centre is nearest on XZ.
    /// </summary>
    public sealed class RtsTrueMultiMapRuntimeV29 : MonoBehaviour
    {
        public static RtsTrueMultiMapRuntimeV29 Instance { get; private set; }
        readonly Dictionary<string, int> members = new Dictionary<string, int>(StringComparer.Ordinal);
        float nextCount;

        void Awake() { if (Instance != null && Instance != this) { Destroy(this); return; } Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        public int MemberCount(string regionId) { return !string.IsNullOrEmpty(regionId) && members.TryGetValue(regionId, out int n) ? n : 0; }

        void Update()
        {
            if (!RtsMatchSetup.IsMultiMapMode || Time.unscaledTime < nextCount) return;
            nextCount = Time.unscaledTime + 1f;
            var graph = RtsMultiMapPassageController.Instance;
            members.Clear();
            if (graph == null || graph.Regions.Count == 0) return;
            var objects = FindObjectsByType<RtsUnit>(FindObjectsInactive.Include).Where(u => u != null && u.Exists).Select(u => u.gameObject)
                .Concat(FindObjectsByType<RtsBuilding>(FindObjectsInactive.Include).Where(b => b != null && b.IsAlive).Select(b => b.gameObject))
                .Concat(FindObjectsByType<ResourceNode>(FindObjectsInactive.Include).Where(n => n != null && !n.IsDepleted).Select(n => n.gameObject));
            var runtime = RtsTrueMultiMapPhase3V40.Instance;
            foreach (var go in objects)
            {
                string region = null;
                if (runtime == null || !runtime.TryGetEntityRegion(go, out region))
                {
                    Vector3 p = go.transform.position;
                    region = graph.Regions.Where(r => r != null).OrderBy(r => new Vector2(p.x - r.Center.x, p.z - r.Center.z).sqrMagnitude).Select(r => r.Id).FirstOrDefault();
                }
                if (string.IsNullOrEmpty(region)) continue;
                members.TryGetValue(region, out int n); members[region] = n + 1;
            }
        }
    }
}

/*
 * Adds a second profile marker, and a helper that finds or creates one named root per region and
 * tags it with the V1 profile.
 */
using UnityEngine;

namespace RtsPrototype
{
    [DisallowMultipleComponent]
    public sealed class RtsLandscapeVisualProfileV2 : MonoBehaviour
    {
        public string RegionId = "";
        public string BiomeProfile = "";
        public bool VisualOnly = true;
        public bool DecorativeColliders = false;
        public bool AllowNavMeshContribution = false;
        public float PassageGuardRadius = 240f;
    }

    public static class RtsLandscapeVisualRootV1
    {
        public static Transform GetOrCreate(string regionId)
        {
            // A null region appears as unknown in the name but is stored as an empty RegionId on
            // the marker.
            string name = "PRIRONOR RTS LANDSCAPE V1 • " + (regionId ?? "unknown");
            // GameObject.Find only sees active objects, so an inactive root leads to a second root
            // being created.
            var existing = GameObject.Find(name);
            if (existing == null)
            {
                existing = new GameObject(name);
                var marker = existing.AddComponent<RtsLandscapeVisualProfileV1>();
                marker.RegionId = regionId ?? "";
            }
            return existing.transform;
        }
    }
}

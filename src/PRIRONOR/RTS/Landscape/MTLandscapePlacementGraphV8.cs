/*
 * Serializes a seeded list of placement nodes for one profile, each with a band, asset family,
 * density and radius range. The editor hook keeps the water, collider and navmesh permission flags
 * false whatever the inspector sets.
 */
using System;
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    [Serializable]
    public sealed class MTPlacementNodeV8
    {
        public string Id = "node";
        public MTPlacementBandV8 Band = MTPlacementBandV8.Mid;
        public string AssetFamily = "";
        [Range(0f,1f)] public float Density = 0.25f;
        [Min(0f)] public float MinRadius = 0f;
        /// <summary>
        /// Starts at 0; nothing here orders it relative to MinRadius.
        /// </summary>
        [Min(0f)] public float MaxRadius;
        public bool RequiresManualApproval;
        public bool BlocksGameplay = false;
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapePlacementGraphV8 : MonoBehaviour
    {
        public string ProfileId = "UNASSIGNED";
        public int DeterministicSeed = 1650801;
        public MTPlacementNodeV8[] Nodes = Array.Empty<MTPlacementNodeV8>();
        public bool AllowAutomaticWaterPlacement = false;
        public bool AllowColliderCreation = false;
        public bool AllowNavMeshContribution = false;
        void OnValidate()
        {
            AllowAutomaticWaterPlacement = false;
            AllowColliderCreation = false;
            AllowNavMeshContribution = false;
        }
    }
}

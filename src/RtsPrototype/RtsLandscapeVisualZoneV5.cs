/*
 * Marks a zone with a safety radius and a Core, Midground or Far band. The inspector validation
 * hook keeps its three authority flags false, so setting them in the inspector does not stick.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace RtsPrototype
{
    /// <summary>Visual spatial authority marker. Never read by combat/pathfinding/collision.</summary>
    [DisallowMultipleComponent]
    public sealed class RtsLandscapeVisualZoneV5 : MonoBehaviour
    {
        public enum VisualBand { Core, Midground, Far }

        [Min(0f)] public float SafetyRadius = 24f;
        public VisualBand Band = VisualBand.Midground;
        public bool DecorativeColliders, NavMeshContribution, WaterGameplayAuthority;
        private void OnValidate()
        {
            DecorativeColliders = false;
            NavMeshContribution = false;
            WaterGameplayAuthority = false;
        }
    }
}

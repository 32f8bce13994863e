/*
 * Marks a zone with a protected radius and a Core, Midground or FarSilhouette band. On every
 * inspector validation, the collider, navmesh and water authority flags are reset to false.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace RtsPrototype
{
    [DisallowMultipleComponent]
    public sealed class RtsLandscapeVisualZoneV4 : MonoBehaviour
    {
        public enum Band { Core, Midground, FarSilhouette }

        [Min(0f)] public float protectedRadius = 110f;
        public Band band = Band.Midground;
        public bool decorativeColliders;
        public bool navMeshContribution;
        public bool waterGameplayAuthority;

        private void OnValidate()
        {
            decorativeColliders = false;
            navMeshContribution = false;
            waterGameplayAuthority = false;
        }
    }
}

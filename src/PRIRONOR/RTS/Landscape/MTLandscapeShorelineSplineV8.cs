/*
 * Holds the control points and width of a visual shoreline spline. The editor hook clears its
 * collider, navmesh and water flags, and forces approval for the river and harbor kinds.
 */
using System;
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    [DisallowMultipleComponent]
    public sealed class MTLandscapeShorelineSplineV8 : MonoBehaviour
    {
        public MTShorelineKindV7 Kind;
        public Transform[] ControlPoints = Array.Empty<Transform>();
        [Min(1f)] public float VisualHalfWidth = 6f;
        [Min(1f)] public float SampleSpacing = 10f;
        public bool ManualApprovalRequired = true;
        public bool CommitApproved = false;
        public bool GenerateCollider = false;
        public bool AddToNavMesh = false;
        public bool ReplaceExistingWater = false;
        /// <summary>
        /// Needs at least two control points and, when approval is required, CommitApproved. Null
        /// entries inside the array are not checked.
        /// </summary>
        public bool IsSafeToCommit => ControlPoints != null && ControlPoints.Length >= 2 && (!ManualApprovalRequired || CommitApproved);
        void OnValidate()
        {
            GenerateCollider = false;
            AddToNavMesh = false;
            ReplaceExistingWater = false;
            if (Kind == MTShorelineKindV7.MajorRiver || Kind == MTShorelineKindV7.Harbor) ManualApprovalRequired = true;
        }
    }
}

/*
 * Holds per-map authoring data for landscape checks. It has three parts: a scope component whose
 * permission flags are pinned to visual-only, marker components placed at points of interest with
 * a clearance radius, and a plan asset that lists which markers and budgets a map test expects.
 * The three are tied together only by a MapId string that defaults to "UNKNOWN". No code here
 * compares them by that id or checks the budgets against a scene.
 */
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    [DisallowMultipleComponent]
    public sealed class MTLandscapeMapPatchScopeV10 : MonoBehaviour
    {
        public string MapId = "UNKNOWN";
        public bool VisualOnly = true;
        public bool MayModifyGameplay;
        public bool MayReplaceWaterAuthority;
        public bool MayContributeNavMesh;
        public bool MayAddCollider;

        /// <summary>
        /// Unity runs OnValidate in the editor after loading and after each Inspector edit. Ticking
        /// any May* flag or clearing VisualOnly is therefore undone straight away, and after
        /// validation the component always serializes as visual-only with every permission off.
        /// </summary>
        void OnValidate()
        {
            VisualOnly = true;
            MayModifyGameplay = false;
            MayReplaceWaterAuthority = false;
            MayContributeNavMesh = false;
            MayAddCollider = false;
        }
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapeMapTestMarkerV10 : MonoBehaviour
    {
        /// <summary>
        /// Unity serializes enum fields as their integer value. Inserting a member before Harbor,
        /// for example, would silently change the kind of every existing marker stored after that
        /// point, so new kinds belong at the end.
        /// </summary>
        public enum MarkerKind
        {
            CityCore,
            Passage,
            Resource,
            Camp,
            Harbor,
            NavalLane,
            BridgeOpening,
            BuildPad,
            CameraFocus
        }

        public string MapId = "UNKNOWN";
        public MarkerKind Kind = MarkerKind.CameraFocus;
        [Min(1f)] public float ClearRadius = 12f;
        public bool MustBeVisibleFromMidCamera = true;
        public bool MustStayColliderFree = true;
        public bool MustStayLandscapeOcclusionFree = true;

        void OnValidate()
        {
            // Repeats the Min(1) rule on each validation: a ClearRadius of 0.5 becomes 1, while
            // the default 12 is kept as it is.
            ClearRadius = Mathf.Max(1f, ClearRadius);
        }
    }

    /// <summary>
    /// Plan asset made from the Assets create menu. The Require* flags name the marker kinds and
    /// evidence a map test expects, and the Max* fields are upper counts. MaxLandscapeColliders
    /// defaults to 0, which gives a zero budget for landscape colliders unless it is raised.
    /// </summary>
    [CreateAssetMenu(menuName = "PRIRONOR RTS/Landscape/V10 Map Test Plan", fileName = "LandscapeMapTestPlanV10")]
    public sealed class MTLandscapeMapTestPlanV10 : ScriptableObject
    {
        public string MapId = "UNKNOWN";
        public string DisplayName = "UNKNOWN";
        public bool RequireCityCore = true;
        public bool RequirePassage = true;
        public bool RequireHarborAccess;
        public bool RequireNavalLane;
        public bool RequireResourceAccess = true;
        public bool RequireCampAccess = true;
        public bool RequireMajorRiverReview;
        public int MaxLandscapeRenderers = 600;
        public int MaxUniqueMaterials = 36;
        public int MaxParticleSystems = 20;
        public int MaxLandscapeColliders;
        public int MaxLodGroups = 180;
        public bool RequireNearMidFarEvidence = true;
        public bool RequireRollbackCheckpoint = true;
        public bool RequireProtectedZones = true;
    }
}

/*
 * Records a landscape version, map profile and dressing seed on an object. On every inspector
 * validation, the four safety flags are reset to visual-only, no collider, no navmesh and no water
 * replacement.
 */
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    /// <summary>One-stop rollback identity for manual Unity prefab experiments; never writes gameplay configs.</summary>
    [DisallowMultipleComponent]
    public sealed class MTLandscapeRollbackTagV9 : MonoBehaviour
    {
        public string LandscapeVersion = "V9";
        public string MapProfile = "UNASSIGNED";
        public string DressingSeed = "";
        public bool VisualOnly = true;
        public bool ContributesCollider = false;
        public bool ContributesNavMesh = false;
        public bool ReplacesGameplayWater = false;
        void OnValidate()
        {
            VisualOnly = true;
            ContributesCollider = false;
            ContributesNavMesh = false;
            ReplacesGameplayWater = false;
        }
    }
}

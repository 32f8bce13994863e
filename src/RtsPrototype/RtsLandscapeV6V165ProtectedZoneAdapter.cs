/*
 * Creates new scene objects that carry visual markers: a dressing anchor at the battlefield
 * center, and protected zones for a faction's city core and passage clearance. The faction's
 * layout is only read, for an offset and a clearance radius. Each call creates a fresh object, so
 * repeated calls leave duplicates.
 */
using PRIRONOR.RTS.Landscape;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Read-only adapter contract: copy the intended V165 informations into local visual nodes only.
    /// It intentionally has no methods that save/apply V165 layout, passages, Real Multi-Map, or water.
    /// </summary>
    public static class RtsLandscapeV6V165ProtectedZoneAdapter
    {
        public static GameObject CreateBattlefieldDressingAnchor(Vector3 battlefieldCenter, string profileId)
        {
            var go = new GameObject("MT_V6_DRESSING_ANCHOR") { transform = { position = battlefieldCenter } };
            var anchor = go.AddComponent<MTLandscapeDressingAnchorV6>();
            anchor.ProfileId = profileId;
            return go;
        }

        public static GameObject CreateCitySafetyMarker(RtsFaction faction, Vector3 battlefieldCenter)
        {
            var layout = RtsFactionBattlefieldLayout.Get(faction);
            // The layout's 2D offset maps x to world X and y to world Z and keeps the center's
            // height. For example, offset (30, -20) from (100, 5, 100) gives (130, 5, 80).
            Vector3 p = battlefieldCenter + new Vector3(layout.CityOffset.x, 0f, layout.CityOffset.y);
            var go = new GameObject("MT_V6_CITY_CORE_" + faction) { transform = { position = p } };
            var zone = go.AddComponent<MTLandscapeProtectedZoneV6>();
            zone.Kind = MTLandscapeProtectedZoneKindV6.CityCore;
            zone.Radius = 110f;
            zone.BlocksGroundDressing = true;
            zone.BlocksFarSilhouette = false;
            zone.BlocksWaterEdgeDressing = true;
            return go;
        }

        public static GameObject CreatePassageClearanceMarker(RtsFaction faction, Vector3 battlefieldCenter)
        {
            var layout = RtsFactionBattlefieldLayout.Get(faction);
            // Placed at the battlefield center itself; no layout offset is applied.
            var go = new GameObject("MT_V6_PASSAGE_CLEARANCE_" + faction) { transform = { position = battlefieldCenter } };
            var zone = go.AddComponent<MTLandscapeProtectedZoneV6>();
            zone.Kind = MTLandscapeProtectedZoneKindV6.Passage;
            // The radius is floored at 1, so a clearance of 0 or less gives 1.
            zone.Radius = Mathf.Max(1f, layout.PreferredPassageClearance);
            zone.BlocksGroundDressing = true;
            zone.BlocksFarSilhouette = false;
            zone.BlocksWaterEdgeDressing = true;
            return go;
        }
    }
}

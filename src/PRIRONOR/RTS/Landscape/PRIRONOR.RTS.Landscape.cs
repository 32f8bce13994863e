/*
 * Enumerations for landscape protected zones, placement bands, camera distance tiers, shoreline
 * kinds, readability markers, density tiers and review decisions.
 */
namespace PRIRONOR.RTS.Landscape
{
    public enum MTLandscapeProtectedZoneKindV6 { CityCore, Passage, BuildPad, Resource, Camp, Harbor, BridgeOpening, NavalLane, Custom }
    public enum MTPlacementBandV8 { ProtectedCore, Near, Mid, Far, ManualWater }
    public enum MTCameraDistanceTierV7 { Near, Mid, Far }
    public enum MTShorelineKindV7 { River, MajorRiver, Lake, Coast, Harbor, Island, Sandbar }
    public enum MTReadabilityMarkerKindV9 { CityCore, Passage, Resource, Camp, Harbor, BridgeOpening, NavalLane, Landmark }
    public enum MTLandscapeDensityTierV15 { Low, Medium, High }
    /// <summary>
    /// An unassigned field of either decision enum defaults to Review, its first member with value
    /// zero.
    /// </summary>
    public enum MTLandscapeDecisionV17 { Review, Keep, Restore }
    public enum MTLandscapePromotionDecisionV18 { Review, Promote, Reject }
}

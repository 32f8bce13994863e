/*
 * Holds the player's faction, taken from slot 0 of the match setup, and lets it change until it is
 * confirmed. On confirmation it grants the profile's starting resources once and starts the match
 * through the game flow and bootstrap singletons. After that it answers gather, health, damage,
 * speed and building-health multipliers from the same profile, and FactionDataProfileV63 holds
 * that per-faction data.
 */
using UnityEngine;
namespace RtsPrototype
{
    public sealed class FactionController:MonoBehaviour
    {
        public static FactionController Instance{get;private set;}
        private PlayerEconomy economy;
        public RtsFaction CurrentFaction{get;private set;}=RtsFaction.Wei;
        public bool IsConfirmed{get;private set;}
        public string FactionName=>ThreeKingdomsCatalog.GetFactionName(CurrentFaction);
        public string Description=>ThreeKingdomsCatalog.GetFactionDescription(CurrentFaction);
        private void Awake(){Instance=this;}
        private void OnDestroy(){if(Instance==this)Instance=null;}
        /// <summary>
        /// Must run before ConfirmSelection; without the economy the starting bonus is skipped.
        /// </summary>
        public void Initialize(PlayerEconomy playerEconomy)
        {
            economy=playerEconomy;
            // A confirmed or restored choice is kept; otherwise slot 0 of the match setup decides.
            if(!IsConfirmed) CurrentFaction=RtsMatchSetup.GetFactionSlot(0);
        }
        public void Select(RtsFaction faction)
        {
            // Changes are ignored once confirmed, and each change is written back to slot 0.
            if(IsConfirmed) return;
            CurrentFaction=faction;
            RtsMatchSetup.SetFactionSlot(0,faction);
        }
        public void ConfirmSelection()
        {
            if(IsConfirmed) return;
            // The flag is set first, so repeated calls return early and the bonus is granted only
            // once; the simulation is committed before the bootstrap starts the match.
            IsConfirmed=true;
            ApplyStartingBonus();
            GameEventLog.Instance?.Add("Chọn thế lực: "+FactionName);
            Debug.Log("[MatchLifecycle] KHỞI BINH confirmed • faction=" + FactionName + " • committing gameplay runtime NOW");
            GameFlowController.Instance?.CommitFactionSelectionStartSimulation();
            RtsBootstrap.Instance?.OnFactionConfirmedStartMatch();
        }
        /// <summary>
        /// Marks the choice as confirmed without granting the bonus or starting the match.
        /// </summary>
        public void Restore(RtsFaction faction){CurrentFaction=faction;IsConfirmed=true;}
        public void ResetForMainMenu()
        {
            // Reopens the selection with slot 0's faction.
            CurrentFaction=RtsMatchSetup.GetFactionSlot(0);
            IsConfirmed=false;
        }
        private void ApplyStartingBonus()
        {
            if(economy==null)return;
            var profile=FactionDataCatalogV63.Get(CurrentFaction);
            if(profile==null)return;
            // Refund is used to add the profile's starting food, wood and gold, which is 40 of
            // each with the profile defaults.
            economy.Refund(ResourceType.Food,profile.startFood);
            economy.Refund(ResourceType.Wood,profile.startWood);
            economy.Refund(ResourceType.Gold,profile.startGold);
        }
        /// <summary>
        /// The resource type and unit role arguments are unused: each multiplier is one
        /// faction-wide value from the profile, or 1 when no profile exists.
        /// </summary>
        public float GetGatherMultiplier(ResourceType type)
        {
            return FactionDataCatalogV63.Get(CurrentFaction)?.gather??1f;
        }
        public float GetUnitHealthMultiplier(RtsUnitRole role)
        {
            return FactionDataCatalogV63.Get(CurrentFaction)?.health??1f;
        }
        public float GetUnitDamageMultiplier(RtsUnitRole role)
        {
            return FactionDataCatalogV63.Get(CurrentFaction)?.damage??1f;
        }
        public float GetMoveSpeedMultiplier(RtsUnitRole role)
        {
            return FactionDataCatalogV63.Get(CurrentFaction)?.move??1f;
        }
        public float GetBuildingHealthMultiplier()
        {
            return FactionDataCatalogV63.Get(CurrentFaction)?.buildingHealth??1f;
        }
    }
    public sealed class FactionDataProfileV63
    {
        public RtsFaction faction;
        public string code="";
        public string name="";
        public string shortName="";
        public string ruler="";
        public string capital="";
        public string theme="";
        public string description="";
        public Color primary,secondary;
        /// <summary>
        /// Multipliers default to 1, so any that a profile does not set stay neutral.
        /// </summary>
        public float gather=1f,damage=1f,health=1f,move=1f,buildingHealth=1f;
        public int startFood=40,startWood=40,startGold=40;
        public string[] officers=System.Array.Empty<string>();
        public FactionBannerPatternV63 bannerPattern;
    }
}

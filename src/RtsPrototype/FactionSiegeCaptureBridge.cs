/*
 * Validates hostile captures and transfers ownership of a site to the attacker. CanContest checks
 * that both factions are named and hostile. RegisterCapture runs that check, then sets the new
 * owner through the ownership controller and logs the event.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class FactionSiegeCaptureBridge : MonoBehaviour
    {
        public static FactionSiegeCaptureBridge Instance { get; private set; }
        private void Awake(){Instance=this;}private void OnDestroy(){if(Instance==this)Instance=null;}
        public bool CanContest(string attackerFaction,string defenderFaction)
        {
            if(string.IsNullOrWhiteSpace(attackerFaction)||string.IsNullOrWhiteSpace(defenderFaction))return false;
            // Lowercases both names before the hostility check, so the test ignores case.
            return FactionCombatRules.AreHostile(attackerFaction.ToLowerInvariant(),defenderFaction.ToLowerInvariant());
        }
        public bool RegisterCapture(string siteCode,string attackerFaction,string defenderFaction)
        {
            // Returns false and changes nothing when the sides are not hostile or the ownership
            // controller is missing.
            if(!CanContest(attackerFaction,defenderFaction))return false;
            StrategicFactionOwnershipController owner=StrategicFactionOwnershipController.Instance;if(owner==null)return false;
            // Stores attackerFaction with its original casing, not the lowercased form used in the
            // check.
            owner.SetOwner(siteCode,attackerFaction);
            GameEventLog.Instance?.Add("CÔNG THÀNH: "+FactionVisualRegistry.ShortName(attackerFaction)+" chiếm "+siteCode+" từ "+FactionVisualRegistry.ShortName(defenderFaction)+".");
            return true;
        }
    }
}

/*
 * Every six seconds, while the strategic AI is in SecurePass mode, this takes the first hidden
 * enemy ambusher, moves the enemy scout nearest it toward the player unit nearest it, and fires a
 * lure stratagem at that point.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class AiTerrainTacticsController : MonoBehaviour
    {
        float nextThink;
        void Update()
        {
            // The timer advances before the later checks, so a pass that returns early still waits
            // six seconds.
            if (Time.time < nextThink) return; nextThink = Time.time+6f;
            var ai = Object.FindAnyObjectByType<ThreeKingdomsStrategicAI>(); if (ai==null || ai.CurrentMode!=StrategicAIMode.SecurePass) return;
            var hidden = Object.FindObjectsByType<RtsUnit>().FirstOrDefault(u=>u!=null&&u.IsAlive&&u.Team==RtsTeam.Enemy&&u.IsHiddenInAmbush); if (hidden==null) return;
            var scout = Object.FindObjectsByType<RtsUnit>().Where(u=>u!=null&&u.IsAlive&&u.Team==RtsTeam.Enemy&&u.Role==RtsUnitRole.Scout).OrderBy(u=>(u.transform.position-hidden.transform.position).sqrMagnitude).FirstOrDefault();
            var bait = Object.FindObjectsByType<RtsUnit>().Where(u=>u!=null&&u.IsAlive&&u.Team==RtsTeam.Player).OrderBy(u=>(u.transform.position-hidden.transform.position).sqrMagnitude).FirstOrDefault();
            if (scout==null||bait==null||Vector3.Distance(bait.transform.position,hidden.transform.position)>45f) return;
            // The target lies 45% of the way from bait to ambusher, e.g. bait at x=0 and ambusher
            // at x=40 gives x=18.
            Vector3 target=Vector3.Lerp(bait.transform.position,hidden.transform.position,0.45f); scout.TacticalMoveTo(target);
            if (StrategemController.Instance!=null) StrategemController.Instance.Execute(RtsTeam.Enemy,StrategemType.LureEnemy,target);
            GameEventLog.Instance?.Add("QUÂN SƯ ĐỊCH: trinh sát xuất lâm Dụ Địch vào ổ phục binh.");
        }
    }
}

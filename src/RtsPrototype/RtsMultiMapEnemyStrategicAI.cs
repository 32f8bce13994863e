using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// AI đơn giản: định kỳ tăng sức ép lên vùng của ta có mối đe dọa cao nhất.
    /// </summary>
    public sealed class RtsMultiMapEnemyStrategicAI : MonoBehaviour
    {
        private float nextThink;
        private void Update()
        {
            if (!RtsGameplayUiGate.InputAllowed) return;
            // Thinking every 8 unscaled seconds, and only while input is allowed, so the AI pauses
            // with menus.
            if (Time.unscaledTime < nextThink) return; nextThink=Time.unscaledTime+8f;
            var mm=RtsMultiMapPassageController.Instance; if(mm==null)return;
            var ordinary=mm.Regions.Where(r=>r.PlayerOwned&&!r.IsHome).OrderByDescending(r=>r.Threat).FirstOrDefault();
            if(ordinary==null)return;
            // Threat rises by 0.08 per think while below 0.55, so it can overshoot to at most
            // about 0.63; above that the AI only logs.
            if(ordinary.Threat<0.55f)mm.SetRegionThreat(ordinary.Id,ordinary.Threat+0.08f); else Debug.Log("[MultiMap AI] Địch đang gây sức ép lên "+ordinary.DisplayName);
        }
    }
}

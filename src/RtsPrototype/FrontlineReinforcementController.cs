/*
 * Every five seconds, moves troops into weak frontline garrisons from a neighbouring garrison of
 * the same owner. A non-neutral frontline node qualifies when its garrison is threatened, below
 * 55% of capacity and off cooldown. The source is the nearest linked, non-isolated same-owner node
 * holding at least 6 troops. Up to 4 troops move, the target is locked for 25 seconds and the move
 * is logged. Nothing happens unless the sovereignty, frontline and garrison singletons all exist.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class FrontlineReinforcementController : MonoBehaviour
    {
        public static FrontlineReinforcementController Instance { get; private set; }

        /// <summary>
        /// Maps a target node code, ignoring case, to the Time.time after which it may be
        /// reinforced again.
        /// </summary>
        readonly Dictionary<string, float> cooldown = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
        float nextThink;

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        void Update()
        {
            if (Time.time >= nextThink)
            {
                // Throttles the scan, which walks every node pair, to once per five seconds.
                nextThink = Time.time + 5f;
                Think();
            }
        }

        void Think()
        {
            StrategicNodeSovereigntyController sovereignty = StrategicNodeSovereigntyController.Instance;
            FactionFrontlineController frontline = FactionFrontlineController.Instance;
            StrategicGarrisonController garrisons = StrategicGarrisonController.Instance;
            if (sovereignty == null || frontline == null || garrisons == null) return;

            foreach (StrategicNodeSovereigntyController.Node target in sovereignty.Nodes)
            {
                if (target.owner == "neutral" || !frontline.IsFrontline(target)) continue;
                StrategicGarrisonController.Garrison tg = garrisons.Get(target.code);
                // With maxTroops 20 the limit is 11, so a garrison of 11 is skipped and one of 10
                // qualifies.
                if (tg == null || !tg.threatened || tg.troops >= tg.maxTroops * 0.55f) continue;
                if (cooldown.TryGetValue(target.code, out float cd) && Time.time < cd) continue;

                StrategicNodeSovereigntyController.Node source = null;
                float best = float.MaxValue;
                foreach (StrategicNodeSovereigntyController.Node n in sovereignty.Nodes)
                {
                    if (n == target || n.owner != target.owner || frontline.IsIsolated(n.code)) continue;
                    StrategicGarrisonController.Garrison sg = garrisons.Get(n.code);
                    if (sg == null || sg.troops < 6) continue;
                    // A link counts in either direction and is matched by node reference, not by
                    // code.
                    bool adjacent = frontline.Links.Any(l => (l.a == target && l.b == n) || (l.b == target && l.a == n));
                    if (!adjacent) continue;
                    float d = Vector3.Distance(n.position, target.position);
                    if (d < best) { best = d; source = n; }
                }

                if (source == null) continue;
                StrategicGarrisonController.Garrison sg2 = garrisons.Get(source.code);
                // The source always has at least 6, so it sends 2 from 6, 3 from 7 and 4 from 8 or
                // more, keeping at least 4.
                int move = Mathf.Min(4, Mathf.Max(1, sg2.troops - 4));
                sg2.troops -= move;
                // The target is capped at maxTroops, while the source gives up the full amount.
                tg.troops = Mathf.Min(tg.maxTroops, tg.troops + move);
                // The cooldown applies to the target only, so one source may feed several targets
                // in the same pass.
                cooldown[target.code] = Time.time + 25f;
                GameEventLog.Instance?.Add("VIỆN QUÂN " + FactionVisualRegistry.ShortName(target.owner) + ": " + source.name + " → " + target.name + " +" + move + " quân.");
            }
        }
    }
}

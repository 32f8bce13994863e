/*
 * Tracks one siege train per faction and turns each ConductSiege call into damage on a
 * fortification held by StrategicSiegeController. It also asks the visual and wall-assault
 * controllers to show and register the siege at the node. Its result tells the caller whether the
 * fortification can now be stormed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Holds persistent siege-engine inventories by faction. Each siege wears down a
    /// train's readiness, which can later be recovered.
    /// </summary>
    public sealed class SiegeEngineController : MonoBehaviour
    {
        private sealed class Train
        {
            public string faction = "";
            public int rams = 1, ladders = 2, catapults = 1;
            public float readiness = 100f;
        }

        /// <summary>
        /// Keys are case-insensitive, so "Wei" and "wei" share one train.
        /// </summary>
        private readonly Dictionary<string, Train> trains = new(System.StringComparer.OrdinalIgnoreCase);
        public static SiegeEngineController Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
            // Seeds only these three factions; for any other faction ConductSiege returns true
            // without dealing damage.
            foreach (var f in new[] { "wei", "shu", "wu" }) trains[f] = new Train { faction = f };
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        public bool ConductSiege(string faction, string nodeCode, int armySize)
        {
            if (!trains.TryGetValue(faction, out var t) || StrategicSiegeController.Instance == null) return true;
            StrategicSiegeController.Fortification f = StrategicSiegeController.Instance.Get(nodeCode);
            if (f == null) return true;

            StrategicNodeSovereigntyController.Node n = null;
            if (StrategicNodeSovereigntyController.Instance != null)
                foreach (var x in StrategicNodeSovereigntyController.Instance.Nodes) if (x.code == nodeCode) { n = x; break; }
            if (n != null)
            {
                VisualSiegeEngineController.Instance?.EnsureSiegeTrain(faction, nodeCode, n.position + new Vector3(0f,0f,-11f));
                WallAssaultController.Instance?.RegisterSiegeContact(faction, nodeCode, armySize);
                WallAssaultVisualController.Instance?.EnsureClimbers(faction, nodeCode);
            }

            float depotSiegeMul = CapitalDepotIndustryController.Instance != null ? CapitalDepotIndustryController.Instance.SiegeProductionMultiplier(faction) : 1f;
            // Army size, train readiness and depot siege production scale the damage
            // dealt to wall/gate state.
            float power = Mathf.Max(3f, armySize * 1.6f) * (t.readiness / 100f) * depotSiegeMul;
            // While the gate holds, rams deal power per ram and ladders deal 35% per ladder (16
            // and 11.2 with the defaults). After the gate falls, only catapults deal damage, at
            // 75% each (12).
            if (!f.gateBreached)
            {
                StrategicSiegeController.Instance.ApplySiegeDamage(nodeCode, SiegeEngineType.Ram, power * t.rams);
                StrategicSiegeController.Instance.ApplySiegeDamage(nodeCode, SiegeEngineType.Ladder, power * .35f * t.ladders);
            }
            else
            {
                StrategicSiegeController.Instance.ApplySiegeDamage(nodeCode, SiegeEngineType.Catapult, power * .75f * t.catapults);
            }
            // Each siege costs 3.5 readiness, floored at 20, so damage never drops below a fifth
            // of full.
            t.readiness = Mathf.Max(20f, t.readiness - 3.5f);
            bool engineeringBreach = StrategicSiegeController.Instance.CaptureReadiness(nodeCode) >= 0.72f;
            bool assaultReady = WallAssaultController.Instance == null || WallAssaultController.Instance.CanStorm(faction, nodeCode);
            return engineeringBreach && assaultReady;
        }

        public void Recover(string faction, float amount)
        {
            // Unknown factions are ignored, and readiness is capped at 100.
            if (trains.TryGetValue(faction, out var t)) t.readiness = Mathf.Min(100f, t.readiness + amount);
        }
    }
}

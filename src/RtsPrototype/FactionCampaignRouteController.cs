/*
 * Builds a waypoint list for a march. It adds a river crossing when the endpoints lie on opposite
 * sides of the line z = cut, and a fixed bend point on long marches. The list always ends at the
 * destination and never contains the start.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class FactionCampaignRouteController : MonoBehaviour
    {
        public static FactionCampaignRouteController Instance { get; private set; }
        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        public List<Vector3> BuildRoute(string faction, Vector3 from, Vector3 to)
        {
            List<Vector3> route = new List<Vector3>();
            float cut = ThreeKingdomsMapController.WorldSide * 0.08f;
            // The product is negative only when one z is above the line and the other below, so an
            // endpoint exactly on the line does not count as crossing.
            bool crossesRiver = (from.z - cut) * (to.z - cut) < 0f;
            if (crossesRiver)
            {
                AmbushRiverCrossingController crossings = AmbushRiverCrossingController.Instance;
                if (crossings != null) route.Add(crossings.NearestCrossing(from));
                else route.Add(new Vector3(0f, 0f, cut));
            }

            float side = ThreeKingdomsMapController.WorldSide;
            Vector3 winding = new Vector3(side * 0.10f, 0f, side * 0.015f);
            if (Vector3.Distance(from, to) > side * 0.35f && Vector3.Distance(winding, from) > 15f && Vector3.Distance(winding, to) > 15f)
                route.Add(winding);
            route.Add(to);
            return route;
        }
    }
}

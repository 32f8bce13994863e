/*
 * Every two seconds, gathers the player's living, finished buildings other than walls, gates and
 * farms. When their count differs from the last pass, it deletes and redraws flat earth-colored
 * strips that link each building to up to two nearest neighbours. All strips live under one child
 * object that is created in Awake and destroyed with the controller. Only the count is compared,
 * so a change that keeps the count the same does not trigger a redraw.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// v1 city ground treatment: lightly connects nearby major buildings.
    /// </summary>
    public sealed class CityGroundsController : MonoBehaviour
    {
        /// <summary>
        /// Starts at -1, which no list count can equal, so the first Update always rebuilds.
        /// </summary>
        private int lastBuildingCount = -1;
        private Transform roadRoot;
        private float nextRefresh;

        private void Awake()
        {
            roadRoot = new GameObject("City Ground Connections V1").transform;
            roadRoot.SetParent(transform, false);
        }

        private void OnDestroy()
        {
            if (roadRoot != null) Destroy(roadRoot.gameObject);
        }

        private void Update()
        {
            if (Time.time < nextRefresh) return;
            nextRefresh = Time.time + 2f;
            // Sorting by x then z gives each building a list position that Rebuild uses to build
            // pair keys.
            var buildings = FindObjectsByType<RtsBuilding>()
                .Where(b => b != null && b.Team == RtsTeam.Player && b.IsAlive && !b.IsUnderConstruction &&
                            b.Type != RtsBuildingType.Wall && b.Type != RtsBuildingType.Gate && b.Type != RtsBuildingType.Farm)
                .OrderBy(b => b.transform.position.x)
                .ThenBy(b => b.transform.position.z)
                .ToList();
            if (buildings.Count == lastBuildingCount) return;
            lastBuildingCount = buildings.Count;
            Rebuild(buildings);
        }

        private void Rebuild(List<RtsBuilding> buildings)
        {
            if (roadRoot == null) return;
            // Clears every strip from the previous pass before drawing the new set.
            for (int i = roadRoot.childCount - 1; i >= 0; i--) Destroy(roadRoot.GetChild(i).gameObject);
            if (buildings.Count < 2) return;
            var built = new HashSet<string>();
            foreach (RtsBuilding from in buildings)
            {
                // Each building considers only its two closest neighbours, so the same pair can
                // come up from both ends.
                foreach (RtsBuilding nearest in buildings.Where(b => b != from).OrderBy(b => (b.transform.position - from.transform.position).sqrMagnitude).Take(2).ToList())
                {
                    float distance = Vector3.Distance(from.transform.position, nearest.transform.position);
                    // Uses full 3D distance; for example, pairs 3 or 25 units apart get no strip.
                    if (distance < 4f || distance > 22f) continue;
                    int a = buildings.IndexOf(from);
                    int b = buildings.IndexOf(nearest);
                    // Ordering the indices makes A-to-B and B-to-A share one key, such as "1:3". A
                    // failed Add then skips the duplicate.
                    string key = Mathf.Min(a, b) + ":" + Mathf.Max(a, b);
                    if (!built.Add(key)) continue;
                    CreateRoad(from.transform.position, nearest.transform.position);
                }
            }
        }

        private void CreateRoad(Vector3 from, Vector3 to)
        {
            Vector3 flat = to - from;
            flat.y = 0f;
            float length = flat.magnitude;
            // Also keeps LookRotation from receiving a near-zero direction.
            if (length <= 0.1f) return;

            Vector3 mid = (from + to) * 0.5f;
            // Fixed just above the ground, whatever the building heights.
            mid.y = 0.025f;
            GameObject road = GameObject.CreatePrimitive(PrimitiveType.Cube);
            road.name = "City Road Link";
            road.transform.SetParent(roadRoot, false);
            road.transform.position = mid;
            // Points the cube's local z along the link, so the z scale below equals its length.
            road.transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
            road.transform.localScale = new Vector3(2.15f, 0.035f, length);
            var col = road.GetComponent<Collider>();
            // Without the collider, strips take no part in physics or raycasts.
            if (col) Destroy(col);
            var renderer = road.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.material.color = new Color(0.39f, 0.28f, 0.17f);
                Texture2D tex = Resources.Load<Texture2D>("BuildingTextures/RammedEarth");
                if (tex != null)
                {
                    renderer.material.mainTexture = tex;
                    // Repeats the texture 0.35 times per unit along the strip, with a floor of 1.
                    // Length 10 gives 3.5 repeats and length 2 gives 1.
                    renderer.material.mainTextureScale = new Vector2(1f, Mathf.Max(1f, length * 0.35f));
                }
            }
        }
    }
}

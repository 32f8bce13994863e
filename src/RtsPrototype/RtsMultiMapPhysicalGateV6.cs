/*
 * Spawns marker siege camps beside regions under active siege and draws a row of camera
 * quick-travel buttons for owned cities, both only in MultiMap mode. One component is kept through
 * the static Instance. Start builds the camps once, and Update rebuilds them about once per
 * real-time second. Each rebuild first tears down the previous markers and their materials. The
 * city button strip is drawn from OnGUI, and only while the gameplay UI gate reports visible.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace RtsPrototype
{
    /// <summary>
    /// Physical runtime/UI gates for MultiMap. This class deliberately keeps all
    /// changes inside MultiMap mode.
    /// </summary>
    public sealed class RtsMultiMapPhysicalGateV6 : MonoBehaviour
    {
        /// <summary>
        /// Camp roots built by the latest refresh; this list owns them until ClearSiegeCamps
        /// destroys them.
        /// </summary>
        readonly List<GameObject> siegeCamps = new List<GameObject>();
        /// <summary>
        /// Unscaled time of the next rebuild, so refreshes keep running even when timeScale is
        /// zero.
        /// </summary>
        float nextRefresh;
        public static RtsMultiMapPhysicalGateV6 Instance { get; private set; }

        void Awake()
        {
            // A duplicate removes only this component, not its GameObject, and the first instance
            // stays registered.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
        }

        void Start()
        {
            if (RtsMatchSetup.IsMultiMapMode)
                RefreshSiegeCamps();
        }

        void OnDestroy()
        {
            // For a duplicate removed in Awake the list is empty and Instance is left untouched.
            ClearSiegeCamps();
            if (Instance == this)
                Instance = null;
        }

        void Update()
        {
            if (!RtsMatchSetup.IsMultiMapMode)
                return;
            if (Time.unscaledTime < nextRefresh)
                return;
            // Example: an update at 12.3 s schedules the next rebuild for 13.3 s.
            nextRefresh = Time.unscaledTime + 1.0f;
            RefreshSiegeCamps();
        }

        void ClearSiegeCamps()
        {
            // The tents' own materials, made by their renderer.material in RefreshSiegeCamps, go
            // with them.
            foreach (GameObject go in siegeCamps)
                if (go != null)
                {
                    foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
                        Destroy(renderer.sharedMaterial);
                    Destroy(go);
                }
            siegeCamps.Clear();
        }

        void RefreshSiegeCamps()
        {
            // Clearing before the null checks means a missing controller leaves no stale camps
            // behind.
            ClearSiegeCamps();
            var passage = RtsMultiMapPassageController.Instance;
            var campaign = RtsMultiMapCampaignV4.Instance;
            if (passage == null || campaign == null)
                return;
            foreach (var siege in campaign.Sieges.Where(s => s.Active))
            {
                // A siege whose region id matches no region gets no camp.
                var region = passage.Regions.FirstOrDefault(r => r.Id == siege.RegionId);
                if (region == null)
                    continue;
                var root = new GameObject("Siege Camp • " + region.Id);
                root.transform.position = region.Center + new Vector3(5, 0, 5);
                for (int i = 0; i < 3; i++)
                {
                    var tent = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    tent.transform.SetParent(root.transform, false);
                    // For i = 0, 1, 2 the tents sit at x = -1.6, 0 and 1.6, centred on the root; a
                    // unit cylinder scaled to 0.45 is 0.9 tall, so a y of 0.45 rests its base on
                    // the root's level.
                    tent.transform.localPosition = new Vector3((i - 1) * 1.6f, 0.45f, 0);
                    tent.transform.localScale = new Vector3(0.8f, 0.45f, 0.8f);
                    var renderer = tent.GetComponent<Renderer>();
                    if (renderer != null)
                        renderer.material.color = siege.Attacker == RtsTeam.Player ? new Color(0.30f, 0.48f, 0.80f) : new Color(0.72f, 0.22f, 0.16f);
                    var c = tent.GetComponent<Collider>();
                    // Colliders are stripped so the markers take no part in physics or raycast
                    // hits.
                    if (c != null)
                        Destroy(c);
                }
                siegeCamps.Add(root);
            }
        }

        void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible || !RtsMatchSetup.IsMultiMapMode)
                return;
            DrawOwnedCityStrip();
        }

        void DrawOwnedCityStrip()
        {
            var passage = RtsMultiMapPassageController.Instance;
            if (passage == null)
                return;
            // At most five cities get buttons.
            var cities = passage.OwnedCities().Take(5).ToList();
            if (cities.Count == 0)
                return;
            // Buttons are 132 wide with 6 gaps; for 3 cities the strip is 3*132 + 2*6 = 408 wide
            // and is centred horizontally.
            float width = cities.Count * 132 + (cities.Count - 1) * 6;
            float x = (Screen.width - width) * 0.5f;
            foreach (var city in cities)
            {
                if (GUI.Button(new Rect(x, 8, 132, 42), RtsUiIconRegistry.ContentWithText(UiIconId.City, city.DisplayName, "Di chuyển camera nhanh tới thành")))
                    passage.QuickTravelCamera(city.Id);
                x += 138;
            }
        }
    }
}

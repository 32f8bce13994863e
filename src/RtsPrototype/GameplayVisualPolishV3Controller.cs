/*
 * Adjusts sprites on resource nodes, units and buildings in the scene from visual records looked
 * up in ThreeKingdomsGameData, and offers an F11 debug overlay. Update handles hotkeys every
 * frame, but it runs the full world pass only once every 0.2 seconds. That pass finds every node,
 * unit and building and applies each kind's rules in turn. The first scale seen for each sprite
 * transform is cached, and later scaling is always applied to that cached base, so repeated passes
 * never compound.
 */
using UnityEngine;
using System.Collections.Generic;

namespace RtsPrototype
{
    public sealed class GameplayVisualPolishV3Controller : MonoBehaviour
    {
        /// <summary>
        /// Original local scale of each resource sprite transform, keyed by its EntityId and
        /// recorded the first time the node is processed.
        /// </summary>
        private readonly Dictionary<EntityId, Vector3> resourceBaseScales = new Dictionary<EntityId, Vector3>();
        /// <summary>
        /// Same base-scale cache for building sprites, so damage and construction multipliers are
        /// always applied to the unmodified size.
        /// </summary>
        private readonly Dictionary<EntityId, Vector3> buildingBaseScales = new Dictionary<EntityId, Vector3>();
        private float nextRefresh;
        /// <summary>
        /// Starts at "balanced" and is cycled by F12; here it is only shown in the notification and
        /// the inspector.
        /// </summary>
        private string qualityCode = "balanced";
        private bool showResources = true;
        private bool showUnits = true;
        private bool showBuildings = true;
        private bool inspector;

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F11)) inspector = !inspector;
            // Units toggles only when F4 is pressed with a Control and a Shift key held; F5 and F6
            // need no modifier.
            if (Input.GetKeyDown(KeyCode.F4) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))) { showUnits = !showUnits; }
            if (Input.GetKeyDown(KeyCode.F5)) showBuildings = !showBuildings;
            if (Input.GetKeyDown(KeyCode.F6)) showResources = !showResources;
            // F12 cycles performance to balanced to quality; any other value returns to
            // performance.
            if (Input.GetKeyDown(KeyCode.F12)) { qualityCode = qualityCode == "performance" ? "balanced" : qualityCode == "balanced" ? "quality" : "performance"; RtsTopNotification.Show("VISUAL QUALITY: " + qualityCode.ToUpperInvariant(), RtsNotificationType.Info, 3.4f); }
            // Unscaled time keeps the 0.2 s throttle running while Time.timeScale is zero.
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.2f;
            ApplyWorldVisualStates();
        }

        private void ApplyWorldVisualStates()
        {
            ResourceNode[] resources = Object.FindObjectsByType<ResourceNode>();
            foreach (ResourceNode n in resources) ApplyResource(n);
            RtsUnit[] units = Object.FindObjectsByType<RtsUnit>();
            foreach (RtsUnit u in units) ApplyUnit(u);
            RtsBuilding[] buildings = Object.FindObjectsByType<RtsBuilding>();
            foreach (RtsBuilding b in buildings) ApplyBuilding(b);
        }

        /// <summary>
        /// Nodes with zero capacity are skipped, which avoids a divide by zero in the ratio. Nodes
        /// that carry a ResourceWorldSpriteVisual are also left alone.
        /// </summary>
        private void ApplyResource(ResourceNode n)
        {
            if (n == null || n.InitialCapacity <= 0) return;
            if (n.GetComponent<ResourceWorldSpriteVisual>() != null) return;
            ResourceDepletionVisualDataRecord v = ThreeKingdomsGameData.GetResourceDepletionVisual(n.Type);
            if (v == null) return;
            SpriteRenderer sr = n.GetComponentInChildren<SpriteRenderer>();
            if (sr == null) return;
            float ratio = Mathf.Clamp01((float)n.Remaining / n.InitialCapacity);
            // With thresholds 0.25 and 0.75 (example values), 30 of 100 remaining gives 0.3, which
            // picks normal_scale. A ratio of 0.8 picks rich_scale, and 0.2 picks low_scale.
            float scale = ratio >= v.rich_threshold ? v.rich_scale : ratio <= v.low_threshold ? v.low_scale : v.normal_scale;
            EntityId key = sr.transform.GetEntityId();
            Vector3 baseScale;
            if (!resourceBaseScales.TryGetValue(key, out baseScale)) { baseScale = sr.transform.localScale; resourceBaseScales[key] = baseScale; }
            // Multiplier is floored at 0.1 so a record cannot shrink the sprite to nothing.
            sr.transform.localScale = baseScale * Mathf.Max(0.1f, scale);
            // Only the low band gets the low tint; the normal and rich bands both use the rich
            // tint.
            string tint = ratio <= v.low_threshold ? v.low_tint_hex : v.rich_tint_hex;
            sr.color = GameplayVisualDataRuntime.ParseHex(tint, Color.white);
        }


        /// <summary>
        /// Only the player team maps to the currently chosen faction; every other team uses faction
        /// 0.
        /// </summary>
        private static int ResolveFactionId(RtsTeam t)
        {
            if (t == RtsTeam.Player && FactionController.Instance != null) return (int)FactionController.Instance.CurrentFaction;
            return 0;
        }
        private static void ApplyUnit(RtsUnit u)
        {
            if (u == null || !u.IsAlive) return;
            int faction = ResolveFactionId(u.Team);
            UnitSelectionVisualDataRecord sel = ThreeKingdomsGameData.GetUnitSelectionVisual(faction);
            UnitWorldSpriteVisual asset = u.GetComponent<UnitWorldSpriteVisual>();
            if (asset == null) return;
            // Below 30% health the unit uses the LowHealth override. MaxHealth is floored at 1 to
            // prevent division by zero.
            string state = u.Health / Mathf.Max(1f, u.MaxHealth) < 0.3f ? "LowHealth" : "Idle";
            UnitStateVisualOverrideDataRecord st = ThreeKingdomsGameData.GetUnitStateVisual(u.Role, faction, state);
            SpriteRenderer anyRenderer = u.GetComponentInChildren<SpriteRenderer>();
            if (anyRenderer != null && st != null)
            {
                anyRenderer.color = GameplayVisualDataRuntime.ParseHex(st.tint_hex, Color.white);
                // Sorting order can only be raised by an override, never lowered.
                anyRenderer.sortingOrder = Mathf.Max(anyRenderer.sortingOrder, st.sorting_offset);
            }
            // Lookup is by exact child name, so the name given at creation must match.
            Transform existingRing = u.transform.Find("DB Selection Ring");
            if (u.IsSelected && existingRing == null && sel != null)
            {
                GameObject ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                ring.name = "DB Selection Ring";
                ring.transform.SetParent(u.transform, false);
                ring.transform.localPosition = new Vector3(0f, 0.03f, 0f);
                ring.transform.localScale = new Vector3(sel.ring_size, 0.015f, sel.ring_size);
                // The primitive comes with a collider, which is destroyed so the ring adds no
                // physics shape around the unit.
                Collider c = ring.GetComponent<Collider>(); if (c != null) Object.Destroy(c);
                Renderer r = ring.GetComponent<Renderer>();
                // Accessing Renderer.material gives this ring its own material instance before the
                // colour and alpha are set.
                if (r != null) { Color col = GameplayVisualDataRuntime.ParseHex(sel.ring_hex, Color.cyan); col.a = sel.selected_alpha; r.material.color = col; }
            }
            else if (!u.IsSelected && existingRing != null) Object.Destroy(existingRing.gameObject);
        }
        private void ApplyBuilding(RtsBuilding b)
        {
            if (b == null || !b.IsAlive) return;
            // MaxHealth is floored at 1, so the damage lookup gets a ratio instead of a division
            // by zero.
            BuildingDamageVisualDataRecord dmg = ThreeKingdomsGameData.GetBuildingDamageVisual(b.Health / Mathf.Max(1f, b.MaxHealth));
            BuildingConstructionVisualDataRecord build = b.IsUnderConstruction ? ThreeKingdomsGameData.GetBuildingConstructionVisual(b.ConstructionProgress) : null;
            SpriteRenderer sr = b.GetComponentInChildren<SpriteRenderer>();
            if (sr == null) return;
            EntityId key = sr.transform.GetEntityId();
            Vector3 baseScale;
            if (!buildingBaseScales.TryGetValue(key, out baseScale)) { baseScale = sr.transform.localScale; buildingBaseScales[key] = baseScale; }
            // Construction visuals take priority over damage, and their multiplier is clamped to
            // 0.7–1.2.
            if (build != null) { sr.color = GameplayVisualDataRuntime.ParseHex(build.tint_hex, Color.white); sr.transform.localScale = baseScale * Mathf.Clamp(build.scale_multiplier, 0.7f, 1.2f); return; }
            // Damage multiplier is clamped tighter, to 0.7–1.1.
            if (dmg != null) { sr.color = GameplayVisualDataRuntime.ParseHex(dmg.tint_hex, Color.white); sr.transform.localScale = baseScale * Mathf.Clamp(dmg.scale_multiplier, 0.7f, 1.1f); return; }
            // With neither record, only the base scale is restored; the colour is left as last
            // set.
            sr.transform.localScale = baseScale;
        }

        private void OnGUI()
        {
            // Draws only when the gameplay UI gate is visible and F11 has switched the inspector
            // on.
            if (!RtsGameplayUiGate.Visible) return;
            if (!inspector) return;
            GUI.Box(new Rect(12, 250, 500, 180), "VISUAL INSPECTOR 349.3.362 (F11)");
            GUI.Label(new Rect(28, 280, 470, 24), "Quality: " + qualityCode + " | Layers Ctrl+Shift+F4 Units=" + showUnits + " F5 Buildings=" + showBuildings + " F6 Resources=" + showResources);
            Ray ray = Camera.main ? Camera.main.ScreenPointToRay(Input.mousePosition) : default;
            // Missing camera or no hit within 500 units shows a hint instead of details.
            if (Camera.main == null || !Physics.Raycast(ray, out RaycastHit hit, 500f))
            { GUI.Label(new Rect(28, 306, 450, 22), "Trỏ chuột vào lính / nhà / tài nguyên để xem DB visual."); return; }
            RtsUnit u = hit.collider.GetComponentInParent<RtsUnit>();
            RtsBuilding b = hit.collider.GetComponentInParent<RtsBuilding>();
            ResourceNode n = hit.collider.GetComponentInParent<ResourceNode>();
            // One hit can belong to several types; the unit is checked first, then the building,
            // then the resource.
            if (u != null)
            {
                int faction = ResolveFactionId(u.Team);
                UnitVisualAssetDataRecord r = ThreeKingdomsGameData.GetUnitVisualAsset(u.Role, (RtsFaction)faction);
                GUI.Label(new Rect(28, 306, 460, 72), string.Format("UNIT {0} | Faction {1}\nAsset: {2}\nPos: {3}", u.Role, faction, r != null ? r.spriteKey : "fallback", u.transform.position));
            }
            else if (b != null)
            {
                // Building faction always comes from the current player faction, whatever the
                // building's team, unlike units, which go through ResolveFactionId.
                int faction = FactionController.Instance != null ? (int)FactionController.Instance.CurrentFaction : 0;
                BuildingVisualAssetDataRecord v = ThreeKingdomsGameData.GetBuildingVisualAsset(b.Type, (RtsFaction)faction);
                GUI.Label(new Rect(28, 306, 460, 72), string.Format("BUILDING {0} | HP {1:0}/{2:0}\nAsset: {3}\nPos: {4}", b.Type, b.Health, b.MaxHealth, v != null ? v.spriteKey : "procedural fallback", b.transform.position));
            }
            else if (n != null)
            {
                ResourceVisualDataRecord v = ThreeKingdomsGameData.GetResourceVisual(n.Type);
                GUI.Label(new Rect(28, 306, 460, 72), string.Format("RESOURCE {0} | {1}/{2}\nAsset: {3}\nPos: {4}", n.Type, n.Remaining, n.InitialCapacity, v != null ? v.spriteKey : "environment fallback", n.transform.position));
            }
        }
    }
}

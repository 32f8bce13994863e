/*
 * Replaces a resource object's primitive mesh with a camera-facing sprite billboard sized to a
 * fixed world height for each resource class, and for logical ore fields adds two smaller
 * decorative sprites around it. Attach is the entry point: it picks a sprite through a fallback
 * chain, hides the primitive renderers, builds the billboard with a trigger BoxCollider for
 * picking, adds this component, builds the ore cluster and refreshes once. Each LateUpdate turns
 * the sprites to the camera's rotation, and every 0.2 seconds RefreshVisualState reads the
 * ResourceNode's Remaining and InitialCapacity to hide, rescale and tint them.
 * RecoverRuntimeReferences finds lost billboards again by child object name, so the names given in
 * Attach and BuildOreFieldClusterV126 must keep matching its name tests.
 */
using UnityEngine;
using System.Collections.Generic;

namespace RtsPrototype
{
    public sealed class ResourceWorldSpriteVisual : MonoBehaviour
    {
        private Transform billboard;
        private SpriteRenderer spriteRenderer;
        private ResourceNode node;
        private Vector3 baseScale;
        /// <summary>
        /// World-space scale the primary billboard had right after Attach; the ore cluster takes
        /// its size from it, and RecoverRuntimeReferences refills it only while it is still near
        /// zero.
        /// </summary>
        private Vector3 baseWorldScaleV123;
        /// <summary>
        /// Time.time value after which LateUpdate may call RefreshVisualState again; starts at 0,
        /// so the first LateUpdate refreshes at once.
        /// </summary>
        private float nextRefresh;
        /// <summary>
        /// Target world height of the primary sprite, cached here; a value at or below 0.01 makes
        /// CanonicalPrimaryWorldScaleV146 recompute it from the node type.
        /// </summary>
        private float canonicalPrimaryHeightV146;
        /// <summary>
        /// These three lists are parallel: index i in each refers to the same decorative ore
        /// sprite, its renderer and the world scale it had when added.
        /// </summary>
        private readonly System.Collections.Generic.List<Transform> oreFieldBillboardsV125 = new System.Collections.Generic.List<Transform>();
        private readonly System.Collections.Generic.List<SpriteRenderer> oreFieldRenderersV125 = new System.Collections.Generic.List<SpriteRenderer>();
        private readonly System.Collections.Generic.List<Vector3> oreFieldBaseWorldScalesV125 = new System.Collections.Generic.List<Vector3>();

        public static void Attach(GameObject root, ResourceType type, bool logicalOreFieldV126 = false)
        {
            if (root == null) return;

            // A second Attach on the same root only refreshes references and returns, so calling
            // Attach twice never stacks extra billboards.
            if (root.GetComponent<ResourceWorldSpriteVisual>() is ResourceWorldSpriteVisual existing)
            {
                existing.RecoverRuntimeReferences();
                return;
            }

            ResourceVisualDataRecord record = ThreeKingdomsGameData.GetResourceVisual(type);
            RtsResourceFieldIdentityV131 identity = root.GetComponent<RtsResourceFieldIdentityV131>();
            // An empty kind string makes LoadResourceKind and the later kind comparisons fall back
            // to type-based choices.
            string kind = identity ? identity.Kind ?? string.Empty : string.Empty;
            Sprite sprite = null;
            if (type == ResourceType.Wood)
            {
                // Wood picks one of four tree sprites from the hash of the object's name, so trees
                // with different names can get different sprites.
                int[] variants = { 1, 2, 3, 5 };
                int index = Mathf.Abs(root.name.GetHashCode()) % variants.Length;
                sprite = ThreeKingdomsEnvironmentCatalog.LoadScenery("Tree" + variants[index]);
            }
            else
            {
                sprite = ThreeKingdomsEnvironmentCatalog.LoadResourceKind(type, kind);
            }
            // Fallbacks run in order: catalog by kind, data record sprite key, catalog by type,
            // then a fixed environment sprite per type; each one is tried only if the one before
            // it returned null.
            if (sprite == null) sprite = record != null && !string.IsNullOrWhiteSpace(record.spriteKey) ? WorldSpriteLibrary.Load(record.spriteKey, 64f) : null;
            if (sprite == null) sprite = ThreeKingdomsEnvironmentCatalog.LoadResource(type);
            if (sprite == null)
            {
                string fileName = type switch
                {
                    ResourceType.Wood => "Tree2",
                    ResourceType.Stone => "Rock2",
                    ResourceType.Gold => "Rock",
                    ResourceType.Iron => "Rock",
                    ResourceType.Silver => "Rock",
                    _ => "Bush"
                };
                sprite = WorldSpriteLibrary.Load("Sprites/Environment/" + fileName, 64f);
            }
            // When no sprite loads, the method stops before hiding anything, so the primitive mesh
            // stays visible as the only visual.
            if (sprite == null) return;

            Renderer primitiveRenderer = root.GetComponent<Renderer>();
            if (primitiveRenderer != null) primitiveRenderer.enabled = false;

            Transform primitiveDetails = root.transform.Find("Resource Visual Details");
            if (primitiveDetails != null)
                foreach (Renderer renderer in primitiveDetails.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;

            GameObject billboardGo = new GameObject(type + " Resource Sprite");
            SpriteRenderer spriteRenderer = billboardGo.AddComponent<SpriteRenderer>();
            spriteRenderer.sprite = sprite;
            // Wood and Food get a higher sorting order than ore sprites, which use 1.
            spriteRenderer.sortingOrder = type == ResourceType.Wood || type == ResourceType.Food ? 40 : 1;

            Collider collider = root.GetComponent<Collider>();
            // Without a collider the object's local scale stands in as the bounds size around its
            // position.
            Bounds bounds = collider != null ? collider.bounds : new Bounds(root.transform.position, root.transform.localScale);

            RtsResourceFieldIdentityV131 identityV122 = identity;
            // V150: World height is authoritative presentation size, not
            // a cosmetic hint scaled from sprite pixels. Keep every resource
            // class separated so a quarry is never smaller than a tin or iron
            // mine and the mineral types differ deliberately.
            float worldHeight = CanonicalWorldHeightV146(type, identityV122);
            // The sprite's local bounds height (held in pixelsPerUnit) is floored at 0.1 so the
            // division that follows cannot blow up on a flat sprite.
            float pixelsPerUnit = Mathf.Max(0.1f, sprite.bounds.size.y);
            float scale = worldHeight / pixelsPerUnit;
            // Puts the sprite's lowest point on the bottom of the bounds: with bounds.min.y 0, a
            // centered sprite of height 2 (min.y -1) and scale 9, the pivot goes to y 9, so the
            // bottom edge lands at 9 - 9 = 0.
            float yWorld = bounds.min.y - sprite.bounds.min.y * scale;
            billboardGo.transform.position = new Vector3(bounds.center.x, yWorld, bounds.center.z);
            billboardGo.transform.localScale = Vector3.one * scale;
            // Parenting with worldPositionStays true keeps the world position and scale just
            // computed, adjusting local values to the root's transform.
            billboardGo.transform.SetParent(root.transform, true);

            // The picker collider sits on the billboard, so its local size is divided by the
            // billboard scale to reach a fixed world size: width 8 at scale 9 becomes 0.889
            // locally, which is 8 world units once scaled.
            BoxCollider picker = billboardGo.AddComponent<BoxCollider>();
            float pickWidth = type == ResourceType.Wood ? 6f : type == ResourceType.Food ? 5f : 8f;
            float pickHeight = type == ResourceType.Wood ? 18f : type == ResourceType.Food ? 9f : 11f;
            float inverseScale = 1f / Mathf.Max(0.01f, scale);
            picker.center = new Vector3(0f, Mathf.Clamp(sprite.bounds.center.y, -0.5f, 0.5f), 0f);
            // Depth is 0.35 world units, but never below 0.08 in local units.
            picker.size = new Vector3(pickWidth * inverseScale, pickHeight * inverseScale, Mathf.Max(0.08f, 0.35f * inverseScale));
            picker.isTrigger = true;

            ResourceWorldSpriteVisual visual = root.AddComponent<ResourceWorldSpriteVisual>();
            visual.billboard = billboardGo.transform;
            visual.spriteRenderer = spriteRenderer;
            visual.node = root.GetComponent<ResourceNode>();
            // baseWorldScaleV123 must be set before BuildOreFieldClusterV126 runs, because the
            // cluster sizes its sprites from it.
            visual.baseScale = billboardGo.transform.localScale;
            visual.baseWorldScaleV123 = billboardGo.transform.lossyScale;
            visual.canonicalPrimaryHeightV146 = worldHeight;
            visual.BuildOreFieldClusterV126(root, sprite, type, bounds, logicalOreFieldV126);
            visual.RefreshVisualState(true);

            if (type == ResourceType.Stone || type == ResourceType.Gold || type == ResourceType.Iron || type == ResourceType.Silver)
            {
                // The log uses the identity's Kind when one exists, otherwise the type name.
                string finalKind = identity != null ? identity.Kind : type.ToString();
                string regionId = root.GetComponentInParent<RtsBattlefieldResourceRegionV113>()?.RegionId ?? "unowned";
                Debug.Log($"[ResourceVisual V146] region={regionId} • kind={finalKind} • type={type} • sprite={sprite.name} • logicalField={(logicalOreFieldV126 ? "YES" : "NO")} • canonicalHeight={worldHeight:0.0} • clusterRocks={visual.oreFieldBillboardsV125.Count + 1} • spriteHeight={sprite.bounds.size.y:0.00}");
            }
        }

        /// <summary>
        /// Kind strings checked case-insensitively win over the resource type; an unknown kind
        /// falls through to the type rules, and a type none of them match gets 3.
        /// </summary>
        private static float CanonicalWorldHeightV146(ResourceType type, RtsResourceFieldIdentityV131 identity)
        {
            string kind = identity ? identity.Kind ?? string.Empty : string.Empty;
            if (string.Equals(kind, "stone_quarry", System.StringComparison.OrdinalIgnoreCase)) return 18f;
            if (string.Equals(kind, "tin_mine", System.StringComparison.OrdinalIgnoreCase)) return 16f;
            if (string.Equals(kind, "silver_mine", System.StringComparison.OrdinalIgnoreCase)) return 16f;
            if (string.Equals(kind, "gold_mine", System.StringComparison.OrdinalIgnoreCase)) return 17f;
            if (string.Equals(kind, "iron_mine", System.StringComparison.OrdinalIgnoreCase)) return 17f;
            if (type == ResourceType.Wood) return 20f;
            if (type == ResourceType.Food) return 12f;
            if (type == ResourceType.Stone) return 18f;
            if (type == ResourceType.Gold || type == ResourceType.Iron) return 17f;
            if (type == ResourceType.Silver) return 16f;
            return 3f;
        }

        /// <summary>
        /// Returns a uniform world scale that makes the current sprite's local height equal the
        /// wanted world height, e.g. height 18 over a sprite 2 units tall gives scale 9.
        /// </summary>
        private Vector3 CanonicalPrimaryWorldScaleV146()
        {
            // Without a sprite there is nothing to measure, so the scale saved at Attach time is
            // returned as it is.
            if (spriteRenderer == null || spriteRenderer.sprite == null) return baseWorldScaleV123;

            RtsResourceFieldIdentityV131 identity = GetComponent<RtsResourceFieldIdentityV131>();
            float wantedHeight = canonicalPrimaryHeightV146 > 0.01f
                ? canonicalPrimaryHeightV146
                : CanonicalWorldHeightV146(node != null ? node.Type : ResourceType.Stone, identity);
            // Caching the result means later calls reuse the same height even if the identity
            // component changes.
            canonicalPrimaryHeightV146 = wantedHeight;
            float pixelsPerUnit = Mathf.Max(0.1f, spriteRenderer.sprite.bounds.size.y);
            float scale = wantedHeight / pixelsPerUnit;
            return Vector3.one * scale;
        }

        /// <summary>
        /// V126: a mine must read as an ore FIELD, not one lonely stone or a
        /// collection of detached quarries. These are decorative child
        /// billboards of the one logical ResourceNode; all of them carry the
        /// same sprite and keep the ore material palette.
        /// </summary>
        private void BuildOreFieldClusterV126(GameObject root, Sprite sprite, ResourceType type, Bounds bounds, bool logicalOreFieldV126)
        {
            // Only ore types with logicalOreFieldV126 set get a cluster; every other case leaves
            // the three lists empty.
            if (root == null || sprite == null) return;
            if (!(type == ResourceType.Stone || type == ResourceType.Gold || type == ResourceType.Iron || type == ResourceType.Silver)) return;
            if (!logicalOreFieldV126) return;

            Vector3[] offsets = { new Vector3(-6.5f, 0f, -3f), new Vector3(6f, 0f, -2.5f) };
            float[] scales = { 0.42f, 0.36f };
            // If the saved world scale is near zero, the billboard's current world scale is used,
            // so billboard must already be assigned when this runs.
            Vector3 referenceScale = baseWorldScaleV123.sqrMagnitude > 0.0001f ? baseWorldScaleV123 : billboard.lossyScale;

            for (int i = 0; i < offsets.Length; i++)
            {
                // Names contain "Resource Field Sprite" so RecoverRuntimeReferences can collect
                // them, while not ending in " Resource Sprite" so they are never taken for the
                // primary billboard.
                GameObject clone = new GameObject(type + " Resource Field Sprite " + (i + 1));
                SpriteRenderer oreRenderer = clone.AddComponent<SpriteRenderer>();
                oreRenderer.sprite = sprite;
                oreRenderer.sortingOrder = i % 2 == 0 ? 0 : 1;

                Vector3 offset = offsets[i];
                Vector3 localScale = referenceScale * scales[i];

                // Same ground-contact formula as the primary sprite, using the clone's smaller
                // scale so its bottom also rests on bounds.min.y.
                float pivotWorldY = bounds.min.y - sprite.bounds.min.y * Mathf.Abs(localScale.y);
                clone.transform.position = new Vector3(bounds.center.x + offset.x, pivotWorldY, bounds.center.z + offset.z);
                clone.transform.localScale = localScale;
                clone.transform.SetParent(root.transform, true);
                oreFieldBillboardsV125.Add(clone.transform);
                oreFieldRenderersV125.Add(oreRenderer);
                oreFieldBaseWorldScalesV125.Add(clone.transform.lossyScale);
            }
        }

        private void OnEnable()
        {
            // Re-links references each time the component is enabled, since the serialized state
            // may lack the billboard, node or cluster lists.
            RecoverRuntimeReferences();
        }

        private void RecoverRuntimeReferences()
        {
            if (node == null) node = GetComponent<ResourceNode>();
            if (billboard == null || spriteRenderer == null)
            {
                foreach (SpriteRenderer renderer in GetComponentsInChildren<SpriteRenderer>(true))
                {
                    if (renderer == null) continue;
                    // The primary billboard is matched only by the " Resource Sprite" suffix that
                    // Attach gives it; the first such child wins.
                    if (renderer.gameObject.name.EndsWith(" Resource Sprite"))
                    {
                        billboard = renderer.transform;
                        spriteRenderer = renderer;
                        break;
                    }
                }
            }
            // Without a usable primary sprite nothing else can be rebuilt, so the cluster and
            // picker steps are skipped.
            if (billboard == null || spriteRenderer == null || spriteRenderer.sprite == null) return;
            if (baseScale.sqrMagnitude < 0.0001f) baseScale = billboard.localScale;
            if (baseWorldScaleV123.sqrMagnitude < 0.0001f) baseWorldScaleV123 = billboard.lossyScale;
            // The cluster lists are refilled only when empty, so repeated calls do not add the
            // same sprites twice.
            if (oreFieldBillboardsV125.Count == 0)
            {
                foreach (SpriteRenderer renderer in GetComponentsInChildren<SpriteRenderer>(true))
                {
                    if (renderer == null || !renderer.gameObject.name.Contains("Resource Field Sprite")) continue;
                    oreFieldBillboardsV125.Add(renderer.transform);
                    oreFieldRenderersV125.Add(renderer);
                    oreFieldBaseWorldScalesV125.Add(renderer.transform.lossyScale);
                }
            }
            BoxCollider picker = billboard.GetComponent<BoxCollider>();
            if (picker == null) picker = billboard.gameObject.AddComponent<BoxCollider>();
            // Here inverseScale holds the billboard's world Y scale itself and sizes are divided
            // by it, giving the same world size as the multiply in Attach.
            float inverseScale = Mathf.Max(0.01f, billboard.lossyScale.y);
            // With no node both sizes fall back to the 8 by 11 ore values.
            float pickWidth = node != null && node.Type == ResourceType.Wood ? 6f : node != null && node.Type == ResourceType.Food ? 5f : 8f;
            float pickHeight = node != null && node.Type == ResourceType.Wood ? 18f : node != null && node.Type == ResourceType.Food ? 9f : 11f;
            picker.center = new Vector3(0f, Mathf.Clamp(spriteRenderer.sprite.bounds.center.y, -0.5f, 0.5f), 0f);
            picker.size = new Vector3(pickWidth / inverseScale, pickHeight / inverseScale, Mathf.Max(0.08f, 0.35f / inverseScale));
            picker.isTrigger = true;
        }

        /// <summary>
        /// Returns a size factor from 0.38 at empty to 1 at full for non-ore nodes, e.g. half
        /// remaining gives Lerp(0.38, 1, 0.5) = 0.69.
        /// </summary>
        private float RemainingScale01()
        {
            if (node == null || node.InitialCapacity <= 0) return 1f;
            // Ore deposits keep their full size; only the gatherable biomass
            // may gently shrink as it empties.
            if (node.Type == ResourceType.Stone || node.Type == ResourceType.Gold || node.Type == ResourceType.Iron || node.Type == ResourceType.Silver) return 1f;
            // The float cast keeps the division from truncating to 0 or 1.
            float ratio = Mathf.Clamp01((float)node.Remaining / node.InitialCapacity);
            return Mathf.Lerp(0.38f, 1f, ratio);
        }

        /// <summary>
        /// Returns 1 for ore, and for other resources 1 when the main camera is closer than the
        /// rule's farDistance, otherwise farScale clamped to between 0.65 and 1.
        /// </summary>
        private float LodScale01()
        {
            if (node != null)
            {
                if (node.Type == ResourceType.Stone || node.Type == ResourceType.Gold || node.Type == ResourceType.Iron || node.Type == ResourceType.Silver) return 1f;
            }

            // Missing camera or missing "resource" rule both leave the sprite at full size.
            if (Camera.main == null) return 1f;
            VisualLodRuleDataRecord rule = ThreeKingdomsGameData.GetVisualLodRule("resource");
            if (rule == null) return 1f;
            float distance = Vector3.Distance(Camera.main.transform.position, transform.position);
            return distance < rule.farDistance ? 1f : Mathf.Clamp(rule.farScale, 0.65f, 1f);
        }

        /// <summary>
        /// Re-seats the primary sprite on the bottom of the collider bounds after a scale change,
        /// using the same formula as Attach with the current world scale.
        /// </summary>
        private void AlignPrimaryToTerrainV151()
        {
            if (billboard == null || spriteRenderer == null || spriteRenderer.sprite == null) return;

            Collider collider = GetComponent<Collider>();
            // Without a collider the object's position with a unit box is used.
            Bounds bounds = collider != null ? collider.bounds : new Bounds(transform.position, Vector3.one);
            Vector3 scale = billboard.lossyScale;
            float pivotWorldY = bounds.min.y - spriteRenderer.sprite.bounds.min.y * Mathf.Abs(scale.y);
            billboard.position = new Vector3(bounds.center.x, pivotWorldY, bounds.center.z);
        }

        public void RefreshVisualState(bool force = false)
        {
            if (node == null || billboard == null || spriteRenderer == null) return;

            // A node with no initial capacity counts as full for tinting.
            float ratio = node.InitialCapacity > 0 ? Mathf.Clamp01((float)node.Remaining / node.InitialCapacity) : 1f;
            bool empty = node.Remaining <= 0;

            // A child named "V153 Natural Mine" is shown only while the node still has resources.
            Transform naturalMineRoot = transform.Find("V153 Natural Mine");
            bool naturalMinePresent = naturalMineRoot != null;
            if (naturalMineRoot != null)
                naturalMineRoot.gameObject.SetActive(!empty);

            // V153: when the natural mine is present it supplies the visible
            // mass; this central sprite would otherwise duplicate it.
            spriteRenderer.enabled = !empty && !naturalMinePresent;

            BoxCollider picker = billboard.GetComponent<BoxCollider>();
            // Turning off the picker stops an emptied node from being picked through its sprite.
            if (picker != null) picker.enabled = !empty;

            if (empty)
            {
                // When empty, the cluster sprites are hidden and all scaling and tinting is
                // skipped.
                for (int i = 0; i < oreFieldRenderersV125.Count; i++)
                    if (oreFieldRenderersV125[i] != null) oreFieldRenderersV125[i].enabled = false;
                return;
            }

            float visualScale = RemainingScale01() * LodScale01();

            // Each parent scale axis is made positive and floored at 0.0001 so the divisions below
            // can't divide by zero.
            Vector3 parentScale = billboard.parent != null ? billboard.parent.lossyScale : Vector3.one;
            Vector3 safeParentScale = new Vector3(
                Mathf.Max(0.0001f, Mathf.Abs(parentScale.x)),
                Mathf.Max(0.0001f, Mathf.Abs(parentScale.y)),
                Mathf.Max(0.0001f, Mathf.Abs(parentScale.z)));
            // Compose the per-sprite world height with the parent's scale so
            // the sprite keeps its canonical world size.
            Vector3 desiredWorldScale = CanonicalPrimaryWorldScaleV146() * visualScale;
            // Local scale is desired world scale divided by the parent's world scale, e.g. desired
            // 9 under a parent scaled 2 gives local 4.5.
            billboard.localScale = new Vector3(
                desiredWorldScale.x / safeParentScale.x,
                desiredWorldScale.y / safeParentScale.y,
                desiredWorldScale.z / safeParentScale.z);

            // Only Wood and Food shrink with depletion, so only they need re-seating on the
            // ground; ore keeps the position set at Attach.
            if (node.Type == ResourceType.Wood || node.Type == ResourceType.Food)
                AlignPrimaryToTerrainV151();

            RtsResourceFieldIdentityV131 identity = GetComponent<RtsResourceFieldIdentityV131>();
            string visualKind = identity ? identity.Kind ?? string.Empty : string.Empty;
            // The && binds first, so the silver tint applies to Silver-type nodes or to any node
            // whose kind is "silver_mine"; otherwise "tin_mine" gets its own tint and everything
            // else a warm tint fading to white.
            Color baseColor = node != null && node.Type == ResourceType.Silver || string.Equals(visualKind, "silver_mine", System.StringComparison.OrdinalIgnoreCase)
                ? Color.Lerp(new Color(0.60f, 0.70f, 0.82f, 0.96f), new Color(0.94f, 0.97f, 1.00f, 1f), Mathf.Lerp(0.30f, 1.00f, ratio))
                : string.Equals(visualKind, "tin_mine", System.StringComparison.OrdinalIgnoreCase)
                ? Color.Lerp(new Color(0.62f, 0.70f, 0.75f, 0.96f), new Color(0.86f, 0.92f, 0.95f, 1f), Mathf.Lerp(0.30f, 1.00f, ratio))
                : Color.Lerp(new Color(0.72f, 0.66f, 0.52f, 0.94f), Color.white, Mathf.Lerp(0.35f, 1.00f, ratio));
            spriteRenderer.color = baseColor;

            for (int i = 0; i < oreFieldRenderersV125.Count; i++)
            {
                SpriteRenderer oreRenderer = oreFieldRenderersV125[i];
                // Indexes are guarded against the lists differing in length, and destroyed entries
                // are skipped.
                Transform oreBillboard = i < oreFieldBillboardsV125.Count ? oreFieldBillboardsV125[i] : null;
                if (oreRenderer == null || oreBillboard == null) continue;
                oreRenderer.enabled = !empty && !naturalMinePresent;
                if (!empty && !naturalMinePresent)
                {
                    Vector3 cloneParentScale = oreBillboard.parent != null ? oreBillboard.parent.lossyScale : Vector3.one;
                    Vector3 safeCloneScale = new Vector3(
                        Mathf.Max(0.0001f, Mathf.Abs(cloneParentScale.x)),
                        Mathf.Max(0.0001f, Mathf.Abs(cloneParentScale.y)),
                        Mathf.Max(0.0001f, Mathf.Abs(cloneParentScale.z)));
                    // Decorative field ore keeps its own authored subordinate
                    // size relative to the primary sprite.
                    float[] scales = { 0.42f, 0.36f };
                    // Sprites past the first two, which only RecoverRuntimeReferences can collect,
                    // use 0.38.
                    float subordinate = i < scales.Length ? scales[i] : 0.38f;
                    // Cluster sprites follow the primary's canonical scale and the same depletion
                    // and distance factor, so they keep their ratio to it.
                    Vector3 cloneWorldScale = CanonicalPrimaryWorldScaleV146() * subordinate * visualScale;
                    oreBillboard.localScale = new Vector3(
                        cloneWorldScale.x / safeCloneScale.x,
                        cloneWorldScale.y / safeCloneScale.y,
                        cloneWorldScale.z / safeCloneScale.z);
                    oreRenderer.color = baseColor;
                }
            }
        }

        private void LateUpdate()
        {
            // A missing picker collider also triggers recovery, because RecoverRuntimeReferences
            // adds one back.
            if (billboard == null || spriteRenderer == null || billboard.GetComponent<BoxCollider>() == null)
            {
                RecoverRuntimeReferences();
                if (billboard == null || spriteRenderer == null) return;
            }
            if (Camera.main == null) return;
            // Copying the camera's rotation keeps each sprite plane parallel to the view rather
            // than pointed at the camera position.
            billboard.rotation = Camera.main.transform.rotation;
            for (int i = 0; i < oreFieldBillboardsV125.Count; i++)
                if (oreFieldBillboardsV125[i] != null) oreFieldBillboardsV125[i].rotation = Camera.main.transform.rotation;

            // Resource depletion is driven by the real carry/gather system rather
            // than a separate animation script. Refresh at a modest cadence so LOD
            // and remaining-capacity shrink remain current without a per-frame
            // material write.
            if (Time.time >= nextRefresh)
            {
                // Refresh is limited to once per 0.2 seconds of game time; a call with force false
                // still does the full refresh.
                nextRefresh = Time.time + 0.20f;
                RefreshVisualState();
            }
        }
    }
}

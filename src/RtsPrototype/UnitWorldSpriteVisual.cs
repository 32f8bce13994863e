/*
 * Replaces a unit's primitive body with a textured quad that faces the camera's yaw, and adds a
 * ground shadow, a team ring, a status aura, rank pips, a crest and a name label, all under a
 * "World Sprite Visual" child group. TryAttach builds this group once, or reuses the first
 * component that already owns a sprite. OnEnable and EnsureFullBodyPresentation re-find the parts
 * by their child names and rebind the texture and atlas cell. Every LateUpdate picks a direction
 * and animation atlas cell, squashes and tilts the quad from the attack, hit, heal and death
 * pulses, stands it on sampled ground height, and moves a trigger box to match it. About once a
 * second, an audit removes duplicate components and stray sprite groups.
 */
using UnityEngine;
using UnityEngine.AI;

namespace RtsPrototype
{
    public sealed class UnitWorldSpriteVisual : MonoBehaviour
    {
        /// <summary>
        /// CellInset shrinks each atlas cell by this many UV units on every side.
        /// MinimumVerticalProjection is the floor on the camera-tilt cosine, so the height stretch
        /// is never more than 1/0.48 ≈ 2.08×. GroundClearance lifts the quad's bottom edge above
        /// the ground, and it also sets the depth of the selection box.
        /// </summary>
        const float CellInset = 0.0035f, MinimumVerticalProjection = 0.48f, GroundClearance = 0.12f;
        /// <summary>
        /// selectionProxyV177 is a sibling of the quad under the same group, and it carries a
        /// trigger BoxCollider that copies the quad's transform.
        /// </summary>
        Transform sprite, selectionProxyV177;
        Renderer spriteRenderer;
        NavMeshAgent agent;
        RtsUnit unit;
        GameObject statusAura;
        Renderer statusAuraRenderer;
        GameObject[] rankPips;
        GameObject rankCrown, selectionLabel;
        /// <summary>
        /// restingPosition is only used when no main camera exists. baseScale and baseWorldSize
        /// hold the height before tilt compensation, which LateUpdate applies again every frame.
        /// </summary>
        Vector3 restingPosition, baseScale;
        Vector2 baseWorldSize;
        /// <summary>
        /// facing is ±1 and is multiplied into the x scale to mirror the quad. The timestamps use
        /// Time.time. A deathStarted or other start time of 0 means the effect has not started.
        /// </summary>
        float groundOffset, phaseOffset, facing = 1f, attackStarted, attackUntil, hitStarted, hitUntil, healStarted, healUntil, deathStarted;
        bool selected, holdGround, defensiveStance, noAttackStance;
        /// <summary>
        /// Remembers the fog state, so that a renderer rebuilt later gets the same enabled flag.
        /// </summary>
        bool fogVisible = true;
        // The atlas cell bound together with the quad's texture, so the audit re-stamps that cell.
        Rect? boundCellUv;
        /// <summary>
        /// The audit and ground-sample timers use Time.unscaledTime, so they keep running while the
        /// game is paused or time-scaled.
        /// </summary>
        float nextDuplicateVisualAudit;
        float nextGroundSample;
        float sampledGroundWorldY;
        /// <summary>
        /// Stays false until a full presentation pass has run. LateUpdate keeps calling
        /// EnsureFullBodyPresentation until it is true.
        /// </summary>
        bool fullBodyPresentationApplied;
        /// <summary>
        /// A change of direction or animation state resets the frame index and frame timer.
        /// </summary>
        string currentDirection = "down", currentAnimationState = "idle";
        float nextDirectionalFrameRefresh;
        int animationFrameIndex;
        float nextAnimationFrame;

        /// <summary>
        /// Returns false only when root is null or neither the role texture nor the shared unit
        /// atlas can be loaded. When the role texture is missing, the fallback sizes, centre
        /// heights and UVs are used instead of the catalog spec.
        /// </summary>
        public static bool TryAttach(GameObject root, Transform primitiveDetails, RtsTeam team, RtsUnitRole role)
        {
            var spec = ThreeKingdomsWorldSpriteCatalog.GetUnit(role);
            var texture = Resources.Load<Texture2D>(spec.ResourcePath);
            bool hasRoleSpecificTexture = texture != null;
            if (texture == null) texture = Resources.Load<Texture2D>("Sprites/UnitWorldAtlas");
            if (root == null || texture == null) return false;

            // Picks the first existing component that still holds a sprite. Every other instance
            // on the root is disabled and destroyed, and the new group is not built.
            var primaryExisting = root.GetComponents<UnitWorldSpriteVisual>();
            UnitWorldSpriteVisual primary = null;
            for (int i = 0; i < primaryExisting.Length; i++)
            {
                if (primaryExisting[i] == null || primaryExisting[i].sprite == null) continue;
                primary = primaryExisting[i]; break;
            }
            if (primary != null)
            {
                primary.NormalizeWorldSpriteHierarchy();
                foreach (var other in primaryExisting)
                {
                    if (other == null || other == primary) continue;
                    other.enabled = false; Destroy(other);
                }
                var existingRenderer = root.GetComponent<Renderer>();
                if (existingRenderer != null) existingRenderer.enabled = false;
                if (primitiveDetails != null) primitiveDetails.gameObject.SetActive(false);
                return true;
            }

            // Passes null as the group to keep, so every leftover "World Sprite Visual" child is
            // removed before a fresh one is made.
            DisableOrphanWorldSpriteGroups(root.transform, null);
            var primitiveRenderer = root.GetComponent<Renderer>(); if (primitiveRenderer != null) primitiveRenderer.enabled = false;
            if (primitiveDetails != null) primitiveDetails.gameObject.SetActive(false);
            // The group cancels the root's scale, so sizes set on its children are world units.
            var group = CreateCompensatedGroup(root.transform);
            float offset = FindGroundOffset(root);
            CreateGroundShadow(group, role, offset);
            CreateFactionRing(group, team, role, offset);

            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "Full Body Unit Sprite";
            go.transform.SetParent(group, false);
            // The quad's own collider is removed. Clicks hit the separate trigger box instead.
            var collider = go.GetComponent<Collider>(); if (collider != null) Destroy(collider);
            Vector2 size = hasRoleSpecificTexture ? spec.Size : GetRoleSize(role);
            float centerHeight = hasRoleSpecificTexture ? spec.CenterHeight : GetCenterHeight(role);
            // Tilt compensation divides the height by the cosine of the camera's pitch. Example: a
            // camera pitched so that up·up = cos 55° ≈ 0.574 turns a height of 2.7 into 4.70. With
            // the 0.48 floor, the height never goes above 2.7/0.48 = 5.625. With no main camera,
            // cos 55° is used.
            float compensationCosine = Camera.main != null ? Mathf.Max(MinimumVerticalProjection, Mathf.Abs(Vector3.Dot(Camera.main.transform.up, Vector3.up))) : Mathf.Cos(55f * Mathf.Deg2Rad);
            float projectionCompensation = size.y / compensationCosine;
            Rect uv = hasRoleSpecificTexture ? spec.Uv : SpriteCombatVfx.GetWorldUnitUv(role);
            var renderer = go.GetComponent<Renderer>();
            ConfigureMaterial(renderer, texture, uv, role, team);
            // The quad is centred on its origin. Raising it by half its stretched height puts its
            // bottom edge at the ground offset plus the clearance.
            go.transform.localPosition = new Vector3(0f, offset + GroundClearance + projectionCompensation * 0.5f, 0f);
            go.transform.localScale = new Vector3(size.x, projectionCompensation, 1f);
            // On an active object, AddComponent runs Awake and OnEnable at once. The new component
            // may therefore already find the quad by its name before the fields below are
            // assigned.
            var visual = root.AddComponent<UnitWorldSpriteVisual>();
            visual.sprite = go.transform; visual.spriteRenderer = renderer; visual.agent = root.GetComponent<NavMeshAgent>(); visual.unit = root.GetComponent<RtsUnit>();
            visual.restingPosition = go.transform.localPosition; visual.baseScale = new Vector3(size.x, size.y, 1f); visual.baseWorldSize = size; visual.groundOffset = offset;
            // Spreads idle and breathing sine phases by position, so neighbours don't bob in step.
            // Example: x = 10, z = 20 gives 1.7 + 2.2 = 3.9 radians.
            visual.phaseOffset = root.transform.position.x * 0.17f + root.transform.position.z * 0.11f;
            // Needs unit to be assigned first, because it ends with RefreshRank.
            visual.CreateStatusVisuals(group, role, offset, centerHeight, size.y);
            visual.fullBodyPresentationApplied = true;
            visual.NormalizeWorldSpriteHierarchy();
            return true;
        }
        void Awake() { unit = GetComponent<RtsUnit>(); RecoverRuntimeReferences(); }
        void OnEnable()
        {
            RecoverRuntimeReferences();
            EnsureFullBodyPresentation();
            // The first audit runs 0.1 s after enable, not at once.
            nextDuplicateVisualAudit = Time.unscaledTime + 0.1f;
        }
        /// <summary>
        /// Re-enables the component and rebuilds the quad, selection box, scale and world position
        /// from current data. It returns early, leaving the flag unset, when no sprite or RtsUnit
        /// can be found.
        /// </summary>
        public void EnsureFullBodyPresentation()
        {
            enabled = true;
            RecoverRuntimeReferences();
            if (sprite == null || unit == null) return;
            var legacyBillboard = sprite.GetComponent<BillboardSpriteEffect>();
            if (legacyBillboard != null) { legacyBillboard.enabled = false; Destroy(legacyBillboard); }
            var spec = ThreeKingdomsWorldSpriteCatalog.GetUnit(unit.Role);
            var faction = FactionController.Instance != null ? FactionController.Instance.CurrentFaction : RtsFaction.Wei;
            var visualAsset = ThreeKingdomsGameData.GetUnitVisualAsset(unit.Role, faction);
            // A per-faction visual asset replaces the catalog spec only when its sprite key
            // actually loads a texture.
            if (visualAsset != null && !string.IsNullOrWhiteSpace(visualAsset.spriteKey) && Resources.Load<Texture2D>(visualAsset.spriteKey) != null)
            {
                var cellUv = new Rect(0f,0f,1f,1f);
                // An atlas cell is used only when both the column and row counts are above 1. A
                // single-row or single-column strip uses the whole texture.
                if (visualAsset.atlasColumns > 1 && visualAsset.atlasRows > 1 && visualAsset.atlasColumn >= 0 && visualAsset.atlasRow >= 0)
                {
                    float cellW=1f/visualAsset.atlasColumns, cellH=1f/visualAsset.atlasRows;
                    // Rows count down from the top, while UV y counts up. Example: 4 columns, 3
                    // rows, column 1, row 0 gives x = 0.25, y = (3−1−0)·0.333 = 0.667, and a size
                    // of 0.25×0.333.
                    cellUv=new Rect(visualAsset.atlasColumn*cellW,(visualAsset.atlasRows-1-visualAsset.atlasRow)*cellH,cellW,cellH);
                }
                // Both world dimensions are floored at 0.2.
                spec=new ThreeKingdomsWorldSpriteCatalog.UnitSpriteSpec(visualAsset.spriteKey,cellUv,new Vector2(Mathf.Max(0.2f,visualAsset.worldWidth),Mathf.Max(0.2f,visualAsset.worldHeight)),visualAsset.centerHeight);
            }
            var quadRenderer = EnsureQuadRenderer(spec);
            if (quadRenderer == null) return;
            EnsureSelectionProxyV98();
            // The depth effect is added only for assets whose render mode is "pseudo3d"
            // (case-insensitive). It is added once and reconfigured on each call.
            if (visualAsset!=null && string.Equals(visualAsset.renderMode,"pseudo3d",System.StringComparison.OrdinalIgnoreCase))
            {
                var depth=sprite.GetComponent<Pseudo3DSpriteDepthEffect>(); if(depth==null)depth=sprite.gameObject.AddComponent<Pseudo3DSpriteDepthEffect>(); depth.Configure(quadRenderer as MeshRenderer);
            }
            var camera=Camera.main;
            float cos=camera!=null?Mathf.Max(MinimumVerticalProjection,Mathf.Abs(Vector3.Dot(camera.transform.up,Vector3.up))):Mathf.Cos(55f*Mathf.Deg2Rad);
            float projection=spec.Size.y/cos;
            sprite.localScale=new Vector3(spec.Size.x,projection,1f);
            if(camera!=null)sprite.rotation=Quaternion.Euler(0f,camera.transform.eulerAngles.y,0f);
            // Forces a new ground sample, ignoring the 0.2 s cache.
            groundOffset=FindGroundOffset(gameObject); float terrainY=ResolveGroundWorldY(true);
            sprite.position=new Vector3(transform.position.x,terrainY+GroundClearance+projection*0.5f,transform.position.z);
            baseScale=new Vector3(spec.Size.x,spec.Size.y,1f); baseWorldSize=spec.Size; fullBodyPresentationApplied=true;
            EnsureSelectionLabel(unit.Role);
        }
        /// <summary>
        /// Moves click detection from the quad onto a named sibling trigger box. It reuses an
        /// existing box before it creates one, and does nothing when the quad has no parent.
        /// </summary>
        void EnsureSelectionProxyV98()
        {
            if(sprite==null)return;
            var oldCollider=sprite.GetComponent<BoxCollider>(); if(oldCollider!=null)Destroy(oldCollider);
            Transform parent=sprite.parent;
            if(parent==null)return;
            if(selectionProxyV177==null)
            {
                var existing=parent.Find("Unit Selection Proxy V177");
                if(existing != null)selectionProxyV177=existing;
            }
            if(selectionProxyV177 == null)
            {
                var proxy=new GameObject("Unit Selection Proxy V177");
                proxy.transform.SetParent(parent,false);
                selectionProxyV177=proxy.transform;
            }
            var collider=selectionProxyV177.GetComponent<BoxCollider>();
            if(collider==null)collider=selectionProxyV177.gameObject.AddComponent<BoxCollider>();
            collider.isTrigger=true;
            collider.center=Vector3.zero;
            // The box is a unit square in x and y. The sync step below scales it by the quad's
            // scale, so its face matches the quad and its depth stays thin.
            collider.size=new Vector3(1f,1f,GroundClearance);
            SyncSelectionProxyV177();
        }
        void SyncSelectionProxyV177()
        {
            if(sprite==null||selectionProxyV177==null)return;
            selectionProxyV177.position=sprite.position;
            selectionProxyV177.rotation=sprite.rotation;
            var scale=sprite.localScale;
            // Uses absolute values with a 0.001 floor, because a mirrored quad has a negative x
            // scale. Both objects share the same parent, so copying the local scale matches their
            // sizes.
            selectionProxyV177.localScale=new Vector3(Mathf.Max(0.001f,Mathf.Abs(scale.x)),Mathf.Max(0.001f,Mathf.Abs(scale.y)),Mathf.Max(0.001f,Mathf.Abs(scale.z)));
        }
        /// <summary>
        /// Swaps any SpriteRenderer on the quad for a MeshFilter and MeshRenderer, then binds the
        /// texture and atlas cell. If the spec's texture is missing, it uses the shared unit atlas
        /// with the role's fallback UV. It returns null when no texture loads.
        /// </summary>
        Renderer EnsureQuadRenderer(ThreeKingdomsWorldSpriteCatalog.UnitSpriteSpec spec)
        {
            if (sprite == null) return null;
            var texture=Resources.Load<Texture2D>(spec.ResourcePath); var uv=spec.Uv;
            if(texture==null){texture=Resources.Load<Texture2D>("Sprites/UnitWorldAtlas");uv=SpriteCombatVfx.GetWorldUnitUv(unit.Role);} if(texture==null)return null;
            var primitiveVisual=sprite.GetComponent<SpriteRenderer>(); if(primitiveVisual!=null)primitiveVisual.enabled=false;
            var meshFilter=sprite.GetComponent<MeshFilter>(); if(meshFilter==null)meshFilter=sprite.gameObject.AddComponent<MeshFilter>();
            if(meshFilter.sharedMesh==null)meshFilter.sharedMesh=CreateUnitQuadMesh();
            var mesh=sprite.GetComponent<MeshRenderer>(); if(mesh==null)mesh=sprite.gameObject.AddComponent<MeshRenderer>();
            // boundCellUv records the cell just bound, so the hierarchy audit can stamp it again
            // later.
            mesh.enabled=fogVisible; ConfigureMaterial(mesh,texture,uv,unit.Role,unit.Team); spriteRenderer=mesh; boundCellUv=uv;
            // The SpriteRenderer is disabled first and destroyed last, so it never draws again
            // even though Destroy waits until the end of the frame.
            if(primitiveVisual!=null)Destroy(primitiveVisual); return mesh;
        }
        public void SetFogVisibility(bool visible)
        {
            // When the value is unchanged and a renderer exists, it only reapplies the enabled
            // flag and skips the rebind.
            if(fogVisible==visible && spriteRenderer != null) { spriteRenderer.enabled=visible; return; }
            fogVisible=visible;
            RecoverRuntimeReferences();
            // Fog hides the renderer, not the GameObject, so the quad object is kept active and
            // can still be updated.
            if(sprite!=null) sprite.gameObject.SetActive(true);
            if(spriteRenderer!=null) spriteRenderer.enabled=visible;
        }
        static Mesh CreateUnitQuadMesh()
        {
            var mesh=new Mesh{name="Runtime Full Body Unit Quad"};
            // A unit quad centred on the origin with 0–1 UVs. ApplyAtlasCellUv later remaps these
            // UVs to a cell.
            mesh.vertices=new[]{new Vector3(-.5f,-.5f,0),new Vector3(.5f,-.5f,0),new Vector3(-.5f,.5f,0),new Vector3(.5f,.5f,0)};
            mesh.uv=new[]{new Vector2(0,0),new Vector2(1,0),new Vector2(0,1),new Vector2(1,1)};
            mesh.triangles=new[]{0,2,1,2,3,1}; mesh.RecalculateBounds(); mesh.RecalculateNormals(); return mesh;
        }
        /// <summary>
        /// Returns the highest ground point under the unit. Results are cached for 0.2 s unless
        /// force is set.
        /// </summary>
        float ResolveGroundWorldY(bool force=false)
        {
            if(!force&&Time.unscaledTime<nextGroundSample)return sampledGroundWorldY;
            nextGroundSample=Time.unscaledTime+0.2f;
            // Sample from a higher origin so the probe is never inside an existing terrain, cliff-face, ledge or prop collider.
            var hits=Physics.RaycastAll(transform.position+Vector3.up*7f,Vector3.down,18f,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore); float maximum=float.NegativeInfinity;
            // Skips hits on this unit, its children, any unit, building or resource node, so the
            // sprite stands on terrain and props rather than on other entities. The 18-unit ray
            // from 7 above reaches 11 below the unit.
            for(int index=0;index<hits.Length;index++){var collider=hits[index].collider;if(collider==null||collider.transform==transform||collider.transform.IsChildOf(transform)||collider.GetComponentInParent<RtsUnit>()!=null||collider.GetComponentInParent<RtsBuilding>()!=null||collider.GetComponentInParent<ResourceNode>()!=null)continue; if(hits[index].point.y>maximum)maximum=hits[index].point.y;}
            // If the ray finds nothing, it uses the NavMesh within 3 units. If that also fails, it
            // uses the unit's own height plus groundOffset.
            if(float.IsNegativeInfinity(maximum)){ NavMeshHit navmeshHit; if(NavMesh.SamplePosition(transform.position,out navmeshHit,3f,NavMesh.AllAreas))maximum=navmeshHit.position.y; }
            if(float.IsNegativeInfinity(maximum)) maximum=transform.position.y+groundOffset;
            sampledGroundWorldY=maximum;
            return sampledGroundWorldY;
        }
        /// <summary>
        /// Rebinds cached references after a reload or re-enable by searching for the child names
        /// this component creates. It also rebinds the catalog texture and sets baseScale from the
        /// catalog spec. EnsureFullBodyPresentation runs afterwards in OnEnable and may replace
        /// these with asset-driven values.
        /// </summary>
        void RecoverRuntimeReferences()
        {
            if(unit==null)unit=GetComponent<RtsUnit>(); if(agent==null)agent=GetComponent<NavMeshAgent>();
            // Includes inactive children, so a quad hidden by an earlier pass can still be found.
            if(sprite==null){foreach(var renderer in GetComponentsInChildren<Renderer>(true)){if(renderer==null||renderer.gameObject.name!="Full Body Unit Sprite")continue;sprite=renderer.transform;spriteRenderer=renderer;break;}}
            if(sprite==null || unit==null) return;
            if(selectionProxyV177==null && sprite.parent!=null){var existingProxy=sprite.parent.Find("Unit Selection Proxy V177"); if(existingProxy!=null)selectionProxyV177=existingProxy;}
            var spec=ThreeKingdomsWorldSpriteCatalog.GetUnit(unit.Role);
            EnsureQuadRenderer(spec);
            baseScale=new Vector3(spec.Size.x,spec.Size.y,1f); baseWorldSize=spec.Size; restingPosition=sprite.localPosition; groundOffset=FindGroundOffset(gameObject);
            sprite.gameObject.SetActive(true);
            // Hides the primitive detail child that the sprite replaces.
            var details=transform.Find("Unit Visual Details"); if(details!=null)details.gameObject.SetActive(false);
            if(selectionLabel==null){var existing=transform.Find("World Sprite Visual/Selected Unit Name"); if(existing!=null)selectionLabel=existing.gameObject;}
            var parent=sprite.parent;
            if(parent!=null && statusAura==null){var aura=parent.Find("Rank And Stance Aura"); if(aura!=null){statusAura=aura.gameObject;statusAuraRenderer=aura.GetComponent<Renderer>();}}
        }
        void EnsureSelectionLabel(RtsUnitRole role)
        {
            // Builds the label only when the aura exists, which means TryAttach's status visuals
            // were made. This stops a second label being added. A missing height falls back to
            // 2.8.
            if(selectionLabel!=null||sprite==null||sprite.parent==null) return;
            var parent=sprite.parent;
            if(parent.Find("Rank And Stance Aura")==null) return;
            selectionLabel=CreateSelectionLabel(parent,role,groundOffset,baseWorldSize.y>0f?baseWorldSize.y:2.8f);
            selectionLabel.SetActive(selected);
        }
        static GameObject CreateSelectionLabel(Transform parent,RtsUnitRole role,float groundOffset,float spriteHeight)
        {
            var label = new GameObject("Selected Unit Name");
            label.transform.SetParent(parent, false);
            // The label sits at least 3.35 above ground, or 1.22 × the sprite height. Example: a
            // height of 2.7 gives 3.294, so 3.35 is used. A height of 3.2 gives 3.904.
            label.transform.localPosition = new Vector3(0f, groundOffset + Mathf.Max(3.35f, spriteHeight * 1.22f), 0f);
            var mesh = label.AddComponent<TextMesh>();
            mesh.text = ThreeKingdomsGameData.GetUnitName(role).ToUpperInvariant();
            mesh.anchor = TextAnchor.MiddleCenter; mesh.alignment = TextAlignment.Center;
            mesh.characterSize = 0.09f; mesh.fontSize = 40; mesh.color = new Color(0.35f, 1f, 1f, 1f);
            label.AddComponent<BillboardSpriteEffect>().Initialize(0f, false);
            return label;
        }
        static void DisableOrphanWorldSpriteGroups(Transform root, Transform keepGroup)
        {
            if(root==null)return;
            // Walks backwards so removal doesn't shift the remaining indices. Each group is
            // deactivated at once, because Destroy only takes effect at the end of the frame.
            for(int index=root.childCount-1;index>=0;index--)
            {
                var child=root.GetChild(index);
                if(child==null||child.name!="World Sprite Visual"||child==keepGroup)continue;
                child.gameObject.SetActive(false);Destroy(child.gameObject);
            }
        }
        /// <summary>
        /// Keeps one sprite group and one component. It removes other "World Sprite Visual" groups,
        /// other instances of this component (hiding their quads), and extra "Full Body Unit
        /// Sprite" quads inside the kept group.
        /// </summary>
        void NormalizeWorldSpriteHierarchy()
        {
            if(sprite==null)return;
            var activeGroup=sprite.parent;
            // If the quad is nested deeper, it climbs to the direct child of the root, and that
            // child is kept only when it is named "World Sprite Visual".
            if(activeGroup!=null&&activeGroup.name!="World Sprite Visual"){var candidate=activeGroup;while(candidate!=null && candidate.parent!=transform)candidate=candidate.parent;if(candidate!=null&&candidate.name=="World Sprite Visual")activeGroup=candidate;}
            DisableOrphanWorldSpriteGroups(transform,activeGroup);
            var allVisuals=GetComponents<UnitWorldSpriteVisual>();
            for(int index=0;index<allVisuals.Length;index++){var other=allVisuals[index];if(other==null||other==this)continue;other.enabled=false;if(other.sprite!=null&&other.sprite.gameObject!=sprite.gameObject)other.sprite.gameObject.SetActive(false);Destroy(other);}
            if(activeGroup!=null)
            {
                // Prefers the last bound cell. Otherwise it uses the catalog UV when the role
                // texture exists, or the fallback UV when it doesn't.
                if(unit!=null&&sprite!=null){var normalizedSpec=ThreeKingdomsWorldSpriteCatalog.GetUnit(unit.Role);var normalizedTexture=Resources.Load<Texture2D>(normalizedSpec.ResourcePath);ApplyAtlasCellUv(sprite.gameObject,boundCellUv??(normalizedTexture!=null?normalizedSpec.Uv:SpriteCombatVfx.GetWorldUnitUv(unit.Role)));}
                var renderers = activeGroup.GetComponentsInChildren<Renderer>(true);
                for (int index=0;index<renderers.Length;index++)
                {
                    var renderer=renderers[index]; if(renderer==null||renderer.gameObject.name!="Full Body Unit Sprite")continue;
                    bool keep=renderer.transform==sprite;renderer.gameObject.SetActive(keep);if(!keep)Destroy(renderer.gameObject);
                }
            }
        }
        public void SetSelected(bool value)
        {
            selected=value;
            if(selectionLabel!=null)
            {
                var mesh=selectionLabel.GetComponent<TextMesh>(); var rtsHero=GetComponent<RtsHero>();
                // Heroes with a name show "★ NAME" in gold. Everyone else shows the role name in
                // cyan.
                if(mesh!=null) { mesh.text=rtsHero!=null&&!string.IsNullOrWhiteSpace(rtsHero.HeroName)?"★ "+rtsHero.HeroName.ToUpperInvariant():ThreeKingdomsGameData.GetUnitName(unit.Role).ToUpperInvariant(); mesh.color=rtsHero!=null?new Color(1f,0.78f,0.12f,1f):new Color(0.35f,1f,1f,1f); }
                selectionLabel.SetActive(value);
            }
            RefreshStatusAura();
        }

        public void SetStance(RtsCombatStance stance)
        {
            // Each flag matches one stance value, so at most one is true. Any other stance clears
            // all three.
            holdGround=stance==RtsCombatStance.HoldGround;
            defensiveStance=stance==RtsCombatStance.Defensive;
            noAttackStance=stance==RtsCombatStance.NoAttack;
            RefreshStatusAura();
        }

        public void PlayAttack(Vector3 targetPosition)
        {
            var camera=Camera.main; Vector3 cross=targetPosition-transform.position;
            // Targets within 0.1 units (squared 0.01) keep the current facing. Otherwise the sign
            // depends on which side of the camera's right axis the target lies.
            if(camera!=null&&cross.sqrMagnitude>0.01f)facing=Vector3.Dot(cross.normalized,camera.transform.right)<0f?-1f:1f;
            // The attack pulse lasts 0.24 s. RefreshDirectionalFrame also treats this window as
            // the "attack" animation state.
            attackStarted=Time.time; attackUntil=Time.time+0.24f;
        }
        public void PlayHit() { hitStarted=Time.time; hitUntil=Time.time+0.20f; }
        public void PlayHeal() { healStarted=Time.time; healUntil=Time.time+0.42f; }
        /// <summary>
        /// Starts the 0.18 s collapse of the height in LateUpdate.
        /// </summary>
        public void PlayDeath() { deathStarted=Time.time; }

        public void RefreshRank()
        {
            if(unit==null||rankPips==null)return;
            // Shows one pip per level above 1, capped at the pip count. Level 1 shows none, and
            // level 5 or higher shows all four.
            int visiblePips=Mathf.Clamp(unit.Level-1,0,rankPips.Length);
            for(int i=0;i<rankPips.Length;i++)rankPips[i].SetActive(i<visiblePips);
            // rankCrown is created together with rankPips, so the pip check above also covers it.
            rankCrown.SetActive(unit.IsElite||unit.IsCommander);
            rankCrown.GetComponent<Renderer>().material.color=unit.IsCommander?new Color(1f,.7f,.08f):new Color(.72f,.22f,1f);
            RefreshStatusAura();
        }

        /// <summary>
        /// Chooses a screen-relative direction and an animation state, advances frames, and stamps
        /// the chosen atlas cell on the quad. It changes nothing when no direction variant exists
        /// for the role, faction and direction.
        /// </summary>
        void RefreshDirectionalFrame()
        {
            if (unit == null || spriteRenderer == null || sprite == null) return;
            Vector3 movement = agent != null && agent.isOnNavMesh ? agent.velocity : transform.forward;
            if (movement.sqrMagnitude < 0.02f) movement = transform.forward;
            // Removes the camera's yaw, so "up" means away from the camera on screen, whatever way
            // the camera is turned.
            Vector3 local = Camera.main != null ? Quaternion.Inverse(Quaternion.Euler(0f, Camera.main.transform.eulerAngles.y, 0f)) * movement.normalized : movement.normalized;
            // The dominant axis wins. Example: local (0.3, 0, −0.9) gives "down".
            string direction = Mathf.Abs(local.x) > Mathf.Abs(local.z) ? (local.x < 0f ? "left" : "right") : (local.z < 0f ? "down" : "up");
            RtsFaction faction = FactionController.Instance != null ? FactionController.Instance.CurrentFaction : RtsFaction.Wei;
            var variant = ThreeKingdomsGameData.GetUnitDirectionVisual(unit.Role, faction, direction);
            if (variant == null) return;
            var stateProfile = ThreeKingdomsGameData.GetAnimationStateProfile("Move");
            float speedThreshold = stateProfile != null ? Mathf.Max(0.001f, stateProfile.enter_speed) : 0.04f;
            // Attack overrides movement. "move" needs agent speed above the Move profile's enter
            // speed, which defaults to 0.04.
            string state = attackUntil > Time.time ? "attack" : (agent != null && agent.isOnNavMesh && agent.velocity.sqrMagnitude > speedThreshold * speedThreshold ? "move" : "idle");
            var frames = ThreeKingdomsGameData.GetEffectiveUnitAnimationFrames(unit.Role, faction, state, direction);
            var transition = ThreeKingdomsGameData.GetUnitAnimationTransition(unit.Role, (int)faction, state);
            if (direction != currentDirection || state != currentAnimationState)
            {
                currentDirection = direction; currentAnimationState = state; animationFrameIndex = 0; nextAnimationFrame = 0f;
            }
            UnitAnimationFrameDataRecord currentFrame = null; if (frames != null && frames.Length > 0)
            {
                if (Time.unscaledTime >= nextAnimationFrame)
                {
                    // Non-looping transitions stop advancing on their last frame. Looping
                    // transitions, or no transition, wrap with the modulo.
                    if (transition == null || transition.loop != 0 || animationFrameIndex < frames.Length - 1) animationFrameIndex = (animationFrameIndex + 1) % frames.Length;
                    float frameDuration=frames[animationFrameIndex].duration;
                    float fps=transition!=null&&transition.frame_rate>0f?1f/transition.frame_rate:frameDuration;
                    // Despite its name, fps holds seconds per frame. The shorter of the frame
                    // duration and 1/frame_rate is used, with a floor of 0.06 s. Example: a
                    // duration of 0.1 and a frame rate of 12 give 0.083 s.
                    nextAnimationFrame=Time.unscaledTime+Mathf.Max(0.06f,Mathf.Min(frameDuration>0f?frameDuration:fps,fps>0f?fps:frameDuration));
                }
                currentFrame = frames[Mathf.Clamp(animationFrameIndex, 0, frames.Length - 1)];
            }
            int column = currentFrame != null ? currentFrame.atlasColumn : variant.atlasColumn;
            int row = currentFrame != null ? currentFrame.atlasRow : variant.atlasRow;
            int atlasColumns = currentFrame != null ? currentFrame.atlasColumns : variant.atlasColumns;
            int atlasRows = currentFrame != null ? currentFrame.atlasRows : variant.atlasRows;
            // Roles on a static role atlas keep their bound cell. Others get the frame's cell, or
            // the variant's cell when there are no frames, with the row flipped to match UV y as
            // in EnsureFullBodyPresentation.
            if(!ThreeKingdomsWorldSpriteCatalog.UsesStaticRoleAtlas(unit.Role) && atlasColumns > 0 && atlasRows > 0 && column >= 0 && row >= 0)
            {
                float width=1f/atlasColumns,height=1f/atlasRows;
                ApplyAtlasCellUv(sprite.gameObject,new Rect(column*width,(atlasRows-1-row)*height,width,height));
            }
            // Keeps the magnitude and takes the sign from the variant's flip flag. This replaces
            // the facing set by PlayAttack, and LateUpdate may flip it again from velocity.
            facing = Mathf.Abs(facing) * (variant.flipX != 0 ? -1f : 1f);
            ApplyFactionVisualAccent(faction);
        }

        /// <summary>
        /// Runs from RefreshDirectionalFrame, so it overwrites the tint set by ConfigureMaterial
        /// whenever a direction variant exists.
        /// </summary>
        void ApplyFactionVisualAccent(RtsFaction faction)
        {
            if(unit!=null && ThreeKingdomsWorldSpriteCatalog.UsesUniversalNgoUnitArt(unit.Role))
            {
                if(spriteRenderer!=null && spriteRenderer.material!=null) spriteRenderer.material.color=Color.white;
                return;
            }
            var overrideRecord = ThreeKingdomsGameData.GetFactionVisualOverride(faction);
            var theme = ThreeKingdomsGameData.GetFactionVisualTheme((int)faction);
            if (spriteRenderer == null) return;
            // A faction override wins over the theme. With neither, the tint is white at strength
            // 0, which leaves the colour white.
            string unitTint = overrideRecord != null ? overrideRecord.unitTintHex : (theme != null ? theme.primary_hex : "#FFFFFF");
            float strength = overrideRecord != null ? overrideRecord.tintStrength : (theme != null ? theme.unit_tint_strength : 0f);
            var tint = GameplayVisualDataRuntime.ParseHex(unitTint, Color.white);
            if(spriteRenderer.material != null)
                spriteRenderer.material.color = Color.Lerp(Color.white, tint, Mathf.Clamp01(strength));
        }
        void LateUpdate()
        {
            if(sprite==null)
            {
                RecoverRuntimeReferences();
                if(sprite==null)return;
            }
            // Keeps retrying the full setup until it has succeeded once.
            if(!fullBodyPresentationApplied)EnsureFullBodyPresentation();
            RefreshDirectionalFrame();
            if(Time.unscaledTime>=nextDuplicateVisualAudit)
            {
                nextDuplicateVisualAudit=Time.unscaledTime+1f;
                NormalizeWorldSpriteHierarchy();
            }
            float roll = 0f, compensation = 1f; var camera = Camera.main;
            if(camera != null)
            {
                // Velocity below 0.2 (squared 0.04), or a heading within 0.12 of the camera's
                // forward axis, keeps the current facing. This stops flicker when a unit moves
                // straight toward or away from the camera.
                if(agent != null && agent.isOnNavMesh && agent.velocity.sqrMagnitude > 0.04f)
                {
                    float heading = Vector3.Dot(agent.velocity.normalized, camera.transform.right);
                    if(Mathf.Abs(heading) > 0.12f) facing = heading < 0f ? -1f : 1f;
                }
                Vector3 screen = camera.WorldToScreenPoint(transform.position);
                if(screen.z > 0f && spriteRenderer != null)
                    spriteRenderer.sortingOrder = Mathf.Clamp(Mathf.RoundToInt((Screen.height - screen.y) * 4f),0,30000);
                compensation=1f/Mathf.Max(MinimumVerticalProjection,Mathf.Abs(Vector3.Dot(camera.transform.up,Vector3.up)));
            }
            // Speed is normalised against 2 units/s. idle is a 10.5 rad/s sine that drives the run
            // bounce and sway.
            float speed =agent!=null&&agent.isOnNavMesh?Mathf.Clamp01(agent.velocity.magnitude/2.0f):0f, idle=Mathf.Sin(Time.time*10.5f+phaseOffset);
            float attack=AnimationPulse(attackStarted,attackUntil), hit=AnimationPulse(hitStarted,hitUntil), heal=AnimationPulse(healStarted,healUntil);
            float breathing=1f+Mathf.Sin(Time.time*2.2f+phaseOffset)*0.006f; float selectionPulse=selected?1f+Mathf.Sin(Time.time*5f)*0.018f:1f;
            // Pulses the height by ±1.8% while a living unit is under 30% health.
            float lowHealthPulse=unit!=null&&unit.IsAlive&&unit.Health/unit.MaxHealth<0.30f?1f+Mathf.Sin(Time.time*7f)*0.018f:1f;
            // Falls from 1 to 0 over 1/5.5 ≈ 0.18 s after PlayDeath, shrinking the height to
            // nothing.
            float dying=deathStarted>0f?Mathf.Clamp01(1f-(Time.time-deathStarted)*5.5f):1f;
            float x=Mathf.Sin(Time.time*75f)*0.065f*hit, runBounce=Mathf.Abs(idle)*0.065f*speed+attack*0.045f;
            // Attack squashes and heal swells. Example: at the attack peak, x scales by 1.07 and y
            // by 0.945.
            float scaleX=(1+attack*0.07f+heal*0.08f)*selectionPulse, scaleY=(1-attack*0.055f+heal*0.08f)*breathing*lowHealthPulse*dying;
            // The world sizes repeat the scale maths on baseWorldSize for the ground-contact
            // offsets below.
            float width=baseScale.x*scaleX, height=baseScale.y*compensation*scaleY, worldWidth=baseWorldSize.x*scaleX, worldHeight=baseWorldSize.y*compensation*scaleY;
            sprite.localScale=new Vector3(width*facing,height,1f);
            // Roll is in degrees: a sway from movement, a lean toward the attack that follows
            // facing, and a shake while hit.
            roll=idle*1.5f*speed-attack*5f*facing+hit*Mathf.Sin(Time.time*70f)*4f;
            if(camera!=null)
            {
                Quaternion rotation=Quaternion.Euler(0f,camera.transform.eulerAngles.y,roll); sprite.rotation=rotation;
                // Rolling the quad lowers one bottom corner by half its width times |sin roll|,
                // and this lifts it back. Example: a 5° roll with a width of 2.4 gives about
                // 0.105.
                float rotatedBottomOffset=Mathf.Abs((rotation*Vector3.right).y)*Mathf.Abs(worldWidth)*0.5f;
                float terrainY=ResolveGroundWorldY();
                // Nudges the quad 0.08 toward the camera along the ground plane, plus the sideways
                // hit shake along the camera's right axis.
                Vector3 cameraOffset=Vector3.ProjectOnPlane(camera.transform.position-transform.position,Vector3.up).normalized;
                sprite.position=new Vector3(transform.position.x,terrainY+rotatedBottomOffset+GroundClearance+worldHeight*0.5f+runBounce,transform.position.z)+cameraOffset*0.08f+camera.transform.right*x;
            }
            else sprite.localPosition=restingPosition+new Vector3(x,runBounce,0f);
            // Runs after the final transform is set, so the selection box matches this frame's
            // quad.
            SyncSelectionProxyV177();
        }
        /// <summary>
        /// A half-sine from 0 up to 1 and back to 0 across the window. It is 0 before it starts or
        /// after it ends. Example: a 0.24 s attack reaches 1 at 0.12 s.
        /// </summary>
        static float AnimationPulse(float started, float until)
        {
            if(started<=0f || Time.time>=until)return 0f;
            return Mathf.Sin(Mathf.Clamp01((Time.time-started)/(until-started))*Mathf.PI);
        }

        static Transform CreateCompensatedGroup(Transform root)
        {
            var group = new GameObject("World Sprite Visual"); group.transform.SetParent(root, false);
            // Example: a root scaled (2, 2, 2) gives a group scale of 0.5, so children keep their
            // world size.
            var scale=root.localScale; group.transform.localScale=new Vector3(1f/scale.x,1f/scale.y,1f/scale.z); return group.transform;
        }
        /// <summary>
        /// Returns the highest ground hit relative to the root's y, ignoring the root, its children
        /// and units, or −1 when nothing is hit. Example: a root at y 5 over ground at 4.2 gives
        /// −0.8.
        /// </summary>
        static float FindGroundOffset(GameObject root)
        {
            if (root == null) return 0f;
            var hits = Physics.RaycastAll(root.transform.position + Vector3.up * 8f, Vector3.down, 24f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float best = float.NegativeInfinity;
            for (int i = 0; i < hits.Length; i++)
            {
                var c = hits[i].collider;
                if (c == null || c.transform == root.transform || c.transform.IsChildOf(root.transform) || c.GetComponentInParent<RtsUnit>() != null) continue;
                if (hits[i].point.y > best) best = hits[i].point.y;
            }
            if (!float.IsNegativeInfinity(best)) return best - root.transform.position.y;
            return -1f;
        }
        static void CreateFactionRing(Transform parent, RtsTeam team, RtsUnitRole role, float groundOffset)
        {
            var ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder); ring.name = team == RtsTeam.Player ? "Player Faction Ring" : "Enemy Faction Ring"; ring.transform.SetParent(parent, false);
            // The shadow, ring and aura sit at 0.012, 0.025 and 0.045 above ground, so the three
            // discs stack in that order.
            ring.transform.localPosition = new Vector3(0f, groundOffset + 0.025f, 0f);
            // Siege units get the widest ring, then cavalry roles, then everyone else. Enemies are
            // red whatever their faction.
            bool cavalry=role==RtsUnitRole.Cavalry||role==RtsUnitRole.SteppeLancer; float radius=role==RtsUnitRole.Siege?1.20f:cavalry?1.0f:0.72f;
            ring.transform.localScale=new Vector3(radius,0.018f,radius);
            Destroy(ring.GetComponent<Collider>());
            var color = team == RtsTeam.Player ? GetPlayerFactionColor() : new Color(0.95f, 0.10f, 0.07f, 1f);
            ring.GetComponent<Renderer>().material.color = color;
        }
        static void CreateGroundShadow(Transform parent, RtsUnitRole role, float groundOffset)
        {
            var shadow = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            shadow.name="Sprite Ground Shadow"; shadow.transform.SetParent(parent,false);
            // Offset by 0.08 in x and z and flattened to an ellipse with a depth ratio of 0.66.
            shadow.transform.localPosition=new Vector3(0.08f,groundOffset+0.012f,0.08f);
            bool cavalry=role==RtsUnitRole.Cavalry||role==RtsUnitRole.SteppeLancer; float radius=role==RtsUnitRole.Siege?1.12f:cavalry?0.94f:0.62f;
            shadow.transform.localScale=new Vector3(radius,0.008f,radius*0.66f);
            Destroy(shadow.GetComponent<Collider>());
            shadow.GetComponent<Renderer>().material.color=new Color(0.035f,0.040f,0.035f);
        }
        void CreateStatusVisuals(Transform parent,RtsUnitRole role,float groundOffset,float spriteCenterHeight,float spriteHeight)
        {
            statusAura=GameObject.CreatePrimitive(PrimitiveType.Cylinder); statusAura.name="Rank And Stance Aura"; statusAura.transform.SetParent(parent,false);
            statusAura.transform.localPosition=new Vector3(0f,groundOffset+0.045f,0f);
            bool cavalry=role==RtsUnitRole.Cavalry||role==RtsUnitRole.SteppeLancer;
            float radius=role==RtsUnitRole.Siege?1.34f:cavalry?1.14f:0.84f;
            statusAura.transform.localScale=new Vector3(radius,0.012f,radius);
            Destroy(statusAura.GetComponent<Collider>());
            statusAuraRenderer=statusAura.GetComponent<Renderer>();

            rankPips=new GameObject[4];
            for(int index=0;index<rankPips.Length;index++)
            {
                var pip=GameObject.CreatePrimitive(PrimitiveType.Sphere);
                pip.name="Veterancy Pip "+(index+1);pip.transform.SetParent(parent,false);
                // The four pips are spaced at x = −0.27, −0.09, 0.09, 0.27, at 0.47 × the sprite
                // height above the sprite centre.
                pip.transform.localPosition=new Vector3((index-1.5f)*0.18f,groundOffset+spriteCenterHeight+spriteHeight*0.47f,0f);
                pip.transform.localScale=Vector3.one*0.11f;Destroy(pip.GetComponent<Collider>());
                pip.GetComponent<Renderer>().material.color=new Color(1f,.72f,.12f);pip.SetActive(false);rankPips[index]=pip;
            }
            rankCrown=GameObject.CreatePrimitive(PrimitiveType.Cube);rankCrown.name="Elite Commander Crest";rankCrown.transform.SetParent(parent,false);
            rankCrown.transform.localPosition=new Vector3(0f,groundOffset+spriteCenterHeight+spriteHeight*0.57f,0f);
            // Turned 45° about two axes so the cube reads as a diamond. It starts hidden until
            // RefreshRank shows it.
            rankCrown.transform.localScale=new Vector3(.24f,.24f,.24f);rankCrown.transform.localRotation=Quaternion.Euler(0f,45f,45f);
            Destroy(rankCrown.GetComponent<Collider>());rankCrown.SetActive(false);
            selectionLabel=CreateSelectionLabel(parent,role,groundOffset,spriteHeight);
            selectionLabel.SetActive(false);
            RefreshRank();
        }
        void RefreshStatusAura()
        {
            if(statusAura==null||statusAuraRenderer==null||unit==null)return;
            bool elite=unit.IsElite||unit.IsCommander;
            // Shown when selected, elite or commander, or in any non-default stance.
            statusAura.SetActive(selected||elite||holdGround||defensiveStance||noAttackStance);
            // Colour priority is commander, elite, selected, no-attack, defensive, then gold for
            // hold-ground.
            statusAuraRenderer.material.color=unit.IsCommander?new Color(1f,.62f,.04f):unit.IsElite?new Color(.62f,.12f,.95f):selected?new Color(.08f,.95f,1f):noAttackStance?new Color(.55f,.58f,.62f):defensiveStance?new Color(.12f,.72f,1f):new Color(1f,.76f,.08f);
        }

        static void ConfigureMaterial(Renderer renderer, Texture2D atlas, Rect worldUv, RtsUnitRole role, RtsTeam team)
        {
            if (renderer == null || atlas == null) return;
            // The cell is written into the mesh UVs, so the material's texture scale and offset
            // are reset to identity below. Clamp wrapping keeps the edge texels from wrapping
            // across.
            ApplyAtlasCellUv(renderer.gameObject, worldUv);
            atlas.wrapMode = TextureWrapMode.Clamp;
            var shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Unlit/Transparent");
            // Each call makes a new material for this renderer, falling back from
            // "Sprites/Default" to "Unlit/Transparent" and then to a copy of the current material.
            var material = shader != null ? new Material(shader) : new Material(renderer.material);
            material.mainTexture = atlas;
            material.mainTextureScale = Vector2.one;
            material.mainTextureOffset = Vector2.zero;
            material.color = GetUnitTint(role, team);
            renderer.material = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        static Color GetUnitTint(RtsUnitRole role, RtsTeam team)
        {
            // Native-size authored unit art. Keep player identity through the existing ring/aura; do not drown the paint.
            Color baseTint = team == RtsTeam.Player ? Color.Lerp(Color.white, GetPlayerFactionColor(), 0.06f) : new Color(1f, 0.93f, 0.92f, 1f);
            // These four roles are pulled 20% toward gold.
            if (role == RtsUnitRole.RoyalGuard || role == RtsUnitRole.IronJuggernaut || role == RtsUnitRole.LongbowRanger || role == RtsUnitRole.SteppeLancer) return Color.Lerp(baseTint, new Color(1f, 0.78f, 0.18f, 1f), 0.20f);
            return baseTint;
        }

        /// <summary>
        /// Remaps the mesh's current UV bounds into the inset cell, so repeated calls give the same
        /// result. MeshFilter.mesh gives this renderer its own mesh copy. Example: a cell of (0.25,
        /// 0.667, 0.25, 0.333) becomes left 0.2535, bottom 0.6702, with a size of 0.243 × 0.3263.
        /// </summary>
        static void ApplyAtlasCellUv(GameObject quad, Rect cell)
        {
            if(quad == null)return;
            var meshFilter=quad.GetComponent<MeshFilter>();
            if(meshFilter == null || meshFilter.mesh == null)return;
            var mesh=meshFilter.mesh;
            var sourceUv=mesh.uv;
            if(sourceUv == null || sourceUv.Length == 0)return;
            float sourceMinX=sourceUv[0].x,sourceMaxX=sourceUv[0].x,sourceMinY=sourceUv[0].y,sourceMaxY=sourceUv[0].y;
            for(int index=1;index<sourceUv.Length;index++)
            {
                sourceMinX=Mathf.Min(sourceMinX,sourceUv[index].x);
                sourceMaxX=Mathf.Max(sourceMaxX,sourceUv[index].x);
                sourceMinY=Mathf.Min(sourceMinY,sourceUv[index].y);
                sourceMaxY=Mathf.Max(sourceMaxY,sourceUv[index].y);
            }
            // The 0.0001 floors guard against dividing by zero for flat UVs or tiny cells.
            float sourceWidth=Mathf.Max(0.0001f,sourceMaxX-sourceMinX), sourceHeight=Mathf.Max(0.0001f,sourceMaxY-sourceMinY);
            float left=cell.xMin+CellInset,bottom=cell.yMin+CellInset;
            float width=Mathf.Max(0.0001f,cell.width-CellInset*2f),height=Mathf.Max(0.0001f,cell.height-CellInset*2f);
            var remapped=new Vector2[sourceUv.Length];
            for(int index=0;index<sourceUv.Length;index++)
            {
                float normalizedX=(sourceUv[index].x-sourceMinX)/sourceWidth;
                float normalizedY=(sourceUv[index].y-sourceMinY)/sourceHeight;
                remapped[index]=new Vector2(left+normalizedX*width,bottom+normalizedY*height);
            }
            mesh.uv=remapped;mesh.name="Unit Sprite Atlas Cell Mesh";
        }

        static Color GetPlayerFactionColor()
        {
            // Without a faction controller, the player colour is blue.
            if (FactionController.Instance == null) return new Color(0.08f, 0.48f, 1f, 1f);
            switch (FactionController.Instance.CurrentFaction)
            {
                case RtsFaction.Wei: return new Color(0.62f, 0.18f, 0.12f, 1f);
                case RtsFaction.Shu: return new Color(0.12f, 0.62f, 0.28f, 1f);
                case RtsFaction.Wu: return new Color(0.78f, 0.46f, 0.08f, 1f);
                default: return new Color(0.12f, 0.42f, 0.9f, 1f);
            }
        }

        /// <summary>
        /// Fallback world size, used only when the role-specific texture cannot be loaded.
        /// </summary>
        static Vector2 GetRoleSize(RtsUnitRole role)
        {
            switch (role)
            {
                case RtsUnitRole.Cavalry: return new Vector2(2.85f, 3.15f);
                case RtsUnitRole.SteppeLancer: return new Vector2(2.95f, 3.20f);
                case RtsUnitRole.Siege: return new Vector2(3.20f, 2.95f);
                case RtsUnitRole.FemalePikeman: return new Vector2(2.45f, 2.75f);
                case RtsUnitRole.Pikeman: return new Vector2(2.45f, 2.75f);
                case RtsUnitRole.FemaleArcher: return new Vector2(2.35f, 2.70f);
                case RtsUnitRole.Archer: return new Vector2(2.35f, 2.70f);
                case RtsUnitRole.Crossbowman: return new Vector2(2.35f, 2.70f);
                case RtsUnitRole.LongbowRanger: return new Vector2(2.45f, 2.80f);
                case RtsUnitRole.RoyalGuard: return new Vector2(2.45f, 2.85f);
                case RtsUnitRole.IronJuggernaut: return new Vector2(2.70f, 2.95f);
                case RtsUnitRole.Healer: return new Vector2(2.15f, 2.70f);
                case RtsUnitRole.Scout: return new Vector2(2.15f, 2.60f);
                default: return new Vector2(2.25f, 2.70f);
            }
        }

        /// <summary>
        /// Fallback centre height, used only without the role texture. It positions the pips and
        /// crest.
        /// </summary>
        static float GetCenterHeight(RtsUnitRole role)
        {
            switch (role)
            {
                case RtsUnitRole.Cavalry:
                case RtsUnitRole.SteppeLancer:
                    return 0.22f;
                case RtsUnitRole.Siege:
                    return 0.08f;
                default:
                    return 0.12f;
            }
        }
    }
}

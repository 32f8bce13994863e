using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// A camera-facing illustration for a building, standing on the building's footprint. The
    /// picture comes from the building visual asset record of the owner's faction (spriteKey,
    /// worldHeight, illustrationScale, groundOffset), else from the themed building sprite. When
    /// neither loads nothing is attached and the procedural building stays as it is. While the
    /// picture is shown it is the building's presentation: the primitive core renderer stays off.
    /// </summary>
    public sealed class BuildingWorldSpriteVisual : MonoBehaviour
    {
        /// <summary>
        /// RtsExistingAssetVisualPolicyV25 leaves a building alone when it has a child of this
        /// name.
        /// </summary>
        const string SpriteChildName = "Building Sprite";
        const float UpgradePulseSeconds = 0.6f;

        RtsBuilding building;
        RtsBuildingType type;
        RtsTeam team;
        Transform sprite;
        SpriteRenderer spriteRenderer;
        BuildingVisualAssetDataRecord record;
        Vector3 baseScale;
        float pulseStarted = -10f;

        /// <summary>
        /// True while the illustration is attached and shown in place of the primitive core.
        /// </summary>
        public bool HasCanonical3DPresentation => spriteRenderer != null && spriteRenderer.sprite != null;

        /// <summary>
        /// Attaches once per root; a second call only refreshes the existing visual for the given
        /// type and team. Returns false when the root is null or no picture loads.
        /// </summary>
        public static bool TryAttach(GameObject root, RtsBuildingType type, RtsTeam team)
        {
            if (root == null) return false;
            BuildingWorldSpriteVisual existing = root.GetComponent<BuildingWorldSpriteVisual>();
            if (existing != null) { existing.type = type; existing.team = team; existing.RefreshState(true); return true; }
            BuildingVisualAssetDataRecord record = ThreeKingdomsGameData.GetBuildingVisualAsset(type, FactionOf(team));
            Sprite picture = LoadPicture(type, record);
            if (picture == null) return false;
            BuildingWorldSpriteVisual visual = root.AddComponent<BuildingWorldSpriteVisual>();
            visual.building = root.GetComponent<RtsBuilding>(); visual.type = type; visual.team = team; visual.record = record;
            GameObject child = new GameObject(SpriteChildName);
            child.transform.SetParent(root.transform, false);
            visual.sprite = child.transform;
            visual.spriteRenderer = child.AddComponent<SpriteRenderer>();
            visual.spriteRenderer.sortingOrder = 3;
            visual.Fit(picture);
            visual.RefreshState(false);
            EnforceCanonicalRendererStateV96(visual.building);
            return true;
        }

        /// <summary>
        /// Plays the upgrade pulse on every player building, for an age advance of the player's
        /// faction.
        /// </summary>
        public static void BroadcastFactionAgeUpgradeV196(int ageLevel)
        {
            foreach (BuildingWorldSpriteVisual visual in FindObjectsByType<BuildingWorldSpriteVisual>())
                if (visual != null && visual.CurrentTeam == RtsTeam.Player) visual.TriggerBuildingUpgradeEffectV196(ageLevel);
        }

        /// <summary>
        /// Keeps the primitive core renderer and the V25 fallback picture hidden while the building
        /// shows its illustration; the generated details are hidden too when the asset record asks
        /// for it. A building without an illustration is left untouched.
        /// </summary>
        public static void EnforceCanonicalRendererStateV96(RtsBuilding building)
        {
            if (building == null) return;
            BuildingWorldSpriteVisual visual = building.GetComponent<BuildingWorldSpriteVisual>();
            if (visual == null || !visual.HasCanonical3DPresentation) return;
            Renderer core = building.GetComponent<Renderer>(); if (core != null) core.enabled = false;
            Transform v25 = building.transform.Find("V25 Existing Building Asset"); if (v25 != null) v25.gameObject.SetActive(false);
            if (visual.record != null && visual.record.hideProceduralRenderer != 0)
            {
                Transform details = building.transform.Find("Building Visual Details");
                if (details != null) foreach (Renderer renderer in details.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            }
        }

        /// <summary>
        /// Tints the picture from the building's state: darker as it loses health, see-through
        /// while under construction. With force the picture is reloaded and refitted first, for a
        /// change of owner or footprint.
        /// </summary>
        public void RefreshState(bool force)
        {
            if (spriteRenderer == null) return;
            if (building == null) building = GetComponent<RtsBuilding>();
            if (force)
            {
                record = ThreeKingdomsGameData.GetBuildingVisualAsset(type, FactionOf(CurrentTeam));
                Sprite picture = LoadPicture(type, record);
                if (picture != null) Fit(picture);
            }
            float health01 = building != null ? Mathf.Clamp01(building.Health / Mathf.Max(1f, building.MaxHealth)) : 1f;
            Color tint = Color.Lerp(new Color(0.55f, 0.35f, 0.3f), Color.white, health01);
            // Under construction, health is the progress, so darkening is skipped and alpha
            // rises from 0.35 to 1 as the building goes up.
            if (building != null && building.IsUnderConstruction) tint = new Color(1f, 1f, 1f, 0.35f + 0.65f * building.ConstructionProgress);
            spriteRenderer.color = tint;
        }

        /// <summary>
        /// The same pulse for every level; the level is only what triggered it.
        /// </summary>
        public void TriggerBuildingUpgradeEffectV196(int level)
        {
            if (sprite == null) return;
            pulseStarted = Time.time;
        }

        RtsTeam CurrentTeam => building != null ? building.Team : team;

        /// <summary>
        /// Faces the camera and plays the upgrade pulse: up to 12% larger, back to normal after
        /// UpgradePulseSeconds.
        /// </summary>
        void LateUpdate()
        {
            if (sprite == null) return;
            Camera camera = Camera.main;
            if (camera != null) sprite.rotation = camera.transform.rotation;
            float t = (Time.time - pulseStarted) / UpgradePulseSeconds;
            float pulse = t >= 0f && t < 1f ? 1f + 0.12f * Mathf.Sin(t * Mathf.PI) : 1f;
            sprite.localScale = baseScale * pulse;
        }

        /// <summary>
        /// Scales the picture to the record's world height (else the collider's height) times its
        /// illustration scale, and stands its lowest point on the footprint's bottom plus the
        /// ground offset. Scale is set in world terms, so the parent's own scale is divided out.
        /// </summary>
        void Fit(Sprite picture)
        {
            spriteRenderer.sprite = picture;
            Collider collider = GetComponent<Collider>();
            Bounds bounds = collider != null ? collider.bounds : new Bounds(transform.position, transform.lossyScale);
            float worldHeight = record != null && record.worldHeight > 0f ? record.worldHeight : Mathf.Max(1f, bounds.size.y * 1.6f);
            float illustration = record != null && record.illustrationScale > 0f ? record.illustrationScale : 1f;
            float groundOffset = record != null ? record.groundOffset : 0.05f;
            float worldScale = worldHeight * illustration / Mathf.Max(0.1f, picture.bounds.size.y);
            Vector3 parentScale = transform.lossyScale;
            baseScale = new Vector3(worldScale / Mathf.Max(0.0001f, Mathf.Abs(parentScale.x)), worldScale / Mathf.Max(0.0001f, Mathf.Abs(parentScale.y)), worldScale / Mathf.Max(0.0001f, Mathf.Abs(parentScale.z)));
            sprite.localScale = baseScale;
            sprite.position = new Vector3(bounds.center.x, bounds.min.y + groundOffset - picture.bounds.min.y * worldScale, bounds.center.z);
        }

        /// <summary>
        /// The record's spriteKey first, as a texture and then as a sprite asset, then the themed
        /// building sprite.
        /// </summary>
        static Sprite LoadPicture(RtsBuildingType type, BuildingVisualAssetDataRecord record)
        {
            Sprite picture = null;
            if (record != null && !string.IsNullOrWhiteSpace(record.spriteKey))
                picture = WorldSpriteLibrary.Load(record.spriteKey, 64f) ?? Resources.Load<Sprite>(record.spriteKey);
            return picture != null ? picture : ThreeKingdomsSpriteTheme.LoadBuilding(type);
        }

        /// <summary>
        /// Player buildings wear the chosen faction; other buildings the default faction, as the
        /// other visual lookups do.
        /// </summary>
        static RtsFaction FactionOf(RtsTeam team)
        {
            return team == RtsTeam.Player && FactionController.Instance != null ? FactionController.Instance.CurrentFaction : default(RtsFaction);
        }
    }
}

/*
 * Builds and runs the central castle objective. TryBuild places it at the "central" region's
 * centre in multi-map mode, or at the origin otherwise. BuildAt creates a hidden cube holding an
 * RtsBuilding health host with ten times TownCenter health, a palace visual and a decorative wall
 * ring. Update watches the host's health and team each frame to time regeneration, announce owner
 * changes and refresh the status text. Damage code calls CanReceiveDamageV8 and NotifyDamageV7,
 * then NotifyLethalResolvedV7; the lethal hit latches whether every field camp was owned, and
 * resolving uses that latch to declare victory or defeat once.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsCentralXiangyangCastleV1 : MonoBehaviour
    {
        /// <summary>
        /// Scales TownCenter base health, so the fallback of 1000 becomes a 10000 HP castle.
        /// </summary>
        public const float HealthMultiplier = 10f;
        public const float CaptureRadius = 32f;

        /// <summary>
        /// Set in every Awake, so the last-awoken copy wins; OnDestroy clears it only while it
        /// still points to the instance being destroyed.
        /// </summary>
        public static RtsCentralXiangyangCastleV1 Instance { get; private set; }

        /// <summary>
        /// Non-null once BuildAt has run; TryBuild checks it so the castle is built only once.
        /// </summary>
        private GameObject root;
        private RtsBuilding healthHost;
        /// <summary>
        /// Host team as of the previous Update, compared each frame to detect a change of owner.
        /// </summary>
        private RtsTeam lastTeam;
        private Transform visualRoot;

        // v4 additions
        private float lastObservedHealthV4;
        /// <summary>
        /// Regeneration needs both 300 s since this time and nextRegenTimeV4 reached; after each
        /// heal nextRegenTimeV4 moves 180 s ahead.
        /// </summary>
        private float lastDamageTimeV4;
        private float nextRegenTimeV4;
        /// <summary>
        /// True only when built outside multi-map mode, cleared on the first team change; it
        /// selects the 10% heal and the neutral owner label.
        /// </summary>
        private bool neutralOwnershipV4;
        /// <summary>
        /// Set when victory or defeat is declared, so later lethal resolutions do nothing.
        /// </summary>
        private bool jingzhouVictoryCommittedV4;
        /// <summary>
        /// Written by NotifyDamageV7 on a lethal hit and read then reset by NotifyLethalResolvedV7.
        /// </summary>
        private bool lastLethalHitGateOpenV7;
        /// <summary>
        /// Shows this starting text until BuildAt first calls UpdateJingzhouStatusV4.
        /// </summary>
        public string JingzhouObjectiveStatusV4 { get; private set; } = "CỨ ĐIỂM KINH CHÂU • đang khởi tạo";

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Start()
        {
            TryBuild();
        }

        /// <summary>
        /// Public so other code can build it before Start; repeat calls return at once once root
        /// exists.
        /// </summary>
        public void TryBuild()
        {
            if (root != null)
            {
                return;
            }

            RtsMultiMapPassageController maps = RtsMultiMapPassageController.Instance;
            if (RtsMatchSetup.IsMultiMapMode && maps != null)
            {
                // Looks the region up by id ignoring case; if no such region exists the castle
                // falls back to the origin.
                RtsMultiMapPassageController.RegionState central =
                    maps.Regions.FirstOrDefault(r => r != null && string.Equals(r.Id, "central", System.StringComparison.OrdinalIgnoreCase));
                Vector3 p = central != null ? central.Center : Vector3.zero;
                BuildAt(p);
                return;
            }

            BuildAt(Vector3.zero);
        }

        private void BuildAt(Vector3 position)
        {
            root = new GameObject("CENTRAL • THÀNH TƯƠNG DƯƠNG • 10x10");
            root.transform.position = position;

            // The cube's hidden renderer leaves only its collider in play; a 48x9x48 box raised
            // 4.5 has its base at the root's height.
            GameObject healthObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
            healthObject.name = "Xiangyang Castle Health Host";
            healthObject.transform.SetParent(root.transform, false);
            healthObject.transform.localPosition = new Vector3(0f, 4.5f, 0f);
            healthObject.transform.localScale = new Vector3(48f, 9f, 48f);
            Renderer primitiveRenderer = healthObject.GetComponent<Renderer>();
            if (primitiveRenderer != null) primitiveRenderer.enabled = false;

            healthHost = healthObject.AddComponent<RtsBuilding>();
            // The host begins on the Enemy team, which Update records as the starting owner.
            healthHost.Initialize(RtsBuildingType.TownCenter, RtsTeam.Enemy, null, RtsBootstrap.Instance, false);
            // A null building-data lookup falls back to 1000 HP; Mathf.Max keeps the max health at
            // least 1.
            float baseHealth = ThreeKingdomsGameData.GetBuildingType(RtsBuildingType.TownCenter)?.baseHealth ?? 1000f;
            healthHost.SetRuntimeMaxHealthOverride(Mathf.Max(1f, baseHealth * HealthMultiplier), true);
            // The marker lets IsObjectiveBuildingV9 recognise this host and anything parented
            // under it.
            healthObject.AddComponent<RtsXiangyangCastleMarkerV1>();
            // Runs after Initialize and the marker, so it hides every renderer under the host,
            // including any children created since the primitive.
            foreach (Renderer childRenderer in healthObject.GetComponentsInChildren<Renderer>(true))
            {
                childRenderer.enabled = false;
            }

            GameObject visual = RtsSpecialArchitectureVisualV1.CreatePalaceCastle10x10(root.transform, "enemy");
            visualRoot = visual != null ? visual.transform : null;
            RtsSpecialArchitecturePresentationV11.EnsureJingzhou(root.transform);
            CreateKinhChauDefenseRingV2(root.transform);

            lastTeam = healthHost.Team;
            lastObservedHealthV4 = healthHost.Health;
            lastDamageTimeV4 = Time.time;
            // The first regeneration is 300 s after building even if the castle is never hit.
            nextRegenTimeV4 = lastDamageTimeV4 + 300f;
            // Outside multi-map mode the castle starts neutral, which earns the larger skirmish
            // heal.
            neutralOwnershipV4 = !RtsMatchSetup.IsMultiMapMode;
            UpdateJingzhouStatusV4();
            GameEventLog.Instance?.Add("THÀNH TƯƠNG DƯƠNG xuất hiện tại chiến trường chính • HP x10 Thành Chính.");
            Debug.Log($"[XIANGYANG V1] built at {position} • hp={healthHost.MaxHealth:0} • footprint=10x10");
        }

        // V4 • a short symmetric wall ring around the fortress; older V2/V3 rings are replaced.

        private static void CreateKinhChauDefenseRingV2(Transform parent)
        {
            if (parent == null)
            {
                return;
            }

            // Rings with these names are destroyed before the new ring is checked; the V4 name
            // check makes repeat calls add nothing.
            Transform old = parent.Find("KINH CHAU • DEFENSE RING V2");
            if (old != null)
            {
                Object.Destroy(old.gameObject);
            }
            old = parent.Find("KINH CHAU • DEFENSE RING V3");
            if (old != null)
            {
                Object.Destroy(old.gameObject);
            }
            if (parent.Find("KINH CHAU • HUA XUONG WALL RING V4") != null)
            {
                return;
            }

            Transform ring = new GameObject("KINH CHAU • HUA XUONG WALL RING V4").transform;
            ring.SetParent(parent, false);

            // Each ring makes three new flat-colour materials on the Sprites/Default shader, one
            // each for walls, tower bodies and tower roofs.
            Material wall = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.47f, 0.40f, 0.30f, 1f) };
            Material cap = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.38f, 0.38f, 0.36f, 1f) };
            Material roof = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.31f, 0.075f, 0.045f, 1f) };

            // Eight wall segments at +/-62 along each side and +/-92 out, all edges equidistant from Kinh Châu.
            AddDefenseWall(ring, "Tường Bắc A", new Vector3(-62f, 3f, -92f), new Vector3(76f, 6f, 6f), wall);
            // Each 76-long segment centred at 62 spans 24 to 100, so the two segments on a side
            // leave a gap from -24 to 24, a gate where the x=0 or z=0 tower stands.
            AddDefenseWall(ring, "Tường Bắc B", new Vector3(62f, 3f, -92f), new Vector3(76f, 6f, 6f), wall);
            AddDefenseWall(ring, "Tường Nam A", new Vector3(-62f, 3f, 92f), new Vector3(76f, 6f, 6f), wall);
            AddDefenseWall(ring, "Tường Nam B", new Vector3(62f, 3f, 92f), new Vector3(76f, 6f, 6f), wall);
            AddDefenseWall(ring, "Tường Đông A", new Vector3(92f, 3f, -62f), new Vector3(6f, 6f, 76f), wall);
            AddDefenseWall(ring, "Tường Đông B", new Vector3(92f, 3f, 62f), new Vector3(6f, 6f, 76f), wall);
            AddDefenseWall(ring, "Tường Tây A", new Vector3(-92f, 3f, -62f), new Vector3(6f, 6f, 76f), wall);
            AddDefenseWall(ring, "Tường Tây B", new Vector3(-92f, 3f, 62f), new Vector3(6f, 6f, 76f), wall);

            // Eight watch towers: four at the corners, four at the gate gaps on x=0/z=0.
            Vector3[] towers =
            {
                new Vector3(-92f, 0f, -92f), new Vector3(92f, 0f, -92f), new Vector3(-92f, 0f, 92f), new Vector3(92f, 0f, 92f),
                new Vector3(0f, 0f, -92f), new Vector3(0f, 0f, 92f), new Vector3(-92f, 0f, 0f), new Vector3(92f, 0f, 0f)
            };
            // Towers are numbered 1 to 8 in array order: the corners first, then the gates.
            for (int i = 0; i < towers.Length; i++)
            {
                AddWatchTower(ring, "Tháp canh " + (i + 1), towers[i], cap, roof);
            }

            Debug.Log("[XIANGYANG V4] Hứa Xương wall language applied to Kinh Châu • old V2/V3 replaced • 8 towers • 4 gates");
        }

        /// <summary>
        /// Every piece is a sibling under parent, not a child of the wall body, and each has its
        /// collider destroyed so the ring does not block anything.
        /// </summary>
        private static void AddDefenseWall(Transform parent, string name, Vector3 position, Vector3 scale, Material material)
        {
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = name + " thân đá";
            wall.transform.SetParent(parent, false);
            wall.transform.localPosition = position + new Vector3(0f, -0.35f, 0f);
            // Height is capped at 4.8 and the body is lowered 0.35, so the 6-high segments passed
            // in are really 4.8 high, centred at y 2.65.
            wall.transform.localScale = new Vector3(scale.x, Mathf.Min(scale.y, 4.8f), scale.z);
            Renderer wallRenderer = wall.GetComponent<Renderer>();
            if (wallRenderer != null)
            {
                wallRenderer.material = material;
            }
            Collider wallCollider = wall.GetComponent<Collider>();
            if (wallCollider != null)
            {
                Object.Destroy(wallCollider);
            }

            // Hua Xương-style merlons, a tiled cap, projecting stone plinths and an
            // ornamental trim, all without colliders.
            bool longX = scale.x >= scale.z;
            float length = longX ? scale.x : scale.z;
            // The long side sets the count: 76 / 18 = 4.22 rounds to 4, kept within 4 to 8.
            int towerCount = Mathf.Clamp(Mathf.RoundToInt(length / 18f), 4, 8);
            // Two more new materials are made for every wall segment.
            Material galleryRoof = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.46f, 0.08f, 0.045f, 1f) };
            Material ornament = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.72f, 0.48f, 0.22f, 1f) };

            for (int towerIndex = 0; towerIndex < towerCount; towerIndex++)
            {
                // Spreads the pieces evenly from -length/2 to +length/2; with 4 pieces on a
                // 76-long wall they sit at -38, -12.67, 12.67 and 38.
                float along = towerCount == 1 ? 0f : ((float)towerIndex / (towerCount - 1) - 0.5f) * length;
                Vector3 floorCenter = position + new Vector3(longX ? along : 0f, 2.65f, longX ? 0f : along);
                GameObject tower = GameObject.CreatePrimitive(PrimitiveType.Cube);
                tower.name = name + " ụ răng cưa " + (towerIndex + 1);
                tower.transform.SetParent(parent, false);
                tower.transform.localPosition = floorCenter;
                tower.transform.localScale = longX ? new Vector3(7f, 1.7f, 4.2f) : new Vector3(4.2f, 1.7f, 7f);
                Renderer towerRenderer = tower.GetComponent<Renderer>();
                if (towerRenderer != null) towerRenderer.material = material;
                Collider towerCollider = tower.GetComponent<Collider>();
                if (towerCollider != null) Object.Destroy(towerCollider);
            }

            GameObject galleryCap = GameObject.CreatePrimitive(PrimitiveType.Cube);
            galleryCap.name = name + " mái ngói trường thành";
            galleryCap.transform.SetParent(parent, false);
            galleryCap.transform.localPosition = position + new Vector3(0f, 2.35f, 0f);
            // The cap overhangs the wall by 1 past each end and 0.6 on each side.
            galleryCap.transform.localScale = longX ? new Vector3(scale.x + 2f, 0.18f, scale.z + 1.2f) : new Vector3(scale.x + 1.2f, 0.18f, scale.z + 2f);
            Renderer roofRenderer = galleryCap.GetComponent<Renderer>();
            if (roofRenderer != null) roofRenderer.material = galleryRoof;
            Collider roofCollider = galleryCap.GetComponent<Collider>();
            if (roofCollider != null) Object.Destroy(roofCollider);

            // Piers use the same even spread: 76 / 28 = 2.71 rounds to 3, kept within 3 to 6,
            // which puts them at -38, 0 and 38.
            int pierCount = Mathf.Clamp(Mathf.RoundToInt(length / 28f), 3, 6);
            for (int pierIndex = 0; pierIndex < pierCount; pierIndex++)
            {
                float along = pierCount == 1 ? 0f : ((float)pierIndex / (pierCount - 1) - 0.5f) * length;
                Vector3 pierCenter = position + new Vector3(longX ? along : 0f, -0.05f, longX ? 0f : along);
                GameObject pier = GameObject.CreatePrimitive(PrimitiveType.Cube);
                pier.name = name + " chân trụ đá " + (pierIndex + 1);
                pier.transform.SetParent(parent, false);
                pier.transform.localPosition = pierCenter;
                pier.transform.localScale = longX ? new Vector3(5.5f, 5.2f, 8.5f) : new Vector3(8.5f, 5.2f, 5.5f);
                Renderer pierRenderer = pier.GetComponent<Renderer>();
                if (pierRenderer != null) pierRenderer.material = material;
                Collider pierCollider = pier.GetComponent<Collider>();
                if (pierCollider != null) Object.Destroy(pierCollider);
            }

            GameObject trim = GameObject.CreatePrimitive(PrimitiveType.Cube);
            trim.name = name + " viền trang trí";
            trim.transform.SetParent(parent, false);
            trim.transform.localPosition = position + new Vector3(0f, 1.72f, 0f);
            // The trim overhangs 0.5 past each end and 0.15 on each side, just below the cap.
            trim.transform.localScale = longX ? new Vector3(scale.x + 1f, 0.14f, scale.z + 0.3f) : new Vector3(scale.x + 0.3f, 0.14f, scale.z + 1f);
            Renderer trimRenderer = trim.GetComponent<Renderer>();
            if (trimRenderer != null)
            {
                trimRenderer.material = ornament;
            }
            Collider trimCollider = trim.GetComponent<Collider>();
            if (trimCollider != null)
            {
                Object.Destroy(trimCollider);
            }
        }

        /// <summary>
        /// A Unity cylinder is 2 units tall, so a y-scale of 6 gives a 12-high tower centred at 6,
        /// standing from the ground up to 12.
        /// </summary>
        private static void AddWatchTower(Transform parent, string name, Vector3 position, Material towerMaterial, Material roofMaterial)
        {
            GameObject tower = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            tower.name = name;
            tower.transform.SetParent(parent, false);
            tower.transform.localPosition = position + new Vector3(0f, 6f, 0f);
            tower.transform.localScale = new Vector3(10f, 6f, 10f);
            Renderer towerRenderer = tower.GetComponent<Renderer>();
            if (towerRenderer != null)
            {
                towerRenderer.material = towerMaterial;
            }
            Collider towerCollider = tower.GetComponent<Collider>();
            if (towerCollider != null)
            {
                Object.Destroy(towerCollider);
            }

            GameObject roof = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            roof.name = name + " mái";
            // Parented to the tower, so its local offset and scale are multiplied by the tower's:
            // 0.95 x 6 puts the roof 5.7 above centre, and it is 1.18 times wider.
            roof.transform.SetParent(tower.transform, false);
            roof.transform.localPosition = new Vector3(0f, 0.95f, 0f);
            roof.transform.localScale = new Vector3(1.18f, 0.16f, 1.18f);
            Renderer roofRenderer = roof.GetComponent<Renderer>();
            if (roofRenderer != null)
            {
                roofRenderer.material = roofMaterial;
            }
            Collider roofCollider = roof.GetComponent<Collider>();
            if (roofCollider != null)
            {
                Object.Destroy(roofCollider);
            }
        }

        /// <summary>
        /// Builds four flat pools at the corners at +/-108, each 124 by 310; the container's name
        /// makes repeat calls return early.
        /// </summary>
        private static void CreateCentralMoatPresentationV2(Transform parent)
        {
            if (parent == null || parent.Find("CENTRAL • V2 Circular Water Ring") != null)
            {
                return;
            }

            Transform container = new GameObject("CENTRAL • V2 Circular Water Ring").transform;
            container.SetParent(parent, false);
            // One water material is shared by all four pools, while each glint gets a new material
            // of its own.
            Material water = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.08f, 0.38f, 0.58f, 0.72f) };
            Vector3[] positions =
            {
                new Vector3(-108f, 0.035f, -108f), new Vector3(108f, 0.035f, -108f),
                new Vector3(-108f, 0.035f, 108f), new Vector3(108f, 0.035f, 108f)
            };
            for (int i = 0; i < positions.Length; i++)
            {
                GameObject pool = GameObject.CreatePrimitive(PrimitiveType.Cube);
                pool.name = "V2 Moat Pool " + (i + 1);
                pool.transform.SetParent(container, false);
                pool.transform.localPosition = positions[i];
                pool.transform.localScale = new Vector3(124f, 0.06f, 310f);
                Collider poolCollider = pool.GetComponent<Collider>();
                if (poolCollider != null) Object.Destroy(poolCollider);
                Renderer poolRenderer = pool.GetComponent<Renderer>();
                if (poolRenderer != null) poolRenderer.sharedMaterial = water;
                // Runs after parenting, so the navigation box uses the pool's world position,
                // which includes the parent's offset.
                pool.AddComponent<RtsWaterSurfaceV135>().ConfigureNavigationBox(pool.transform.position, new Vector2(124f, 310f), false);

                GameObject glint = GameObject.CreatePrimitive(PrimitiveType.Cube);
                glint.name = "V2 Moat Glint " + (i + 1);
                glint.transform.SetParent(container, false);
                glint.transform.localPosition = positions[i] + new Vector3(-12f, 0.07f, 10f);
                glint.transform.localScale = new Vector3(62f, 0.025f, 5f);
                Collider glintCollider = glint.GetComponent<Collider>();
                if (glintCollider != null) Object.Destroy(glintCollider);
                Renderer glintRenderer = glint.GetComponent<Renderer>();
                if (glintRenderer != null) glintRenderer.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.55f, 0.88f, 1f, 0.32f) };
            }
        }

        private void Update()
        {
            // Nothing is tracked until BuildAt has made the host.
            if (healthHost == null)
            {
                return;
            }

            // Compares with last frame's health; drops under 0.01 are ignored, and any larger loss
            // restarts the 300 s quiet period even without a NotifyDamage call.
            if (healthHost.Health + 0.01f < lastObservedHealthV4)
            {
                lastDamageTimeV4 = Time.time;
                nextRegenTimeV4 = lastDamageTimeV4 + 300f;
            }

            // Example: damage at t=100 allows the first heal at t=400, then more every 180 s (580,
            // 760) while no new damage arrives; a host at 0 HP never heals.
            if (healthHost.Health > 0f && healthHost.Health < healthHost.MaxHealth && Time.time >= nextRegenTimeV4 && Time.time - lastDamageTimeV4 >= 300f)
            {
                bool pveSkirmish = !RtsMatchSetup.IsMultiMapMode && neutralOwnershipV4;
                // With 10000 max HP a neutral skirmish castle heals 1000 a step, any other castle
                // 500.
                float ratio = pveSkirmish
                    ? 0.1f
                    : 0.05f;
                healthHost.RepairInstantV4(healthHost.MaxHealth * ratio);
                nextRegenTimeV4 = Time.time + 180f;
                // Shows ratio times 100, so the text reads 10% or 5%.
                RtsTopNotification.Show($"CỨ ĐIỂM KINH CHÂU • hồi {ratio * 100f:0}% HP", RtsNotificationType.Info, 2.2f);
            }

            if (healthHost.Team != lastTeam)
            {
                // A real owner change clears the historical neutral start, so later
                // regeneration uses the 5% chip instead of the 10% one.
                neutralOwnershipV4 = false;
                lastTeam = healthHost.Team;
                // Player ownership tints the visual with the current faction's name, or "player"
                // without a FactionController; any other team uses "enemy".
                string presentationFaction = lastTeam == RtsTeam.Player
                    ? (FactionController.Instance != null ? FactionController.Instance.CurrentFaction.ToString() : "player")
                    : "enemy";
                if (visualRoot != null)
                {
                    RtsSpecialArchitectureVisualV1.ApplyFactionTint(visualRoot, presentationFaction);
                }
                string owner = lastTeam == RtsTeam.Player ? "PHE TA" : "PHE ĐỊCH";
                string message = "THÀNH TƯƠNG DƯƠNG / CỨ ĐIỂM KINH CHÂU đã thuộc về " + owner;
                RtsTopNotification.Show(message, RtsNotificationType.Warning, 5f);
                GameEventLog.Instance?.Add(message);
            }

            // Must stay last so the next frame's damage check compares against this frame's
            // health.
            lastObservedHealthV4 = healthHost.Health;
            UpdateJingzhouStatusV4();
        }

        // v9 • the castle objective is its health host or any building carrying
        // (or parented under) the castle marker.
        public bool IsObjectiveBuildingV9(RtsBuilding building)
        {
            // Checks in order: the host itself, a marker on the building, then a marker on the
            // building or any of its parents.
            if (building == null)
            {
                return false;
            }

            if (healthHost != null && building == healthHost)
            {
                return true;
            }

            if (building.GetComponent<RtsXiangyangCastleMarkerV1>() != null)
            {
                return true;
            }

            return building.GetComponentInParent<RtsXiangyangCastleMarkerV1>() != null;
        }

        public bool IsDamageLockedV9
        {
            // Reading this calls CanReceiveDamageV8, so it can also raise that method's throttled
            // notice.
            get { return RtsMatchSetup.IsMultiMapMode && RtsMatchSetup.JingzhouVictoryEnabled && !CanReceiveDamageV8(); }
        }

        // Backward-compatible V8 lock query used by the V9 protection paths.
        public bool CanReceiveDamageV8()
        {
            // Outside multi-map mode, or with the Jingzhou win turned off, damage is never
            // blocked.
            if (!RtsMatchSetup.IsMultiMapMode || !RtsMatchSetup.JingzhouVictoryEnabled)
            {
                return true;
            }

            RtsCentralFieldCampControllerV75 camps = RtsCentralFieldCampControllerV75.Instance;
            // Kinh Châu stays locked until every one of the 8 central field camps has an owner.
            bool outerRingOpenV26 = camps != null && camps.AllCampsOwnedByAnyForceV4;
            bool open = outerRingOpenV26;
            if (!open)
            {
                // A blocked query doubles as a notice at most every 2.5 s of unscaled time, so the
                // notice still repeats while game time is paused.
                if (Time.unscaledTime >= nextLockedDamageNoticeV8)
                {
                    nextLockedDamageNoticeV8 = Time.unscaledTime + 2.5f;
                    // Without a camp controller the notice reports 0/8.
                    int camps8 = camps != null ? camps.OwnedCampCountV4 : 0;
                    RtsTopNotification.Show($"KINH CHÂU ĐANG ĐƯỢC BẢO HỘ • DOANH TRẠI {camps8}/8", RtsNotificationType.Warning, 2.1f);
                    GameEventLog.Instance?.Add($"[JINGZHOU V8] DAMAGE BLOCKED • camps={camps8}/8 • capture all CENTRAL camps first.");
                }
            }

            return open;
        }

        /// <summary>
        /// Starts at 0, so the first blocked query notifies at once.
        /// </summary>
        private float nextLockedDamageNoticeV8;
        /// <summary>
        /// -1 means no attacker has been recorded; the team starts as Enemy.
        /// </summary>
        private int lastDamageForceSlotV4 = -1;
        private RtsTeam lastDamageTeamV4 = RtsTeam.Enemy;

        // damageTeam was historically only team-colored. v4 records the concrete
        // force slot so reward/victory attribution works when every faction shares one team.
        public void NotifyDamageV4(RtsUnit attacker, float amount)
        {
            // Older callers are treated as non-lethal hits.
            NotifyDamageV7(attacker, amount, false);
        }

        public void NotifyDamageV7(RtsUnit attacker, float amount, bool lethalHit)
        {
            // Zero or negative amounts change nothing, so they neither reset the regeneration
            // delay nor record an attacker.
            if (amount <= 0f)
            {
                return;
            }

            lastDamageTimeV4 = Time.time;
            nextRegenTimeV4 = lastDamageTimeV4 + 300f;
            if (attacker != null)
            {
                lastDamageTeamV4 = attacker.Team;
                // An attacker without a force slot (negative index) maps by team: underlying team
                // value 0 becomes slot 0, any other team slot 1.
                lastDamageForceSlotV4 = attacker.ForceSlotIndexV4 >= 0
                    ? attacker.ForceSlotIndexV4
                    : ((int)attacker.Team == 0 ? 0 : 1);
            }

            // Uses the damage gate's test without the notice and keeps the answer until the kill
            // is resolved.
            if (lethalHit)
            {
                // Latch whether the victory gate was open at the moment of the lethal hit.
                RtsCentralFieldCampControllerV75 camps = RtsCentralFieldCampControllerV75.Instance;
                lastLethalHitGateOpenV7 = RtsMatchSetup.IsMultiMapMode
                    && RtsMatchSetup.JingzhouVictoryEnabled
                    && camps != null
                    && camps.AllCampsOwnedByAnyForceV4;
                Debug.Log($"[JINGZHOU V7] LETHAL HIT LATCH • gateAtHit={lastLethalHitGateOpenV7} • forceSlot={lastDamageForceSlotV4} • team={lastDamageTeamV4}");
            }
        }

        /// <summary>
        /// A null attacker keeps the attacker recorded by the last damage call.
        /// </summary>
        public void NotifyLethalResolvedV7(RtsUnit attacker, RtsTeam previousTeam)
        {
            if (attacker != null)
            {
                lastDamageTeamV4 = attacker.Team;
                lastDamageForceSlotV4 = attacker.ForceSlotIndexV4 >= 0
                    ? attacker.ForceSlotIndexV4
                    : ((int)attacker.Team == 0 ? 0 : 1);
            }

            TryResolveJingzhouVictoryV7(lastDamageTeamV4, lastDamageForceSlotV4, previousTeam, lastLethalHitGateOpenV7);
            // Reset after use, so a later resolution needs a fresh lethal hit to open the gate.
            lastLethalHitGateOpenV7 = false;
        }

        private void TryResolveJingzhouVictoryV7(RtsTeam finalHitTeam, int finalHitForceSlot, RtsTeam previousTeam, bool gateWasOpenAtHit)
        {
            // Does nothing once a result is committed, or when the Jingzhou win does not apply.
            if (jingzhouVictoryCommittedV4 || !RtsMatchSetup.IsMultiMapMode || !RtsMatchSetup.JingzhouVictoryEnabled)
            {
                return;
            }

            RtsCentralFieldCampControllerV75 camps = RtsCentralFieldCampControllerV75.Instance;
            int campCount = camps != null ? camps.OwnedCampCountV4 : 0;
            // The gate is judged at the moment of the hit; the count shown is the current one.
            if (!gateWasOpenAtHit)
            {
                RtsTopNotification.Show($"KINH CHÂU CHƯA THỂ PHÂN THẮNG • doanh trại {campCount}/8 đã có chủ", RtsNotificationType.Warning, 4f);
                GameEventLog.Instance?.Add($"[JINGZHOU V7] lethal hit ignored for victory • gate was LOCKED at hit • camps={campCount}/8");
                return;
            }

            RtsMatchController match = RtsMatchController.Instance;
            // Returns before committing, so a later resolution can still end the match.
            if (match == null)
            {
                return;
            }

            jingzhouVictoryCommittedV4 = true;
            // Slots are clamped to 0 to 7 (slot 9 becomes 7); a negative slot falls back on the
            // team value as in NotifyDamageV7.
            int winningForceSlot = finalHitForceSlot >= 0
                ? Mathf.Clamp(finalHitForceSlot, 0, 7)
                : ((int)finalHitTeam == 0 ? 0 : 1);
            // Without a catalog entry the name is "P" plus the slot plus one, so slot 2 reads P3.
            string winningName = FactionDataCatalogV63.Get(RtsMatchSetup.GetFactionSlot(winningForceSlot))?.shortName ?? ("P" + (winningForceSlot + 1));
            string finalPlayer = $"Force Slot {winningForceSlot + 1} • {winningName}";
            GameEventLog.Instance?.Add($"[JINGZHOU V7] WINNER • {finalPlayer} • camps={campCount}/8 • post-gate final hit");
            Debug.Log($"[JINGZHOU V7] VICTORY COMMIT • slot={winningForceSlot} • faction={winningName} • previousTeam={previousTeam} • finalTeam={finalHitTeam}");
            // Only a final hit from force slot 0 is a victory; every other slot ends the match as
            // a defeat.
            if (winningForceSlot == 0)
            {
                match.DeclareVictory("Mục tiêu Kinh Châu • 8/8 doanh trại đã có chủ • đòn cuối " + finalPlayer);
            }
            else
            {
                match.DeclareDefeat("Mục tiêu Kinh Châu thất thủ • 8/8 doanh trại đã có chủ • đòn cuối " + finalPlayer);
            }
        }

        private void UpdateJingzhouStatusV4()
        {
            RtsCentralFieldCampControllerV75 camps = RtsCentralFieldCampControllerV75.Instance;
            int campCount = camps != null ? camps.OwnedCampCountV4 : 0;
            // The neutral flag outranks the real team, so a skirmish castle reads as neutral until
            // its first owner change.
            string owner = neutralOwnershipV4 ? "TRUNG LẬP" : (healthHost != null && healthHost.Team == RtsTeam.Player ? "PHE TA" : "PHE ĐỊCH");
            string objective = RtsMatchSetup.IsMultiMapMode
                ? (RtsMatchSetup.JingzhouVictoryEnabled
                    ? $" • DOANH TRẠI {campCount}/8" + (campCount >= 8 ? " • MỞ KHÓA THẮNG" : " • CHƯA MỞ KHÓA THẮNG")
                    : $" • DOANH TRẠI {campCount}/8 • THẮNG KINH CHÂU: TẮT")
                : " • TRẬN THƯỜNG: KHÔNG YÊU CẦU DOANH TRẠI";

            JingzhouObjectiveStatusV4 = "CỨ ĐIỂM KINH CHÂU • " + owner + objective;
        }

        public float Health01
        {
            get
            {
                // Returns 0 before the host exists or when its max health is not positive,
                // otherwise health over max, clamped to 0 to 1.
                return healthHost != null && healthHost.MaxHealth > 0f ? Mathf.Clamp01(healthHost.Health / healthHost.MaxHealth) : 0f;
            }
        }

        public RtsTeam OwnerTeam
        {
            // Before the host exists this reports Enemy, the team the host starts on.
            get { return healthHost != null ? healthHost.Team : RtsTeam.Enemy; }
        }

        public Vector3 Position
        {
            // Reports the origin until the castle is built.
            get { return root != null ? root.transform.position : Vector3.zero; }
        }
    }
}

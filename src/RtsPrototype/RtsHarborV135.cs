/*
 * Runs a one-slot boat-building queue on a harbor building. Queue checks the building and the
 * player's economy through CanQueue, pays wood and gold up front, and starts a timer set by boat
 * type. Update counts that timer down only while the building is finished and alive, then tries to
 * launch the boat. A failed launch retries every second and gives no refund. Launching looks for
 * water first around a rally point the player chose, then on rings around the harbor, then at the
 * nearest inset point inside any water bounds, and it skips spots too close to other boats.
 */
using UnityEngine;

namespace RtsPrototype
{
    // V135 bến cảng + queue đóng thuyền.
    public sealed class RtsHarborV135 : MonoBehaviour
    {
        /// <summary>
        /// The building and economy are cached in Awake, and Queue and SpawnBoatV139 fetch them
        /// again if they are missing.
        /// </summary>
        private RtsBuilding building;
        private PlayerEconomy eco;
        /// <summary>
        /// A null value means the harbor is idle. There is one slot, so a second boat cannot be
        /// queued while this holds a value.
        /// </summary>
        private RtsBoatTypeV135? queued;
        /// <summary>
        /// Seconds left before a launch attempt. It can dip below zero for one frame before Update
        /// resets or clears it.
        /// </summary>
        private float remaining;

        // V142 - Điểm hạ thủy thuyền do người chơi chọn trên mặt nước.
        private bool hasRallyPointV142;
        /// <summary>
        /// The rally point is only used once this flag is true. SetRallyPointV142 is the only place
        /// that sets it.
        /// </summary>
        private Vector3 rallyPointV142;
        private GameObject rallyMarkerV142;
        private string rallyWaterV142 = "";
        public bool HasRallyPointV142 => hasRallyPointV142;
        public Vector3 RallyPointV142 => rallyPointV142;

        /// <summary>
        /// For a queued fishing boat, the status reads like "THUYỀN BẮT CÁ • 6.0s".
        /// </summary>
        public string QueueStatus => queued == null ? "SẴN SÀNG" : $"{BoatName(queued.Value)} • {remaining:0.0}s";
        public bool IsBusy => queued != null;
        public float RemainingSeconds => Mathf.Max(0f, remaining);

        /// <summary>
        /// Adds the harbor component only if the building lacks one. The added component's Awake
        /// calls BuildArt too, so the name check inside BuildArt stops the art from being built
        /// twice.
        /// </summary>
        public static void Attach(RtsBuilding b)
        {
            if (b == null) return;
            var h = b.GetComponent<RtsHarborV135>();
            if (h == null) h = b.gameObject.AddComponent<RtsHarborV135>();
            h.building = b;
            h.BuildArt();
        }

        /// <summary>
        /// Calls RtsNavalCommandV135.Ensure so naval commands exist once any harbor is awake.
        /// </summary>
        private void Awake()
        {
            building = GetComponent<RtsBuilding>();
            eco = FindAnyObjectByType<PlayerEconomy>();
            BuildArt();
            RtsNavalCommandV135.Ensure();
        }

        /// <summary>
        /// While the building is under construction or dead, the timer pauses and does not reset. A
        /// failed spawn sets the timer to one second, so the launch is retried every second until
        /// population room and a clear water point appear.
        /// </summary>
        private void Update()
        {
            if (queued == null || building == null || building.IsUnderConstruction || !building.IsAlive) return;
            remaining -= Time.deltaTime;
            if (remaining > 0f) return;
            var t = queued.Value;
            if (SpawnBoatV139(t))
            {
                queued = null;
                remaining = 0f;
            }
            else
            {
                remaining = 1f;
            }
        }

        /// <summary>
        /// Only a finished player harbor with an empty slot can queue. Population must be below
        /// both PopulationCapacity and PopulationLimit, and the stock must cover the full cost from
        /// Cost.
        /// </summary>
        public bool CanQueue(RtsBoatTypeV135 t)
        {
            if (building == null || building.Team != RtsTeam.Player || building.IsUnderConstruction || queued != null) return false;
            Cost(t, out var w, out var g);
            return eco != null && eco.Population < eco.PopulationCapacity && eco.Population < eco.PopulationLimit && eco.Wood >= w && eco.Gold >= g;
        }

        public bool Queue(RtsBoatTypeV135 t)
        {
            // Refetches the references in case Queue runs before Awake has set them.
            if (building == null) building = GetComponent<RtsBuilding>();
            if (eco == null) eco = FindAnyObjectByType<PlayerEconomy>();
            if (!CanQueue(t))
            {
                Debug.LogWarning($"[Naval V139] QUEUE REJECT • boat={t} • building={(building != null ? building.Type.ToString() : "null")} • team={(building != null ? building.Team.ToString() : "null")} • underConstruction={(building != null && building.IsUnderConstruction)} • busy={queued != null} • eco={eco != null}");
                return false;
            }
            Cost(t, out var w, out var g);
            // Passes zero as the first amount and the boat's wood and gold as the others. The
            // queue stays empty if the spend fails.
            if (!eco.TrySpend(0, w, g))
            {
                Debug.LogWarning($"[Naval V139] QUEUE SPEND FAILED • boat={t} • wood={w} • gold={g}");
                return false;
            }
            queued = t;
            // Build times are 10 s for Tourist, 6 s for Fishing and 16 s for any other type.
            remaining = t == RtsBoatTypeV135.Tourist ? 10f : t == RtsBoatTypeV135.Fishing ? 6f : 16f;
            Debug.Log($"[Naval V139] QUEUED • {BoatName(t)} • {remaining:0.0}s • harbor={transform.position}");
            RtsTopNotification.Show("BẾN CẢNG: ĐANG ĐÓNG " + BoatName(t), RtsNotificationType.Info, 3.4f);
            return true;
        }


        // V142 - Người chơi đặt điểm thả thuyền xuống nước.
        public void BeginRallyPlacementV142()
        {
            RtsNavalCommandV135.BeginHarborRallyPlacementV142(this);
            RtsTopNotification.Show("BẾN CẢNG: CLICK TRÁI LÊN NƯỚC ĐỂ ĐẶT ĐIỂM HẠ THỦY", RtsNotificationType.Info, 3.4f);
        }

        /// <summary>
        /// Rejects points that RtsWaterSurfaceV135.ContainsPoint does not accept, and in that case
        /// keeps the old rally point. A null water name is stored as "WATER".
        /// </summary>
        public bool SetRallyPointV142(Vector3 p, string waterName)
        {
            if (!RtsWaterSurfaceV135.ContainsPoint(p, 0.25f)) return false;
            hasRallyPointV142 = true;
            rallyPointV142 = p;
            rallyWaterV142 = waterName ?? "WATER";
            BuildRallyMarkerV142();
            Debug.Log($"[Naval V142] HARBOR RALLY SET • harbor={transform.position} • point={rallyPointV142} • water={rallyWaterV142}");
            return true;
        }

        /// <summary>
        /// The marker is created once and then only moved. It is four flat cubes placed 2.2 units
        /// from the centre on ±X and ±Z, which makes a square outline. Their colliders are
        /// destroyed so the marker does not block other objects.
        /// </summary>
        private void BuildRallyMarkerV142()
        {
            if (rallyMarkerV142 == null)
            {
                rallyMarkerV142 = new GameObject("V142 • Harbor Rally Marker");
                for (int i = 0; i < 4; i++)
                {
                    var m = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    m.name = "Rally";
                    m.transform.SetParent(rallyMarkerV142.transform, false);
                    m.transform.localPosition = i < 2 ? new Vector3((i==0?-1:1)*2.2f,0,0) : new Vector3(0,0,(i==2?-1:1)*2.2f);
                    m.transform.localScale = i < 2 ? new Vector3(.35f,.1f,3.2f) : new Vector3(3.2f,.1f,.35f);
                    var col = m.GetComponent<Collider>(); if (col) Destroy(col);
                    var ren = m.GetComponent<Renderer>(); if (ren) ren.material.color = new Color(.15f,.95f,1f,.85f);
                }
            }
            // Height is fixed at 0.2, so the marker sits at the same height whatever the y of the
            // chosen point.
            rallyMarkerV142.transform.position = new Vector3(rallyPointV142.x, .2f, rallyPointV142.z);
        }
        /// <summary>
        /// Fishing costs 80 wood and 20 gold, Tourist costs 160 and 50, and any other type costs
        /// 300 and 180.
        /// </summary>
        private static void Cost(RtsBoatTypeV135 t, out int w, out int g)
        {
            if (t == RtsBoatTypeV135.Fishing) { w = 80; g = 20; }
            else if (t == RtsBoatTypeV135.Tourist) { w = 160; g = 50; }
            else { w = 300; g = 180; }
        }
        private static string BoatName(RtsBoatTypeV135 t)
        {
            return t == RtsBoatTypeV135.Fishing ? "THUYỀN BẮT CÁ" : t == RtsBoatTypeV135.Tourist ? "THUYỀN DU LỊCH" : "THUYỀN CHIẾN TRUNG";
        }
        /// <summary>
        /// Population is checked again at launch, because it may have filled up during the build
        /// time even though CanQueue passed at queue time.
        /// </summary>
        private bool SpawnBoatV139(RtsBoatTypeV135 t)
        {
            if (eco == null) eco = FindAnyObjectByType<PlayerEconomy>();
            if (eco == null || eco.Population >= eco.PopulationCapacity || eco.Population >= eco.PopulationLimit)
            {
                Debug.LogWarning($"[Naval V140] LAUNCH WAIT • boat={t} • reason=POP_FULL_OR_ECO_MISSING • population={(eco != null ? eco.Population : -1)}/{(eco != null ? eco.PopulationCapacity : -1)}");
                return false;
            }
            if (!TryFindLaunchPointV139(t, out var spawn, out var waterName))
            {
                Debug.LogWarning($"[Naval V139] LAUNCH WAIT • boat={t} • harbor={transform.position} • reason=NO_WATER_POINT_WITH_CLEARANCE");
                return false;
            }
            var boat = GameObject.CreatePrimitive(PrimitiveType.Cube);
            boat.name = "V139 • " + BoatName(t);
            boat.transform.position = new Vector3(spawn.x, 0.62f, spawn.z);
            // The z scales of 14, 10 and 16 match the own lengths used by IsLaunchClearV154.
            boat.transform.localScale = t == RtsBoatTypeV135.Tourist ? new Vector3(8f, 1.25f, 14f) : t == RtsBoatTypeV135.Fishing ? new Vector3(6f, 1f, 10f) : new Vector3(9.5f, 1.5f, 16f);
            var ren = boat.GetComponent<Renderer>();
            if (ren) ren.material.color = t == RtsBoatTypeV135.Warship ? new Color(.30f,.12f,.07f) : new Color(.48f,.27f,.10f);
            // The hull collider is made a trigger rather than removed. The deck and bow parts lose
            // their colliders in CreateBoatPartV139.
            var col = boat.GetComponent<Collider>(); if (col) col.isTrigger = true;
            CreateBoatPartV139(boat.transform, "Boong", new Vector3(0f,.75f,-.05f), new Vector3(.72f,.34f,.66f), new Color(.68f,.44f,.18f));
            CreateBoatPartV139(boat.transform, "Mũi", new Vector3(0f,.38f,.43f), new Vector3(.64f,.2f,.24f), new Color(.76f,.53f,.24f));
            if (t != RtsBoatTypeV135.Fishing)
                CreateBoatPartV139(boat.transform, "MuiChe", new Vector3(0f,1.18f,-.08f), new Vector3(.58f,.18f,.42f), t == RtsBoatTypeV135.Warship ? new Color(.5f,.12f,.08f) : new Color(.7f,.7f,.52f));
            var bs = boat.AddComponent<RtsBoatV135>();
            bs.Initialize(t, eco);
            // The region comes from the additive loader first and falls back to the multi-map's
            // active region. The boat is only committed to a region when one of them gives a
            // non-empty id.
            string region = RtsAdditiveBattlefieldLoaderV41.Instance != null ? RtsAdditiveBattlefieldLoaderV41.Instance.ActiveRegion : string.Empty;
            if (string.IsNullOrEmpty(region) && RtsTrueMultiMapV28.Instance != null) region = RtsTrueMultiMapV28.Instance.ActiveRegionId;
            if (!string.IsNullOrEmpty(region)) RtsTrueMultiMapPhase3V40.Instance?.CommitEntityRegionV477(boat, region);
            Debug.Log($"[Naval V154] LAUNCHED • {BoatName(t)} • pos={boat.transform.position} • water={waterName} • region={region} • visible={boat.activeInHierarchy}");
            RtsTopNotification.Show(BoatName(t) + " ĐÃ HẠ THỦY", RtsNotificationType.Success, 3.4f);
            return true;
        }


        /// <summary>
        /// Two boats are too close when their XZ distance is under half their summed lengths plus
        /// 7. Other boats count as at least 10 long. For example, a new Fishing boat (10) next to a
        /// hull with z scale 16 needs (10 + 16) / 2 + 7 = 20 units.
        /// </summary>
        private static bool IsLaunchClearV154(Vector3 p, RtsBoatTypeV135 type)
        {
            float own = type == RtsBoatTypeV135.Tourist ? 14f : type == RtsBoatTypeV135.Fishing ? 10f : 16f;
            foreach (var boat in FindObjectsByType<RtsBoatV135>())
            {
                if (boat == null) continue;
                float otherLength = Mathf.Max(10f, Mathf.Abs(boat.transform.localScale.z));
                float required = (own + otherLength) * 0.5f + 7f;
                Vector2 a = new Vector2(boat.transform.position.x, boat.transform.position.z);
                Vector2 b = new Vector2(p.x, p.z);
                if (Vector2.Distance(a, b) < required) return false;
            }
            return true;
        }

        private static void CreateBoatPartV139(Transform parent, string label, Vector3 localPos, Vector3 localScale, Color color)
        {
            var o = GameObject.CreatePrimitive(PrimitiveType.Cube);
            o.name = label; o.transform.SetParent(parent,false); o.transform.localPosition=localPos; o.transform.localScale=localScale;
            var c=o.GetComponent<Collider>(); if(c) Destroy(c);
            var r=o.GetComponent<Renderer>(); if(r) r.material.color=color;
        }
        /// <summary>
        /// When this returns false, best stays at the harbor position and waterName stays "NONE",
        /// and SpawnBoatV139 waits instead of launching.
        /// </summary>
        private bool TryFindLaunchPointV139(RtsBoatTypeV135 t, out Vector3 best, out string waterName)
        {
            Vector3 origin = transform.position;
            best = origin;
            waterName = "NONE";

            // V142 - ưu tiên điểm người chơi chọn nếu còn là mặt nước hợp lệ.
            if (hasRallyPointV142 && RtsWaterSurfaceV135.ContainsPoint(rallyPointV142, 0.25f))
            {
                // Tries the rally point itself, then 12 directions on rings of 7, 14 and 21 units.
                // The first spot on water that is clear of boats is taken.
                for (int ring = 0; ring <= 3; ring++)
                {
                    float radius = ring == 0 ? 0f : ring * 7f;
                    int steps = ring == 0 ? 1 : 12;
                    for (int i = 0; i < steps; i++)
                    {
                        // The divisor is fixed at 12 to match the 12 steps. Ring 0 has one step,
                        // at angle 0 and radius 0.
                        float a = i * Mathf.PI * 2f / 12f;
                        Vector3 test = rallyPointV142 + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
                        if (RtsWaterSurfaceV135.ContainsPoint(test, 4.5f) && IsLaunchClearV154(test, t))
                        {
                            best = test;
                            waterName = string.IsNullOrEmpty(rallyWaterV142) ? "RALLY WATER" : rallyWaterV142;
                            return true;
                        }
                    }
                }
            }

            // Spiral search around the harbor.
            for (int ring = 1; ring <= 14; ring++)
            {
                float radius = 22f + ring * 4f;
                int steps = 24;
                for (int i = 0; i < steps; i++)
                {
                    float a = i * Mathf.PI * 2f / steps;
                    Vector3 test = origin + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
                    foreach (var water in FindObjectsByType<RtsWaterSurfaceV135>())
                    {
                        if (water == null) continue;
                        if (water.ContainsXZ(test, 5f) && IsLaunchClearV154(test, t))
                        {
                            best = test;
                            waterName = water.gameObject.name;
                            return true;
                        }
                    }
                }
            }

            // If no direct circle candidate is valid, snap to the nearest remaining water inset.
            float bestDist = float.MaxValue;
            // As a fallback, clamps the harbor position into each water renderer's bounds inset by
            // 5 units and keeps the clear point closest to the harbor. Surfaces under 10 units
            // wide on either axis are skipped, since the inset would leave no room.
            foreach (var water in FindObjectsByType<RtsWaterSurfaceV135>())
            {
                if (water == null) continue;
                var r = water.GetComponent<Renderer>();
                if (r == null) continue;
                var b = r.bounds;
                if (b.size.x < 10f || b.size.z < 10f) continue;
                Vector3 clamped = new Vector3(Mathf.Clamp(origin.x, b.min.x + 5f, b.max.x - 5f), 0f, Mathf.Clamp(origin.z, b.min.z + 5f, b.max.z - 5f));
                float dist = new Vector2(clamped.x - origin.x, clamped.z - origin.z).sqrMagnitude;
                if (dist < bestDist && water.ContainsXZ(clamped, 5f) && IsLaunchClearV154(clamped, t)) { bestDist = dist; best = clamped; waterName = water.gameObject.name; }
            }
            // bestDist changes only when a clamped candidate passed every check, so this is true
            // exactly when the fallback found a point.
            return bestDist < float.MaxValue;
        }


        /// <summary>
        /// Adds two dock planks and four posts under a named child with their colliders removed.
        /// The name lookup makes repeated calls do nothing.
        /// </summary>
        private void BuildArt()
        {
            if (transform.Find("V135 Harbor Art") != null) return;
            var d=new GameObject("V135 Harbor Art"); d.transform.SetParent(transform,false);
            for(int s=-1;s<=1;s+=2){var q=GameObject.CreatePrimitive(PrimitiveType.Cube);q.name="Cầu tàu";q.transform.SetParent(d.transform,false);q.transform.localPosition=new Vector3(s*.34f,.52f,0);q.transform.localScale=new Vector3(.22f,.18f,.94f);Destroy(q.GetComponent<Collider>());q.GetComponent<Renderer>().material.color=new Color(.42f,.25f,.11f);}
            for(int z=-1;z<=1;z+=2)for(int x=-1;x<=1;x+=2){var p=GameObject.CreatePrimitive(PrimitiveType.Cylinder);p.name="Cọc bến";p.transform.SetParent(d.transform,false);p.transform.localPosition=new Vector3(x*.38f,.1f,z*.4f);p.transform.localScale=new Vector3(.05f,.65f,.05f);Destroy(p.GetComponent<Collider>());p.GetComponent<Renderer>().material.color=new Color(.22f,.12f,.06f);}
        }
    }
}

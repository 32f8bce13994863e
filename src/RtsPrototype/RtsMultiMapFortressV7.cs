/*
 * Builds a gate-and-wall shell for each city region of the passage controller and keeps a fortress
 * state per city (gate hit points, capture progress, intel), shown through in-world labels and a
 * Ctrl+F5 overlay. Start builds the shells once in multi-map mode. Update then advances the states
 * on a half-second unscaled timer and repaints the shells. Siege data from the campaign singleton
 * and army positions from the strategic operations singleton come in each tick, and completed
 * captures go back out through passage.SetRegionOwnership. States are matched to regions, visuals
 * and save entries by region id.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace RtsPrototype
{
    /// <summary>Visible REAL city fortress shells for V7.</summary>
    public sealed class RtsMultiMapFortressV7 : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. A second instance destroys only its own component, so the first stays
        /// live.
        /// </summary>
        public static RtsMultiMapFortressV7 Instance { get; private set; }
        [System.Serializable]
        public sealed class FortressState
        {
            public string RegionId;
            /// <summary>
            /// BuildFortresses overwrites these defaults: home cities get 1800 and other cities
            /// 1200.
            /// </summary>
            public float GateHp = 1200f, GateMax = 1200f;
            public bool GateOpen, GateDestroyed;
            /// <summary>
            /// Runs from 0 to 1, and a capture completes on the tick it first reaches 1.
            /// </summary>
            public float CaptureProgress;
            public RtsTeam CapturingTeam;
            /// <summary>
            /// Scouting level in 0..1. Below 0.35 the label and the overlay hide exact numbers.
            /// </summary>
            public float Intel;
        }
        sealed class FortressVisual
        {
            public string RegionId;
            public GameObject Root;
            public GameObject Door;
            public Renderer DoorRenderer;
            public TextMesh Label;
            public GameObject CaptureMarker;
            public readonly List<GameObject> WallPosts = new List<GameObject>();
        }
        readonly List<FortressState> states = new List<FortressState>();
        readonly List<FortressVisual> visuals = new List<FortressVisual>();
        Rect overlayRect = new Rect(22f, 110f, 470f, 520f);
        /// <summary>
        /// Uses unscaled time, so fortresses keep ticking while timeScale is zero.
        /// </summary>
        float nextTick;
        bool overlayOpen;
        public IReadOnlyList<FortressState> States { get { return states; } }
        void Awake() { if (Instance != null && Instance != this) { Destroy(this); return; } Instance = this; }
        /// <summary>
        /// The passage controller singleton must exist by now, or no states are built.
        /// </summary>
        void Start() { if (!RtsMatchSetup.IsMultiMapMode) return; BuildFortresses(); }
        void OnDestroy()
        {
            for (int i = 0; i < visuals.Count; i++) if (visuals[i].Root != null) Destroy(visuals[i].Root);
            visuals.Clear();
            if (Instance == this) Instance = null;
        }
        void Update()
        {
            if (!RtsMatchSetup.IsMultiMapMode) return;
            if (RtsGameplayUiGate.InputAllowed && Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.F5)) overlayOpen = !overlayOpen;
            if (Time.unscaledTime < nextTick) return;
            // The same 0.5 is passed as dt, so the rates in TickFortresses are per second of real
            // time.
            nextTick = Time.unscaledTime + 0.5f;
            TickFortresses(0.5f);
            RefreshVisuals();
        }
        void BuildFortresses()
        {
            var passage = RtsMultiMapPassageController.Instance;
            if (passage == null) return;
            foreach (var region in passage.Regions.Where(x => x.IsCity))
            {
                // A player-owned city starts with its gate open and full intel. Any other city
                // starts with 0.15 intel.
                var state = new FortressState { RegionId = region.Id, GateHp = region.IsHome ? 1800f : 1200f, GateMax = region.IsHome ? 1800f : 1200f, GateOpen = region.PlayerOwned, Intel = region.PlayerOwned ? 1f : 0.15f };
                states.Add(state);
                var root = new GameObject("Fortress V7 • " + region.Id); root.transform.position = region.Center;
                Cube(root, "Wall L", new Vector3(-5.5f, 1.4f, 0f), new Vector3(7f, 2.8f, 1.1f));
                Cube(root, "Wall R", new Vector3(5.5f, 1.4f, 0f), new Vector3(7f, 2.8f, 1.1f));
                Cube(root, "Tower L", new Vector3(-2.25f, 2f, 0f), new Vector3(1.5f, 4f, 1.7f));
                Cube(root, "Tower R", new Vector3(2.25f, 2f, 0f), new Vector3(1.5f, 4f, 1.7f));
                // The door keeps its collider, so RefreshVisuals can block passage by enabling it
                // while the gate is closed.
                var door = Cube(root, "City Gate Door", new Vector3(0f, 1.35f, 0f), new Vector3(3.1f, 2.7f, 0.7f));
                var marker = GameObject.CreatePrimitive(PrimitiveType.Cylinder); marker.name = "Capture Point"; marker.transform.SetParent(root.transform, false); marker.transform.localPosition = new Vector3(0f, 0.08f, -5f); marker.transform.localScale = new Vector3(2f, 0.08f, 2f);
                // The marker and the wall posts lose their colliders and are purely decorative.
                var markerCollider = marker.GetComponent<Collider>(); if (markerCollider != null) Destroy(markerCollider);
                var labelObject = new GameObject("Fortress Label"); labelObject.transform.SetParent(root.transform, false); labelObject.transform.localPosition = new Vector3(0f, 4.8f, 0f);
                var label = labelObject.AddComponent<TextMesh>(); label.anchor = TextAnchor.MiddleCenter; label.alignment = TextAlignment.Center; label.fontSize = 40; label.characterSize = 0.085f; label.color = Color.white;
                var visual = new FortressVisual { RegionId = region.Id, Root = root, Door = door, DoorRenderer = door.GetComponent<Renderer>(), Label = label, CaptureMarker = marker };
                for (int i=0;i<4;i++)
                {
                    var post = GameObject.CreatePrimitive(PrimitiveType.Cylinder); post.name = "Wall Defender Post " + (i+1); post.transform.SetParent(root.transform, false); post.transform.localPosition = new Vector3(-6f + i*4f, 3f, 0f); post.transform.localScale = new Vector3(0.25f, 0.45f, 0.25f);
                    var pc = post.GetComponent<Collider>(); if (pc != null) Destroy(pc); visual.WallPosts.Add(post);
                }
                visuals.Add(visual);
            }
            RefreshVisuals();
        }
        static GameObject Cube(GameObject parent, string name, Vector3 localPos, Vector3 localScale)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube); g.name = name; g.transform.SetParent(parent.transform, false); g.transform.localPosition = localPos; g.transform.localScale = localScale; return g;
        }
        void TickFortresses(float dt)
        {
            var passage = RtsMultiMapPassageController.Instance; var war = RtsMultiMapStrategicOperations.Instance; var campaign = RtsMultiMapCampaignV4.Instance;
            if (passage == null) return;
            foreach (var f in states)
            {
                var r = passage.Regions.FirstOrDefault(x=>x.Id==f.RegionId); if (r == null) continue;
                var siege = campaign != null ? campaign.Sieges.FirstOrDefault(x=>x.RegionId==f.RegionId) : null;
                // A campaign siege can only lower gate hit points, capping them at its
                // fortification ratio. For example, 300 of 600 fortification caps a 1200 gate at
                // 600, and a gate already at 400 stays at 400.
                if (siege != null && siege.FortificationMax > 0f) { float gateRatio = Mathf.Clamp01(siege.FortificationHp / siege.FortificationMax); f.GateHp = Mathf.Min(f.GateHp, f.GateMax * gateRatio); }
                // Recomputed every tick: the gate is open if it is destroyed, or if the region is
                // player-owned and not enemy-owned.
                f.GateDestroyed = f.GateHp <= 0.01f; f.GateOpen = f.GateDestroyed || (!r.EnemyOwned && r.PlayerOwned);
                int playerAtGate = war != null ? war.Armies.Where(a=>!a.Travelling && a.RegionId==r.Id && a.Team==RtsTeam.Player).Sum(a=>a.Strength) : 0;
                int enemyAtGate = war != null ? war.Armies.Where(a=>!a.Travelling && a.RegionId==r.Id && a.Team==RtsTeam.Enemy).Sum(a=>a.Strength) : 0;
                // Capture needs an open gate, stationary armies of the capturing side, and no
                // opposing garrison or army. A contested gate matches neither case, so its
                // progress decays.
                bool playerCapture = f.GateOpen && playerAtGate > 0 && r.EnemyGarrison<=0 && enemyAtGate<=0;
                bool enemyCapture = f.GateOpen && enemyAtGate > 0 && r.PlayerGarrison<=0 && playerAtGate<=0;
                // Progress gains 0.05 per second, so a full capture takes 20 seconds. Switching
                // teams restarts progress from zero. The before<1 check flips ownership only once,
                // raising the new owner's garrison to at least 3. The enemy branch mirrors this
                // with 0.25 intel.
                if (playerCapture){ if(f.CapturingTeam!=RtsTeam.Player) f.CaptureProgress=0f; f.CapturingTeam=RtsTeam.Player; float before=f.CaptureProgress; f.CaptureProgress=Mathf.Clamp01(f.CaptureProgress+dt*0.05f); if(f.CaptureProgress>=1f && before<1f){ passage.SetRegionOwnership(r.Id,true,false); r.PlayerGarrison=Mathf.Max(r.PlayerGarrison,3); f.Intel=1f; f.GateOpen=true; } }
                else if (enemyCapture){ if(f.CapturingTeam!=RtsTeam.Enemy) f.CaptureProgress=0f; f.CapturingTeam=RtsTeam.Enemy; float before=f.CaptureProgress; f.CaptureProgress=Mathf.Clamp01(f.CaptureProgress+dt*0.05f); if(f.CaptureProgress>=1f && before<1f){ passage.SetRegionOwnership(r.Id,false,true); r.EnemyGarrison=Mathf.Max(r.EnemyGarrison,3); f.Intel=0.25f; f.GateOpen=false; } }
                else f.CaptureProgress=Mathf.Max(0f,f.CaptureProgress-dt*0.02f);
                // Player armies at the gate, or player ownership, raise intel by 0.08 per second,
                // about 11 seconds from 0.15 to 1. Otherwise intel drains by 0.005 per second.
                bool localScout = playerAtGate>0 || r.PlayerOwned; f.Intel = Mathf.Clamp01(f.Intel + (localScout ? dt*0.08f : -dt*0.005f));
            }
        }
        /// <summary>War/siege systems may call this hook; returns false when the damage does not apply to the gate.</summary>
        public bool DamageGate(string regionId, float damage, RtsTeam attacker)
        {
            var f = states.FirstOrDefault(x=>x.RegionId==regionId); var r = RtsMultiMapPassageController.Instance != null ? RtsMultiMapPassageController.Instance.Regions.FirstOrDefault(x=>x.Id==regionId) : null;
            // Returns false for an unknown region or for damage of zero or less.
            if (f == null || r == null || damage <= 0f) return false;
            // Each side can only damage a gate the other side owns, so a neutral city rejects
            // damage from both.
            if (attacker == RtsTeam.Player && !r.EnemyOwned) return false;
            if (attacker == RtsTeam.Enemy && !r.PlayerOwned) return false;
            // Hit points floor at zero, and a destroyed gate is forced open.
            f.GateHp = Mathf.Max(0f, f.GateHp - damage); f.GateDestroyed = f.GateHp <= 0f; if (f.GateDestroyed) f.GateOpen = true; return true;
        }
        /// <summary>War/reinforcement systems may use this spawn hook.</summary>
        public Vector3 GetReinforcementSpawn(string regionId, RtsTeam team)
        {
            var r = RtsMultiMapPassageController.Instance != null ? RtsMultiMapPassageController.Instance.Regions.FirstOrDefault(x=>x.Id==regionId) : null;
            // An unknown region yields the world origin, which callers cannot tell apart from a
            // real position.
            if (r == null) return Vector3.zero;
            // Player reinforcements appear 7 units toward negative z from the region centre, on
            // the capture marker's side. Enemy reinforcements appear 7 units toward positive z.
            return r.Center + (team == RtsTeam.Player ? new Vector3(0f,0f,-7f) : new Vector3(0f,0f,7f));
        }
        void RefreshVisuals()
        {
            var passage = RtsMultiMapPassageController.Instance; if (passage == null) return; string active = passage.ActiveRegionId;
            foreach (var v in visuals)
            {
                var f = states.FirstOrDefault(x=>x.RegionId==v.RegionId); var r = passage.Regions.FirstOrDefault(x=>x.Id==v.RegionId); if (f==null || r==null || v.Root==null) continue;
                // Only the active region's fortress is shown. The others stay built but inactive.
                v.Root.SetActive(v.RegionId == active);
                // A destroyed gate hides the door. An open but intact door stays visible with its
                // collider disabled.
                if (v.Door != null) { v.Door.SetActive(!f.GateDestroyed); var c=v.Door.GetComponent<Collider>(); if(c!=null) c.enabled=!f.GateOpen; }
                // Blue means player, red means enemy and grey means neutral. Player ownership wins
                // if both flags are set.
                Color c2 = r.PlayerOwned ? new Color(.22f,.5f,.88f) : r.EnemyOwned ? new Color(.78f,.2f,.16f):new Color(.55f,.55f,.5f);
                // Reading Renderer.material gives each renderer its own material instance, so
                // tinting one fortress leaves the others unchanged.
                if (v.DoorRenderer != null) v.DoorRenderer.material.color=c2;
                var markerRenderer = v.CaptureMarker!=null?v.CaptureMarker.GetComponent<Renderer>():null; if(markerRenderer!=null) markerRenderer.material.color=c2;
                // At 0.35 intel or more the label shows a rounded percentage, for example 62 for
                // 0.62.
                if (v.Label != null) { string intel = f.Intel<.35f ? "TIN TỨC MỜ" : "Intel "+Mathf.RoundToInt(f.Intel*100f)+"%"; v.Label.text=string.Format("{0}\nCổng {1:0}/{2:0} • Chiếm {3:0}% • {4}",r.DisplayName,f.GateHp,f.GateMax,f.CaptureProgress*100f,intel); }
                foreach(var wp in v.WallPosts){ var rr=wp!=null?wp.GetComponent<Renderer>():null; if(rr!=null) rr.material.color=c2; }
            }
        }
        public SavedMultiMapFortressV7 Capture()
        {
            var data = new SavedMultiMapFortressV7(); foreach(var f in states) data.states.Add(new SavedMultiMapFortressStateV7{ regionId=f.RegionId,gateHp=f.GateHp,gateMax=f.GateMax,gateOpen=f.GateOpen,gateDestroyed=f.GateDestroyed,captureProgress=f.CaptureProgress,capturingTeam=(int)f.CapturingTeam,intel=f.Intel }); return data;
        }
        public void Restore(SavedMultiMapFortressV7 d)
        {
            // Only states that already exist are updated, so this must run after Start has built
            // them. Save entries for unknown regions are skipped, and states missing from the save
            // keep their current values.
            if (d == null || d.states == null) return;
            // The stored team integer is clamped to 0..1 before the enum cast.
            foreach(var x in d.states){ var f=states.FirstOrDefault(y=>y.RegionId==x.regionId); if(f==null) continue; f.GateHp=x.gateHp;f.GateMax=x.gateMax;f.GateOpen=x.gateOpen;f.GateDestroyed=x.gateDestroyed;f.CaptureProgress=x.captureProgress;f.CapturingTeam=(RtsTeam)Mathf.Clamp(x.capturingTeam,0,1);f.Intel=x.intel; }
            RefreshVisuals();
        }
        void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible || !RtsMatchSetup.IsMultiMapMode || !overlayOpen) return;
            GUI.depth = -9800;
            overlayRect = GUI.Window(938217, overlayRect, DrawOverlay, "THẾ LỰC & THÀNH TRÌ • Ctrl+F5");
        }
        void DrawOverlay(int id)
        {
            var passage = RtsMultiMapPassageController.Instance;
            if (passage == null) { GUILayout.Label("Chưa có dữ liệu vùng."); return; }
            GUILayout.Label("Màu: TA / ĐỊCH / TRUNG LẬP • Intel thấp sẽ ẩn quân số.");
            // Lists every region, not only cities. A region without a fortress state uses intel 1
            // if player-owned, otherwise 0.1.
            foreach (var r in passage.Regions)
            {
                var f = states.FirstOrDefault(x=>x.RegionId==r.Id); float intel = f!=null ? f.Intel : (r.PlayerOwned?1f:.1f);
                string owner = r.PlayerOwned ? "TA" : r.EnemyOwned ? "ĐỊCH" : "TRUNG LẬP";
                // Garrisons are shown only at 0.35 intel or more, the same threshold as the
                // in-world label.
                string truth = intel>=.35f ? string.Format(" Garrison {0}/{1}", r.PlayerGarrison, r.EnemyGarrison) : " Garrison ???";
                if (GUILayout.Button(RtsUiIconRegistry.ContentWithText(r.PlayerOwned ? UiIconId.Friendly : r.EnemyOwned ? UiIconId.Enemy : UiIconId.Neutral, string.Format("{0} • {1} • Intel {2:0}% •{3}",r.DisplayName,owner,intel*100f,truth), "Focus khu vực trên REAL MultiMap"), GUILayout.Height(34f))) passage.FocusRegion(r.Id);
            }
            // Only the top 28 pixels act as the drag handle, so the buttons below stay clickable.
            GUI.DragWindow(new Rect(0,0,10000,28));
        }
    }
}

/*
 * Spawns decorative guard figures that pace beside the player's finished gates, watch towers, town
 * centres and armories, and animates them along with existing beacon and drum renderers when it is
 * dark or the city alarm is raised. Every three seconds Update rescans buildings and hashes their
 * type and rounded position. Only when that hash changes does it destroy every guard, build new
 * ones from primitives and re-collect beacon and drum renderers by object name. Each frame the
 * guards are shown only while daylight is below 0.46 or the alarm is on. They walk back and forth
 * between two stored points, or shuffle around the midpoint of those points during an alarm.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// V1 visual fiction/gameplay atmosphere: lightweight patrol guards around active walls/towers at night.
    /// No physics agents and no combat stats; combat towers and city defense remain authoritative.
    /// </summary>
    public sealed class NightWatchController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still refers to this instance.
        /// </summary>
        public static NightWatchController Instance { get; private set; }
        public int GuardCount => guards.Count;
        /// <summary>
        /// Same test Update uses to show guards; without a DayNightController only the alarm can
        /// make it true.
        /// </summary>
        public bool WatchActive => DayNightController.Instance != null && DayNightController.Instance.Daylight01 < 0.46f || RtsBuilding.CityAlarmActive;
        Transform visualRoot;
        readonly List<GuardVisual> guards = new List<GuardVisual>();
        readonly List<Renderer> alarmBeacons = new List<Renderer>();
        readonly List<Renderer> alarmDrums = new List<Renderer>();
        /// <summary>
        /// nextRefresh starts at 0, so the first Update refreshes at once; drumPulseUntil is when
        /// the current six-second drum pulse ends.
        /// </summary>
        float nextRefresh, drumPulseUntil;
        /// <summary>
        /// Starts at 0, which is also the signature of an empty building list, so with no
        /// qualifying buildings the first refresh builds nothing and leaves the renderer caches
        /// empty.
        /// </summary>
        int lastSignature;
        /// <summary>
        /// Alarm state from the previous frame, used to catch the frame the alarm switches on.
        /// </summary>
        bool previousAlarm;
        void Awake()
        {
            Instance = this;
            visualRoot = new GameObject("Night Watch Visuals V1").transform; visualRoot.SetParent(transform, false);
        }
        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (visualRoot != null) Destroy(visualRoot.gameObject);
        }
        void Update()
        {
            // Throttles the costly scene scan to once every three seconds.
            if (Time.time >= nextRefresh) { nextRefresh = Time.time + 3f; RefreshIfNeeded(); }
            bool alarm = RtsBuilding.CityAlarmActive;
            // Runs only on the rising edge, so the drum pulse and log message happen once per
            // alarm, not every frame.
            if (alarm && !previousAlarm) { drumPulseUntil = Time.time + 6f; GameEventLog.Instance?.Add("TRỐNG CANH DỒN DẬP: Lính gác vào vị trí chiến đấu."); }
            previousAlarm = alarm;
            // A missing day/night controller counts as full daylight.
            float daylight = DayNightController.Instance != null ? DayNightController.Instance.Daylight01 : 1f;
            float night = 1f - daylight;
            bool active = daylight < 0.46f || alarm;
            for (int i = 0; i < guards.Count; i++)
            {
                GuardVisual g = guards[i]; if (g == null || g.root == null) continue;
                if (g.root.gameObject.activeSelf != active) g.root.gameObject.SetActive(active);
                if (!active) continue;
                // When active without an alarm, night is above 0.54; e.g. daylight 0.2 gives night
                // 0.8 and speed 0.06 + 0.05 × 0.8 = 0.10, so one leg of the walk takes ten
                // seconds.
                float speed = alarm ? 0.30f : Mathf.Lerp(0.06f, 0.11f, night);
                // PingPong sweeps t from 0 to 1 and back; the per-guard phase staggers guards so
                // they don't move in step.
                float t = Mathf.PingPong(Time.time * speed + g.phase, 1);
                Vector3 target = Vector3.Lerp(g.pointA, g.pointB, t);
                if (alarm)
                {
                    // During an alarm the patrol is replaced by a 1.1-unit segment along x centred
                    // on the emergency post, with a small z wobble offset by guard index.
                    Vector3 c = g.emergencyPost + new Vector3(-0.55f, 0, 0), d = g.emergencyPost + new Vector3(0.55f, 0, 0);
                    target = Vector3.Lerp(c, d, t) + new Vector3(0, 0, Mathf.Sin(Time.time * 2.6f + i) * 0.1f);
                }
                g.root.position = target;
                // Heading comes from which half t is in, not from this frame's motion; y is zeroed
                // so guards stay upright, and Slerp at six times deltaTime eases the turn.
                Vector3 dir = t < 0.5f ? g.pointB - g.pointA : g.pointA - g.pointB; dir.y = 0;
                if (dir.sqrMagnitude > .01f) g.root.rotation = Quaternion.Slerp(g.root.rotation, Quaternion.LookRotation(dir.normalized, Vector3.up), Time.deltaTime * 6f);
                // Flicker runs 0.5 to 1; e.g. night 0.6 and flicker 0.75 give 0.75 × (0.55 + 0.39)
                // ≈ 0.71 of the way to bright orange, while an alarm treats night as 1.
                if (g.torch != null) { float flicker = .75f + Mathf.Sin(Time.time * 8f + g.phase) * .25f; float tn = alarm ? 1f : night; g.torch.material.color = Color.Lerp(new Color(.46f, .16f, .04f), new Color(1f, .62f, .1f), Mathf.Clamp01(flicker * (.55f + tn * .65f))); }
            }
            AnimateAlarmBeacons(alarm, night);
        }
        void RefreshIfNeeded()
        {
            // Only the player's living, finished buildings of four types; sorting by type, x, then
            // z makes the signature and guard indexes independent of find order.
            List<RtsBuilding> watch = FindObjectsByType<RtsBuilding>().Where(b => b != null && b.Team == RtsTeam.Player && b.IsAlive && !b.IsUnderConstruction && (b.Type == RtsBuildingType.Gate || b.Type == RtsBuildingType.WatchTower || b.Type == RtsBuildingType.TownCenter || b.Type == RtsBuildingType.Armory)).OrderBy(b => (int)b.Type).ThenBy(b => b.transform.position.x).ThenBy(b => b.transform.position.z).ToList();
            // Seeds the hash with the count, then folds in type and half-position rounded, so
            // moves under about one unit often leave it unchanged; e.g. x = 4.2 gives 2.1 and
            // rounds to 2.
            int signature = watch.Count;
            foreach (RtsBuilding b in watch)
            {
                Vector3 p = b.transform.position;
                signature = signature * 31 + (int)b.Type;
                signature = signature * 31 + Mathf.RoundToInt(p.x * 0.5f);
                signature = signature * 31 + Mathf.RoundToInt(p.z * 0.5f);
            }
            // Unchanged layout keeps the existing guards and renderer caches.
            if (signature == lastSignature) return;
            lastSignature = signature;
            Rebuild(watch);
            // Beacons and drums are re-collected only here, so renderers added elsewhere are seen
            // only after the watched buildings change.
            RefreshAlarmVisualCache();
        }
        void Rebuild(List<RtsBuilding> watchBuildings)
        {
            // Destroy takes effect at the end of the frame; clearing the list right away stops
            // Update from moving the old guards.
            for (int i = visualRoot.childCount - 1; i >= 0; i--) Destroy(visualRoot.GetChild(i).gameObject);
            guards.Clear(); int index = 0;
            foreach (RtsBuilding b in watchBuildings)
            {
                // Gates and watch towers get two guards, town centres three, armories one.
                int count = b.Type == RtsBuildingType.Gate ? 2 : b.Type == RtsBuildingType.WatchTower ? 2 : b.Type == RtsBuildingType.TownCenter ? 3 : 1;
                for (int i = 0; i < count; i++)
                {
                    // Spaces guards 1.5 apart around zero: count 2 gives -0.75 and 0.75, count 3
                    // gives -1.5, 0 and 1.5, count 1 gives 0.
                    float span = (i - (count - 1) * .5f) * 1.5f;
                    Vector3 center = b.transform.position;
                    Vector3 a; Vector3 z;
                    // Gate guards cross along z over 5.6 units and tower guards along x at their
                    // span offset; the other types ignore span and walk a slanted path shortened
                    // by 0.55 per guard index.
                    if (b.Type == RtsBuildingType.Gate) { a = center + new Vector3(span, 0, -2.8f); z = center + new Vector3(span, 0, 2.8f); }
                    else if (b.Type == RtsBuildingType.WatchTower) { a = center + new Vector3(-2.1f, 0, span); z = center + new Vector3(2.1f, 0, span); }
                    else { a = center + new Vector3(-2.8f + i * .55f, 0, -2.8f); z = center + new Vector3(2.8f - i * .55f, 0, -2f); }
                    // The index runs across all buildings, so names and phases stay distinct.
                    CreateGuard(index++, a, z);
                }
            }
        }
        void CreateGuard(int index, Vector3 a, Vector3 z)
        {
            Transform root = new GameObject("Night Watch Guard " + index).transform; root.SetParent(visualRoot, false);
            CreatePart(root, PrimitiveType.Capsule, "Guard Body", new Vector3(0, .53f, 0), new Vector3(.18f, .52f, .18f), new Color(.30f, .11f, .055f));
            CreatePart(root, PrimitiveType.Sphere, "Guard Head", new Vector3(0, 1.10f, 0), Vector3.one * .24f, new Color(.64f, .48f, .32f));
            CreatePart(root, PrimitiveType.Cube, "Guard Armor", new Vector3(0, .62f, -.1f), new Vector3(.40f, .54f, .10f), new Color(.28f, .29f, .27f));
            CreatePart(root, PrimitiveType.Capsule, "Guard Spear", new Vector3(.24f, .80f, 0), new Vector3(.025f, .86f, .025f), new Color(.31f, .24f, .15f));
            CreatePart(root, PrimitiveType.Capsule, "Torch Pole", new Vector3(-.28f, .76f, 0), new Vector3(.025f, .68f, .025f), new Color(.28f, .15f, .06f));
            GameObject flame = CreatePart(root, PrimitiveType.Sphere, "Torch Flame", new Vector3(-.28f, 1.43f, 0), new Vector3(.13f, .2f, .13f), new Color(1f, .48f, .06f));
            // Phase 0.173 per index offsets each guard; the emergency post is the midpoint of the
            // patrol.
            guards.Add(new GuardVisual { root = root, pointA = a, pointB = z, phase = index * .173f, torch = flame.GetComponent<Renderer>(), emergencyPost = (a + z) * .5f });
        }
        void RefreshAlarmVisualCache()
        {
            alarmBeacons.Clear();
            alarmDrums.Clear();
            // Scans every renderer in the scene and matches lowercased names by substring.
            Renderer[] renderers = FindObjectsByType<Renderer>();
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null) continue;
                string name = renderer.gameObject.name.ToLowerInvariant();
                // Beacon names are tested first, so a name matching both lists counts as a beacon.
                if (name.Contains("signal torch") || name.Contains("beacon fire") || name.Contains("oil fire")) alarmBeacons.Add(renderer);
                else if (name.Contains("court drum")) alarmDrums.Add(renderer);
            }
        }
        void AnimateAlarmBeacons(bool alarm, float night)
        {
            float urgency = alarm ? 1f : 0f;
            // Drum pulse swings 0 to 1 only during the six seconds after the alarm started.
            float drumPulse = Time.time < drumPulseUntil ? Mathf.Abs(Mathf.Sin(Time.time * 7f)) : 0f;
            for (int i = 0; i < alarmBeacons.Count; i++)
            {
                Renderer renderer = alarmBeacons[i];
                if (renderer == null) continue;
                // Without an alarm, flame runs from 0.28 by day to 0.73 at full night; with an
                // alarm it is at least 0.83, e.g. night 0.8 gives 1.19, clamped to 1.
                float flame = Mathf.Clamp01(.28f + night * .45f + urgency * .55f);
                renderer.material.color = Color.Lerp(new Color(.46f, .12f, .025f), new Color(1f, .66f, .08f), flame);
                // Overwrites localScale with a uniform value, up to 1.18 during alarm and drum
                // pulse.
                float scale = 1f + urgency * .12f + drumPulse * .06f;
                renderer.transform.localScale = Vector3.one * scale;
            }
            // Drums swell by up to 8 percent only while the alarm is on or the pulse window is
            // open.
            if (alarm || Time.time < drumPulseUntil)
            {
                for (int i = 0; i < alarmDrums.Count; i++)
                {
                    Renderer drum = alarmDrums[i];
                    if (drum == null) continue;
                    float pulse = Mathf.Abs(Mathf.Sin(Time.time * 6f));
                    drum.transform.localScale = Vector3.one * (1f + pulse * .08f);
                }
            }
        }
        static GameObject CreatePart(Transform parent, PrimitiveType primitive, string name, Vector3 localPosition, Vector3 localScale, Color color)
        {
            GameObject go = GameObject.CreatePrimitive(primitive); go.name = name; go.transform.SetParent(parent, false); go.transform.localPosition = localPosition; go.transform.localScale = localScale;
            // Colliders are removed so the figures stay purely visual and take no part in physics
            // or raycasts.
            Collider c = go.GetComponent<Collider>(); if (c != null) Destroy(c); Renderer r = go.GetComponent<Renderer>(); if (r != null) r.material.color = color; return go;
        }
        /// <summary>
        /// Per-guard state read by Update each frame: transform, patrol ends, phase, torch flame
        /// and alarm post.
        /// </summary>
        sealed class GuardVisual { public Transform root; public Vector3 pointA, pointB; public float phase; public Renderer torch; public Vector3 emergencyPost; }
    }
}

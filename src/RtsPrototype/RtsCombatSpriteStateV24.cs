/*
 * Attaches an extra animated sprite child to each unit whose visual profile names an attack, work
 * or death clip, then picks and advances that sprite's frame every frame. Every 0.7 s of unscaled
 * time, Scan finds units not yet in the map, builds the child and its entry, loads the clips from
 * Resources, hides older visual children and may add a shadow. Each Update then ticks every mapped
 * entry. Tick measures movement since the last tick, chooses a direction and a state, falls back
 * through walk and idle clips, and steps the frame on a per-entry clock. The first instance
 * becomes Instance, and later copies destroy their own component.
 */
using UnityEngine;
using System.Collections.Generic;

namespace RtsPrototype
{
    /// <summary>
    /// V24: concrete Resources clip loading, 4-direction resolve, state
    /// priority (death > work > attack > walk > idle), and V23 child suppression.
    /// </summary>
    public sealed class RtsCombatSpriteStateV24 : MonoBehaviour
    {
        /// <summary>
        /// Per-unit animation state. `last` is the position at the previous tick, used to detect
        /// movement. `face` is the last facing on the ground plane as (x, z). `clips` is keyed by
        /// the same state strings that Tick builds.
        /// </summary>
        sealed class Entry
        {
            public RtsUnit unit;
            public SpriteRenderer sr;
            public RtsVisualProfileV19 profile;
            public Vector3 last;
            public float clock;
            public int frame;
            /// <summary>
            /// Starts facing down, so a unit that has not moved yet uses its down-facing clips.
            /// </summary>
            public Vector2 face = Vector2.down;
            public Dictionary<string, Sprite[]> clips = new Dictionary<string, Sprite[]>();
            public GameObject shadow;
        }

        /// <summary>
        /// Keyed by the hash of the unit's entity id. Entries stay here after their unit is
        /// destroyed, and Tick skips them once the unit or renderer is null.
        /// </summary>
        readonly Dictionary<int, Entry> map = new Dictionary<int, Entry>();
        float nextScan;
        public static RtsCombatSpriteStateV24 Instance { get; private set; }

        void Awake() { if (Instance && Instance != this) { Destroy(this); return; } Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        void Update()
        {
            // Unscaled time keeps scanning going even when Time.timeScale is 0.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.7f;
                Scan();
            }
            foreach (var entry in map.Values) Tick(entry);
        }

        void Scan()
        {
            var data = RtsDataDrivenVisualControllerV19.Instance;
            // Without the data controller no profiles resolve, so nothing is added until a later
            // scan finds it.
            if (data == null) return;
            var units = FindObjectsByType<RtsUnit>();
            for (int i = 0; i < units.Length; i++)
            {
                RtsUnit u = units[i];
                if (u == null) continue;
                int id = u.GetEntityId().GetHashCode();
                // Units already mapped are skipped, so each unit gets only one child. Units
                // rejected below are not mapped, so they are resolved again on every scan.
                if (map.ContainsKey(id)) continue;
                // Team value 0 maps to "Player", and any other value maps to "Enemy".
                string team = (int)u.Team == 0 ? "Player" : "Enemy";
                var p = data.ResolveProfile("unit", u.Role.ToString(), team);
                if (p == null || !HasAdvanced(p)) continue;
                var g = new GameObject("V24 Combat Sprite");
                g.transform.SetParent(u.transform, false);
                g.transform.localPosition = new Vector3(p.offsetX, p.offsetY, p.offsetZ);
                float scale = u.Role == RtsUnitRole.Cavalry || u.Role == RtsUnitRole.SteppeLancer ? p.cavalryScale : 1f;
                // The scale is floored at 0.05. For example, a profile scale of 0.02 on infantry
                // gives 0.05, not 0.02.
                g.transform.localScale = Vector3.one * Mathf.Max(0.05f, p.scale * scale);
                var sr = g.AddComponent<SpriteRenderer>();
                // This order is only a start value, because Tick overwrites it every frame.
                sr.sortingOrder = 10;
                g.AddComponent<MtPracticeLandscapeBillboardV29>();
                var entry = new Entry { unit = u, sr = sr, profile = p, last = u.transform.position };
                Load(entry);
                map[id] = entry;
                // Older visuals are found by exact child name. If a name does not match, that
                // child stays visible.
                Hide(u.transform, "V23 Directional Sprite");
                Hide(u.transform, "V19 Data Visual • " + p.id);
                Hide(u.transform, "V18 Full Unit Identity");
                if (p.groundShadow) entry.shadow = Shadow(u.transform);
            }
        }

        /// <summary>
        /// Only the down-facing attack, down-facing work and death paths are checked. A profile
        /// with only other attack or work directions does not qualify.
        /// </summary>
        bool HasAdvanced(RtsVisualProfileV19 p)
        {
            return !string.IsNullOrWhiteSpace(p.attackDownPath) || !string.IsNullOrWhiteSpace(p.workDownPath) || !string.IsNullOrWhiteSpace(p.deathPath);
        }

        /// <summary>
        /// A blank or unloadable path leaves its key absent, and Tick then falls back to another
        /// clip.
        /// </summary>
        void Load(Entry entry)
        {
            Put(entry, "attack_down", entry.profile.attackDownPath); Put(entry, "attack_up", entry.profile.attackUpPath);
            Put(entry, "attack_left", entry.profile.attackLeftPath); Put(entry, "attack_right", entry.profile.attackRightPath);
            Put(entry, "work_down", entry.profile.workDownPath); Put(entry, "work_up", entry.profile.workUpPath);
            Put(entry, "work_left", entry.profile.workLeftPath); Put(entry, "work_right", entry.profile.workRightPath);
            Put(entry, "death", entry.profile.deathPath);
            Put(entry, "idle_down", entry.profile.idleDownPath); Put(entry, "idle_up", entry.profile.idleUpPath);
            Put(entry, "idle_left", entry.profile.idleLeftPath); Put(entry, "idle_right", entry.profile.idleRightPath);
            Put(entry, "walk_down", entry.profile.walkDownPath); Put(entry, "walk_up", entry.profile.walkUpPath);
            Put(entry, "walk_left", entry.profile.walkLeftPath); Put(entry, "walk_right", entry.profile.walkRightPath);
        }

        void Put(Entry entry, string k, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // LoadAll returns every sprite at the path, such as the slices of a sheet, and the
            // frames play in the order it returns them. If it finds none, one sprite is tried and
            // wrapped as a one-frame clip. If that also fails, the key is left out.
            var sprites = Resources.LoadAll<Sprite>(path);
            if (sprites != null && sprites.Length > 0) { entry.clips[k] = sprites; return; }
            var one = Resources.Load<Sprite>(path);
            if (one != null) entry.clips[k] = new[] { one };
        }

        void Tick(Entry entry)
        {
            if (entry.unit == null || entry.sr == null) return;
            Vector3 p = entry.unit.transform.position;
            Vector3 d = p - entry.last;
            // 1.44 is 1.2 squared, so the unit must move faster than 1.2 units per second (0.02 a
            // frame at the default 60 fps) to count as moving, whatever the frame rate.
            bool moving = d.sqrMagnitude > 1.44f * Time.deltaTime * Time.deltaTime;
            if (moving)
            {
                // World z is taken as screen "up", so moving toward +z selects the up clips.
                Vector2 nf = new Vector2(d.x, d.z);
                // Facing changes only above about 1.9 units per second, since 3.6 is 1.9 squared.
                // Slower movement still plays walk clips but keeps the previous facing.
                if (nf.sqrMagnitude > 3.6f * Time.deltaTime * Time.deltaTime) entry.face = nf.normalized;
            }
            entry.last = p;
            // The larger axis wins, and a tie goes to the vertical axis. For example, face (0.6,
            // -0.8) gives "down", and (0.6, 0.6) gives "up".
            string dir = Mathf.Abs(entry.face.x) > Mathf.Abs(entry.face.y) ? (entry.face.x >= 0 ? "right" : "left") : (entry.face.y >= 0 ? "up" : "down");
            string state;
            // Priority is checked in order: a unit that no longer exists is dead, then working
            // (gathering, farming or repairing), then attacking, then walking or idle.
            if (!entry.unit.Exists) state = "death";
            else if (entry.unit.IsGathering || entry.unit.IsFarming || entry.unit.RepairTarget != null) state = "work_" + dir;
            else if (IsAttacking(entry.unit)) state = "attack_" + dir;
            else state = moving ? "walk_" + dir : "idle_" + dir;
            Sprite[] frames;
            // Fallback order: the requested clip, then walk or idle in the same direction, then
            // idle_down. If none is loaded, the sprite is left unchanged for this tick.
            if (!entry.clips.TryGetValue(state, out frames) || frames.Length == 0)
            {
                string fb = (moving ? "walk_" : "idle_") + dir;
                if (!entry.clips.TryGetValue(fb, out frames) || frames.Length == 0)
                {
                    if (!entry.clips.TryGetValue("idle_down", out frames) || frames.Length == 0) return;
                }
            }
            // The rate is clamped to 1–20 fps. At 8 fps a frame lasts 0.125 s. Resetting the clock
            // to zero drops leftover time, so at most one frame advances per tick.
            float fps = Mathf.Clamp(entry.profile.animationFps, 1f, 20f);
            entry.clock += Time.deltaTime;
            if (entry.clock >= 1f / fps)
            {
                entry.clock = 0f;
                entry.frame = (entry.frame + 1) % frames.Length;
            }
            entry.sr.sprite = frames[Mathf.Clamp(entry.frame, 0, frames.Length - 1)];
            // Larger z sorts behind. For example, z = 5 gives order 950, and z = -3 gives 1030.
            entry.sr.sortingOrder = 1000 - Mathf.RoundToInt(p.z * 10f);
        }

        bool IsAttacking(RtsUnit unit)
        {
            return false;
        }

        /// <summary>
        /// Builds a flattened, semi-transparent black cylinder under the unit. Its collider is
        /// removed so the shadow does not take part in physics or raycasts.
        /// </summary>
        GameObject Shadow(Transform parent)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            g.name = "V24 Ground Shadow";
            g.transform.SetParent(parent, false);
            g.transform.localPosition = new Vector3(0f, 0.02f, 0f);
            g.transform.localScale = new Vector3(0.55f, 0.015f, 0.38f);
            var c = g.GetComponent<Collider>(); if (c != null) Destroy(c);
            g.GetComponent<Renderer>().material.color = new Color(0f, 0f, 0f, 0.28f);
            return g;
        }

        /// <summary>
        /// Transform.Find matches a direct child by name. A missing child is ignored.
        /// </summary>
        void Hide(Transform t, string n)
        {
            var c = t.Find(n);
            if (c != null) c.gameObject.SetActive(false);
        }
    }
}

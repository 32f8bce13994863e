/*
 * Plays one animation clip at a time on a soldier model through a Playables graph, choosing the
 * clip each frame from the owning unit's state. Initialize must run first: it captures the model's
 * pose, fills a case-insensitive state-to-clip map from loaded clips, name-matched aliases and
 * per-state folders, then starts Idle. Update maps death, attack commands and movement to a state
 * name and calls PlayBest only when that name changes. PlayBest tears down the previous graph,
 * resets the pose and builds a fresh graph. States can be forced for debugging, or quarantined so
 * they are not played again, with the rest pose as the last fallback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RtsPrototype
{
    public sealed class RtsSoldier3DAnimationDriverV20 : MonoBehaviour
    {
        /// <summary>
        /// Holds both real clip names and the eight state aliases, so several keys can point at the
        /// same clip; ClipSummary removes the repeats by clip name.
        /// </summary>
        private readonly Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Once a state is added here, PlayBest and DebugForceState skip it; nothing in this class
        /// removes entries.
        /// </summary>
        private readonly HashSet<string> quarantinedStates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private RtsUnit unit; private RtsUnitRole role; private Animator animator; private UnityEngine.Playables.PlayableGraph graph;
        /// <summary>
        /// Local transform snapshot of one child, taken before any graph plays, so each state
        /// switch starts from the same pose rather than from whatever the previous clip left.
        /// </summary>
        private sealed class RestTransform
        {
            public Transform transform;
            public Vector3 localPosition;
            public Quaternion localRotation;
            public Vector3 localScale;
        }
        private readonly List<RestTransform> restPose = new List<RestTransform>();
        private UnityEngine.Animations.AnimationClipPlayable playable; private string current; private float attackLatchUntil;
        private string debugForcedState;

        /// <summary>
        /// Gives the forced state with a prefix, for example "FORCED:Hit", otherwise the played
        /// state, or "NONE" before anything has played.
        /// </summary>
        public string CurrentState
        {
            get
            {
                if (!string.IsNullOrEmpty(debugForcedState)) return "FORCED:" + debugForcedState;
                return current ?? "NONE";
            }
        }
        public int ClipCount { get { return clips.Count; } }
        public string ClipSummary
        {
            get
            {
                if (clips.Count == 0) return "(none)";
                List<string> names = new List<string>();
                foreach (KeyValuePair<string, AnimationClip> pair in clips)
                    if (pair.Value != null && !names.Contains(pair.Value.name)) names.Add(pair.Value.name);
                return names.Count > 0 ? string.Join(", ", names) : "(none)";
            }
        }
        /// <summary>
        /// Refuses unknown or quarantined states by returning false; otherwise plays the state at
        /// once instead of waiting for the next Update.
        /// </summary>
        public bool DebugForceState(string state)
        {
            if (string.IsNullOrEmpty(state) || !clips.ContainsKey(state) || quarantinedStates.Contains(state)) return false;
            debugForcedState = state;
            PlayBest(state);
            return true;
        }
        /// <summary>
        /// Clearing current makes the next Update see a change and replay the unit-driven state,
        /// even if it matches the one last played.
        /// </summary>
        public void DebugClearForcedState() { debugForcedState = null; current = null; }

        /// <summary>
        /// Update does nothing until this sets unit. A missing Animator is added to the root so the
        /// playable output always has a target.
        /// </summary>
        public void Initialize(RtsUnit owner, string resourcePath, RtsUnitRole unitRole)
        {
            unit = owner; role = unitRole;
            animator = GetComponentInChildren<Animator>(true);
            if (animator == null) animator = gameObject.AddComponent<Animator>();
            // V21 soldier skeletons must carry the canonical export-root marker.
            if (resourcePath.IndexOf("_V21", StringComparison.OrdinalIgnoreCase) >= 0 &&
                !RtsSoldier3DVisualV20.HasCanonicalExportRoot(gameObject))
            {
                Debug.LogError("[Soldier3D HOTFIX21.11] CANONICAL_DRIVER_BLOCKED • resource=" + resourcePath +
                               " • canonical marker MT_UnityYUp_ExportRoot is required");
                // Disabling the component stops Update, so a blocked model builds no graph and
                // shows no animation.
                enabled = false;
                return;
            }
            // Captured before the first graph is built, so the snapshot is the model's imported
            // pose.
            CaptureRestPose();
            List<AnimationClip> found = RtsSoldier3DVisualV20.LoadAnimationClips(resourcePath);
            for (int i = 0; i < found.Count; i++)
            {
                AnimationClip clip = found[i]; if (clip == null) continue;
                if (!clips.ContainsKey(clip.name)) clips.Add(clip.name, clip);
                // An alias binds only while it is still free, so the first clip in load order
                // whose name matches wins. For example, "Soldier|Run" claims Run before a later
                // "Run_Fast".
                RegisterAlias(clip, "Idle"); RegisterAlias(clip, "Walk"); RegisterAlias(clip, "Run");
                RegisterAlias(clip, "Attack_A"); RegisterAlias(clip, "Attack_B"); RegisterAlias(clip, "Hit");
                RegisterAlias(clip, "Death"); RegisterAlias(clip, "Victory");
            }
            // Register aliases from per-state clip folders without overwriting loaded clips.
            RegisterV21ExplicitAliases();
            Debug.Log("[Soldier3D HOTFIX21.11] Animation clips=" + found.Count + " • resource=" + resourcePath + " • splitFBX=SUPPORTED");
            PlayBest("Idle");
        }

        private void CaptureRestPose()
        {
            restPose.Clear();
            Transform[] transforms = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform t = transforms[i];
                // The root is skipped so RestoreRestPose never resets the unit's own placement.
                if (t == null || t == transform) continue;
                restPose.Add(new RestTransform {
                    transform = t,
                    localPosition = t.localPosition,
                    localRotation = t.localRotation,
                    localScale = t.localScale
                });
            }
        }

        private void RestoreRestPose()
        {
            for (int i = 0; i < restPose.Count; i++)
            {
                RestTransform rest = restPose[i];
                if (rest == null || rest.transform == null) continue;
                rest.transform.localPosition = rest.localPosition;
                rest.transform.localRotation = rest.localRotation;
                rest.transform.localScale = rest.localScale;
            }
        }

        /// <summary>
        /// Marks the state now showing (the forced one first) as bad and drops the force. Returns
        /// true if Idle took over; false means the graph is destroyed and the model is held in its
        /// rest pose.
        /// </summary>
        public bool TryQuarantineCurrentStateAndFallback()
        {
            string badState = string.IsNullOrEmpty(debugForcedState) ? current : debugForcedState;
            if (!string.IsNullOrEmpty(badState)) quarantinedStates.Add(badState);
            debugForcedState = null;
            RestoreRestPose();
            if (!string.Equals(badState, "Idle", StringComparison.OrdinalIgnoreCase) &&
                clips.ContainsKey("Idle") && !quarantinedStates.Contains("Idle"))
            {
                current = null;
                PlayBest("Idle");
                return true;
            }
            if (graph.IsValid()) graph.Destroy();
            // "REST_POSE" is not a clip key, so the next Update sees a change. It then plays
            // another mapped state if the unit wants one, or calls PlayBest for Idle, which
            // returns without playing.
            current = "REST_POSE";
            return false;
        }

        private void RegisterV21ExplicitAliases()
        {
            string path = "Models/Units/AncientChinese/MT_SoldierBase_AncientChinese_02_V21_Animations";
            string[] wanted = new[] { "Idle", "Walk", "Run", "Attack_A", "Attack_B", "Hit", "Death", "Victory" };
            for (int w = 0; w < wanted.Length; w++)
            {
                // Fills only the states that name matching left empty, using the first non-preview
                // clip found in each state's folder.
                if (clips.ContainsKey(wanted[w])) continue;
                AnimationClip[] batch = Resources.LoadAll<AnimationClip>(path + "/" + wanted[w]);
                if (batch == null) continue;
                for (int i = 0; i < batch.Length; i++)
                {
                    AnimationClip clip = batch[i];
                    if (clip == null || clip.name.StartsWith("__preview__", StringComparison.OrdinalIgnoreCase)) continue;
                    clips[wanted[w]] = clip;
                    break;
                }
            }
        }

        /// <summary>
        /// The last test (the alias anywhere in the name, any case) covers the equality and suffix
        /// tests as well, so "Attack_B_Heavy" binds Attack_B.
        /// </summary>
        private void RegisterAlias(AnimationClip clip, string alias)
        {
            if (clip == null || clips.ContainsKey(alias)) return;
            string n = clip.name ?? string.Empty;
            if (n.Equals(alias, StringComparison.OrdinalIgnoreCase) ||
                n.EndsWith("|" + alias, StringComparison.OrdinalIgnoreCase) ||
                n.EndsWith("_" + alias, StringComparison.OrdinalIgnoreCase) ||
                n.IndexOf(alias, StringComparison.OrdinalIgnoreCase) >= 0) clips[alias] = clip;
        }

        private void Update()
        {
            if (unit == null || clips.Count == 0) return;
            // A forced state is replayed only when something else, such as a quarantine, has
            // changed current.
            if (!string.IsNullOrEmpty(debugForcedState))
            {
                if (!string.Equals(current, debugForcedState, StringComparison.OrdinalIgnoreCase))
                    PlayBest(debugForcedState);
                return;
            }
            string wanted;
            if (!unit.Exists) wanted = "Death";
            else
            {
                // Any command whose name contains "Attack" selects an attack clip, even while the
                // unit moves. Archer roles use Attack_B and all other roles use Attack_A.
                bool commandAttack = unit.CurrentCommandName.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) >= 0;
                if (commandAttack && Time.time >= attackLatchUntil) attackLatchUntil = Time.time + 0.65f;
                wanted = commandAttack
                    ? ((role == RtsUnitRole.Archer || role == RtsUnitRole.FemaleArcher) ? "Attack_B" : "Attack_A")
                    : (unit.IsMoving ? "Run" : "Idle");
            }
            // A quarantined or missing state falls back to Idle. If Idle itself is quarantined,
            // PlayBest does not play it.
            if (quarantinedStates.Contains(wanted) || !clips.ContainsKey(wanted)) wanted = "Idle";
            if (!string.Equals(wanted, current, StringComparison.OrdinalIgnoreCase)) PlayBest(wanted);
            // Locomotion clips are looped by wrapping the playable time.
            if (playable.IsValid() && current != null && (current.Equals("Idle", StringComparison.OrdinalIgnoreCase) || current.Equals("Run", StringComparison.OrdinalIgnoreCase) || current.Equals("Walk", StringComparison.OrdinalIgnoreCase)))
            {
                // Example: with a 1.2 s clip and a time of 2.5 s, the time wraps to 2.5 % 1.2 =
                // 0.1 s. Clips of 0.01 s or less are not wrapped.
                AnimationClip clip; if (clips.TryGetValue(current, out clip) && clip != null && clip.length > .01f && playable.GetTime() >= clip.length) playable.SetTime(playable.GetTime() % clip.length);
            }
        }

        /// <summary>
        /// Falls back to Idle when the state has no clip, and returns when Idle is missing too. A
        /// quarantined state leaves the running graph and current as they were.
        /// </summary>
        private void PlayBest(string wanted)
        {
            AnimationClip clip;
            if (!clips.TryGetValue(wanted, out clip)) { if (!clips.TryGetValue("Idle", out clip)) return; wanted = "Idle"; }
            if (quarantinedStates.Contains(wanted)) return;
            // The old graph is destroyed and the pose reset before the rebind. Bones the previous
            // clip drove but the new clip does not animate therefore start from rest.
            if (graph.IsValid()) graph.Destroy(); RestoreRestPose();
            if (animator != null) { animator.Rebind(); animator.Update(0f); }
            // Each state gets a fresh graph, so a newly chosen clip starts from time zero.
            graph = UnityEngine.Playables.PlayableGraph.Create("Soldier3D HOTFIX21.11 " + wanted);
            UnityEngine.Animations.AnimationPlayableOutput output = UnityEngine.Animations.AnimationPlayableOutput.Create(graph, "Animation", animator);
            playable = UnityEngine.Animations.AnimationClipPlayable.Create(graph, clip);
            output.SetSourcePlayable(playable); graph.Play(); current = wanted;
        }

        /// <summary>
        /// Playable graphs must be destroyed explicitly, so the live one is destroyed along with
        /// the component.
        /// </summary>
        private void OnDestroy() { if (graph.IsValid()) graph.Destroy(); }
    }
}

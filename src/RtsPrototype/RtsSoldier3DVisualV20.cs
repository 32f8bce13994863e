/*
 * Swaps an RTS unit's sprite visuals for a 3D model. TryAttach picks a prefab by role through a
 * chain of fallback resource paths. Initialize then instantiates it under a visual root and an
 * axis root and tries, in order, a combined elephant-rider asset, native skinned rendering,
 * per-frame BakeMesh proxies and a retry with the shared base prefab. Success hides the legacy
 * visuals; the skinned and baked branches also add an animation driver, armor, weapons and any
 * mount, while failure destroys the model. LateUpdate re-pins the stored rig root and, after three
 * consecutive implausible bounds frames, quarantines the clip or restores the legacy visuals.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Sits on the unit's root GameObject; TryAttach adds at most one per object because it returns
    /// early when one exists. It owns the instantiated model, the bake proxies and their meshes,
    /// and the hierarchy visual root → axis root → model that every measurement and rotation below
    /// refers to.
    /// </summary>
    public sealed class RtsSoldier3DVisualV20 : MonoBehaviour
    {
        /// <summary>
        /// Public so other code can compare paths against it. Initialize applies a uniform
        /// 0.88888896 scale to the model only when the loaded path equals this string, and only
        /// after the axis check has measured the model at unit scale.
        /// </summary>
        public const string FemaleResource = "Models/Units/Female/MT_Female_Soldier_Template_V21";
        // P7: base previously began as V20/V20_STATIC.  That prefab is a
        // Mesh+MeshRenderer proxy build and remains only as packaged emergency
        // fallback.  The shared V21 source base is the production default.
        private const string BaseResource = "Models/Units/AncientChinese/MT_SoldierBase_AncientChinese_02_V21";
        /// <summary>
        /// Third entry in TryAttach's load chain. Its name lacks "_V21", so if it loads, Initialize
        /// can succeed only through the BakeMesh proxy branch or the shared-base retry.
        /// </summary>
        private const string LegacyBlendResource = "Models/Units/AncientChinese/MT_SoldierBase_AncientChinese_02_V20";
        /// <summary>
        /// Each name in V21AnimationNames is appended to this folder with a slash to form one
        /// Resources path. LoadAnimationClips merges the clips found there, and HasSplitAnimation
        /// probes a single such path directly.
        /// </summary>
        private const string V21AnimationFolder = "Models/Units/AncientChinese/MT_SoldierBase_AncientChinese_02_V21_Animations";
        /// <summary>
        /// Eight state names, the same count LoadAnimationClips uses as its threshold for treating
        /// an embedded clip set as complete.
        /// </summary>
        private static readonly string[] V21AnimationNames = new[]
        {
            "Idle", "Walk", "Run", "Attack_A", "Attack_B", "Hit", "Death", "Victory"
        };
        /// <summary>
        /// Last entry in the load chain. Like LegacyBlendResource it lacks "_V21", so it is never
        /// eligible for the direct skinned path.
        /// </summary>
        private const string StaticFallbackResource = "Models/Units/AncientChinese/MT_SoldierBase_AncientChinese_02_V20_STATIC";
        /// <summary>
        /// Preferred for Archer and FemaleArcher, unless the female check in GetPreferredResource
        /// claims the role first. TryAttach falls back to BaseResource when it does not load.
        /// </summary>
        private const string ArcherResource = "Models/Units/AncientChinese/MT_Archer_AncientChinese_02_V21";
        /// <summary>
        /// Default preferred resource for every supported role not matched earlier in
        /// GetPreferredResource, which includes Worker and Swordsman.
        /// </summary>
        private const string SwordsmanResource = "Models/Units/AncientChinese/MT_Swordsman_AncientChinese_02_V21";
        /// <summary>
        /// Preferred for Pikeman and FemalePikeman; when it is missing, the chain continues with
        /// BaseResource.
        /// </summary>
        private const string SpearmanResource = "Models/Units/AncientChinese/MT_Spearman_AncientChinese_02_V21";
        /// <summary>
        /// Loaded only by CreateMountedElephant; when it is missing, the Cavalry mount becomes the
        /// primitive horse instead.
        /// </summary>
        private const string WarElephantResource = "Models/Units/AncientChinese/MT_WarElephant_LowPoly";
        /// <summary>
        /// Preferred for Cavalry. When it loads, Initialize takes the combined-asset branch, which
        /// skips animation, equipment and SetupMountedAttachment because this one asset holds both
        /// rider and elephant.
        /// </summary>
        private const string ElephantRiderResource = "Models/Units/AncientChinese/MT_Cavalry_ElephantRider";

        /// <summary>
        /// Links one source SkinnedMeshRenderer to the runtime Mesh it is baked into each frame and
        /// to the MeshFilter and MeshRenderer that draw that mesh. Entries live in
        /// dynamicBakeProxies, and ReleaseDynamicBakeProxies destroys each mesh and the renderer's
        /// GameObject.
        /// </summary>
        private sealed class DynamicBakeProxy
        {
            public SkinnedMeshRenderer source;
            public Mesh bakedMesh;
            public MeshFilter filter;
            public MeshRenderer renderer;
        }

        /// <summary>
        /// Non-null only while an attached model exists. TryAttach treats an existing component
        /// whose model is null as a failed attach and does not retry it.
        /// </summary>
        private GameObject modelInstance;
        /// <summary>
        /// Fetched with GetComponent in Initialize and only handed on to the animation driver; this
        /// class itself never reads it.
        /// </summary>
        private RtsUnit unit;
        private RtsUnitRole role;
        private string loadedResourcePath;
        /// <summary>
        /// Added to modelInstance only on the direct-skin and bake success branches, so destroying
        /// the model removes it too. While it is null, the debug members fall back to reloading
        /// clips.
        /// </summary>
        private RtsSoldier3DAnimationDriverV20 animationDriver;
        private readonly List<DynamicBakeProxy> dynamicBakeProxies = new List<DynamicBakeProxy>();
        /// <summary>
        /// Initialize's success branches set at most one of dynamicBakeActive and directSkinActive.
        /// LateUpdate checks directSkinActive first and otherwise runs the bake path only while
        /// this flag is true.
        /// </summary>
        private bool dynamicBakeActive;
        // V21.6/V21.12 runtime path: the bound FBX already contains
        // mesh + original skeleton + authored animation.  Normalize the whole
        // rig root once, enable the native Unity skinned renderers, and keep
        // direct native bounds validation.  V21.12 keeps the source rig
        // root 100% intact; no BakeMesh, no manual bone transforms, and no
        // second skeleton are involved.
        private bool directSkinActive;
        /// <summary>
        /// Counts consecutive implausible frames on whichever path is active; any good frame resets
        /// it to zero, and reaching MaxRejectedBakeFrames triggers the fallback. Example: bad, bad,
        /// good leaves 0, while three bad frames in a row act on the third.
        /// </summary>
        private int rejectedBakeFrames;
        private const int MaxRejectedBakeFrames = 3;
        /// <summary>
        /// The transform re-pinned on every direct-skin LateUpdate to the local position, rotation
        /// and scale captured in the fields below.
        /// </summary>
        private Transform lockedRigRoot;
        /// <summary>
        /// Set to the visual root created in Initialize. Bounds are measured in its space, so both
        /// the axis root's rotation and the model's own scale are included.
        /// </summary>
        private Transform visualBoundsRoot;
        /// <summary>
        /// Child of the visual root and parent of the model. Only this transform receives the -90°
        /// X correction, so the unit root is left untouched.
        /// </summary>
        private Transform visualAxisRoot;
        /// <summary>
        /// True only after PrepareCanonicalAxisNormalization has rotated and verified the axis
        /// root. While it is true, EnforceRigRootLock pins the rig rotation to identity and
        /// LateUpdate skips bounds rejection.
        /// </summary>
        private bool visualAxisNormalized;
        private Vector3 lockedRigLocalPosition;
        private Quaternion lockedRigLocalRotation;
        private Vector3 lockedRigLocalScale;
        /// <summary>
        /// Size of the most recent runtime bounds from the direct-skin LateUpdate; only
        /// DebugDirectBounds reads it.
        /// </summary>
        private Vector3 lastDirectBoundsSize;
        /// <summary>
        /// Set for Cavalry and SteppeLancer. SetupMountedAttachment acts on it only on the skinned
        /// and baked success branches, and the per-frame rider pose only on the direct-skin path.
        /// </summary>
        private bool mountedPresentation;
        /// <summary>
        /// The Hips or Pelvis local position recorded on the first mounted LateUpdate. The rider
        /// offset is added to this stored base each frame rather than to the current position, so
        /// the offset never accumulates.
        /// </summary>
        private Vector3 mountedHipsBasePosition;
        private bool mountedHipsCaptured;

        /// <summary>
        /// The debug members below expose state for inspection; the string forms return
        /// placeholders such as "NONE" or an empty path instead of null.
        /// </summary>
        public string DebugResourcePath { get { return loadedResourcePath ?? string.Empty; } }
        public bool DebugAnimatedBakeActive { get { return dynamicBakeActive; } }
        public bool DebugDirectSkinActive { get { return directSkinActive; } }
        public string DebugRigLockStatus { get { return lockedRigRoot != null ? "LOCKED:" + lockedRigRoot.name : "NONE"; } }
        public string DebugDirectBounds { get { return lastDirectBoundsSize.ToString("F3"); } }
        public string DebugAnimationState { get { return animationDriver != null ? animationDriver.CurrentState : "NONE"; } }
        /// <summary>
        /// Without a driver, each read of this or DebugAnimationClips calls LoadAnimationClips
        /// again, querying Resources for the resource path and possibly all eight split paths.
        /// </summary>
        public int DebugAnimationClipCount { get { return animationDriver != null ? animationDriver.ClipCount : CountImportedClips(loadedResourcePath); } }
        public string DebugAnimationClips { get { return animationDriver != null ? animationDriver.ClipSummary : GetImportedClipSummary(loadedResourcePath); } }
        /// <summary>
        /// Returns false when no driver exists; otherwise the result is whatever the driver
        /// reports.
        /// </summary>
        public bool DebugForceAnimation(string state) { return animationDriver != null && animationDriver.DebugForceState(state); }
        public void DebugClearForcedAnimation() { if (animationDriver != null) animationDriver.DebugClearForcedState(); }

        /// <summary>
        /// Collects the clips embedded at resourcePath. Unless that set already has at least eight
        /// clips including an Idle and a Walk or Run, it appends clips from every split path in the
        /// shared folder. Example: an asset with only "Idle" and "Walk" embedded has two clips, so
        /// all eight split paths are loaded too, and a clip found both ways is kept once.
        /// </summary>
        internal static List<AnimationClip> LoadAnimationClips(string resourcePath)
        {
            List<AnimationClip> result = new List<AnimationClip>();
            // Shared by both AddTo calls so deduplication spans embedded and split clips; the keys
            // are the hash of each clip's entity id.
            HashSet<int> seen = new HashSet<int>();
            void AddTo(List<AnimationClip> target, string path)
            {
                // Resources.LoadAll returns every AnimationClip stored at the path, including
                // sub-assets of an imported model file.
                AnimationClip[] embedded = Resources.LoadAll<AnimationClip>(path);
                if (embedded == null) return;
                for (int i = 0; i < embedded.Length; i++)
                {
                    AnimationClip clip = embedded[i];
                    // Clips whose name begins with "__preview__" are skipped here and in
                    // HasSplitAnimation, so they never count toward the threshold or the Idle and
                    // locomotion checks.
                    if (clip == null || clip.name.StartsWith("__preview__", StringComparison.OrdinalIgnoreCase)) continue;
                    int id = clip.GetEntityId().GetHashCode();
                    if (seen.Add(id)) target.Add(clip);
                }
            }
            // With a null or empty path nothing embedded is loaded, the completeness check fails,
            // and the result holds only the split clips.
            if (!string.IsNullOrEmpty(resourcePath))
                AddTo(result, resourcePath);
            bool hasIdle = false;
            bool hasLocomotion = false;
            for (int i = 0; i < result.Count; i++)
            {
                // Holds the clip name in its original case; no lowering is needed because
                // ClipNameMatches compares case-insensitively.
                string lower = result[i] != null ? result[i].name : string.Empty;
                if (ClipNameMatches(lower, "Idle")) hasIdle = true;
                if (ClipNameMatches(lower, "Walk") || ClipNameMatches(lower, "Run")) hasLocomotion = true;
            }
            // If the embedded clip set is incomplete, merge the split clips
            // from the shared animation folder.  The safety validator below
            // will still reject an incomplete/unsafe merge.
            if (result.Count >= 8 && hasIdle && hasLocomotion) return result;
            // The merge starts from a copy of the embedded list and reuses the seen set, so split
            // clips whose id is already present are not duplicated.
            List<AnimationClip> withSplit = new List<AnimationClip>(result);
            for (int i = 0; i < V21AnimationNames.Length; i++)
                AddTo(withSplit, V21AnimationFolder + "/" + V21AnimationNames[i]);
            return withSplit;
        }

        /// <summary>
        /// Loads the full merged list just to count it; DebugAnimationClipCount calls it only when
        /// no driver exists.
        /// </summary>
        private static int CountImportedClips(string resourcePath)
        {
            return LoadAnimationClips(resourcePath).Count;
        }

        /// <summary>
        /// Joins distinct clip names with ", ". Two clips sharing a name appear once, and an empty
        /// list gives "(none)".
        /// </summary>
        private static string GetImportedClipSummary(string resourcePath)
        {
            List<AnimationClip> clips = LoadAnimationClips(resourcePath);
            if (clips.Count == 0) return "(none)";
            List<string> result = new List<string>();
            for (int i = 0; i < clips.Count; i++)
                if (clips[i] != null && !result.Contains(clips[i].name)) result.Add(clips[i].name);
            return result.Count > 0 ? string.Join(", ", result.ToArray()) : "(none)";
        }

        /// <summary>
        /// Returns false for a null root or an unsupported role, and returns whether an existing
        /// component already holds a model. Otherwise it loads the first available prefab from the
        /// preferred path, BaseResource, LegacyBlendResource and StaticFallbackResource. Example: a
        /// Pikeman whose spearman prefab is missing gets BaseResource, and resourcePath records
        /// that, so Initialize chooses its branches from the path that actually loaded.
        /// </summary>
        public static bool TryAttach(GameObject root, RtsTeam team, RtsUnitRole role, Color factionColor)
        {
            if (root == null || !IsSupportedRole(role)) return false;
            RtsSoldier3DVisualV20 existing = root.GetComponent<RtsSoldier3DVisualV20>();
            if (existing != null) return existing.modelInstance != null;

            string desired = GetPreferredResource(role);
            GameObject prefab = Resources.Load<GameObject>(desired);
            string resourcePath = desired;
            if (prefab == null)
            {
                prefab = Resources.Load<GameObject>(BaseResource);
                resourcePath = BaseResource;
            }
            if (prefab == null)
            {
                prefab = Resources.Load<GameObject>(LegacyBlendResource);
                resourcePath = LegacyBlendResource;
            }
            if (prefab == null)
            {
                prefab = Resources.Load<GameObject>(StaticFallbackResource);
                resourcePath = StaticFallbackResource;
            }
            if (prefab == null) return false;

            // The component is added before Initialize runs because Initialize calls GetComponent
            // and parents the model under this transform.
            RtsSoldier3DVisualV20 visual = root.AddComponent<RtsSoldier3DVisualV20>();
            if (!visual.Initialize(prefab, resourcePath, team, role, factionColor))
            {
                // The combined elephant-rider branch returns false without destroying its model,
                // so this line is what removes it; the other failure branches have already
                // destroyed and nulled it.
                if (visual.modelInstance != null) UnityEngine.Object.Destroy(visual.modelInstance);
                UnityEngine.Object.Destroy(visual);
                return false;
            }
            return true;
        }

        /// <summary>
        /// TryAttach refuses roles outside this set before any resource is loaded, unless
        /// RtsFemaleUnitPaletteV4.IsFemale accepts them.
        /// </summary>
        private static bool IsSupportedRole(RtsUnitRole role)
        {
            return RtsFemaleUnitPaletteV4.IsFemale(role) ||
                   role == RtsUnitRole.Worker ||
                   role == RtsUnitRole.Archer ||
                   role == RtsUnitRole.FemaleArcher ||
                   role == RtsUnitRole.Swordsman ||
                   role == RtsUnitRole.Pikeman ||
                   role == RtsUnitRole.FemalePikeman ||
                   role == RtsUnitRole.Cavalry;
        }

        /// <summary>
        /// Order matters: the female check runs first, so any role it accepts gets FemaleResource
        /// even if a later line names it. Every remaining role falls through to SwordsmanResource.
        /// </summary>
        private static string GetPreferredResource(RtsUnitRole role)
        {
            if (RtsFemaleUnitPaletteV4.IsFemale(role)) return FemaleResource;
            if (role == RtsUnitRole.Archer || role == RtsUnitRole.FemaleArcher) return ArcherResource;
            if (role == RtsUnitRole.Pikeman || role == RtsUnitRole.FemalePikeman) return SpearmanResource;
            if (role == RtsUnitRole.Cavalry) return ElephantRiderResource;
            return SwordsmanResource;
        }
        /// <summary>
        /// True when Idle and at least one of Walk or Run exist, either in the merged clip list or
        /// as a split clip in the shared folder. clipCount reports the merged list's size for the
        /// rejection log.
        /// </summary>
        private static bool HasUsableLocomotionClipSet(string resourcePath, out int clipCount)
        {
            clipCount = 0;
            List<AnimationClip> clips = LoadAnimationClips(resourcePath);
            clipCount = clips.Count;
            bool idle = false;
            bool locomotion = false;
            if (clips != null)
            {
                for (int i = 0; i < clips.Count; i++)
                {
                    AnimationClip clip = clips[i];
                    if (clip == null) continue;
                    string name = clip.name ?? string.Empty;
                    if (ClipNameMatches(name, "Idle")) idle = true;
                    if (ClipNameMatches(name, "Walk") || ClipNameMatches(name, "Run")) locomotion = true;
                }
            }
            // Probes the split folder directly, so a resource with no embedded clips still passes
            // when the folder holds Idle plus Walk or Run.
            bool splitIdle = HasSplitAnimation("Idle");
            bool splitLocomotion = HasSplitAnimation("Walk") || HasSplitAnimation("Run");
            return (idle || splitIdle) && (locomotion || splitLocomotion);
        }
        /// <summary>
        /// Loads the single split path for alias and reports whether any non-preview clip is there;
        /// an absent path yields an empty array and false.
        /// </summary>
        private static bool HasSplitAnimation(string alias)
        {
            AnimationClip[] clips = Resources.LoadAll<AnimationClip>(V21AnimationFolder + "/" + alias);
            if (clips == null) return false;
            for (int i = 0; i < clips.Length; i++)
            {
                AnimationClip clip = clips[i];
                if (clip != null && !clip.name.StartsWith("__preview__", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        /// <summary>
        /// Case-insensitive. The final containment test makes any name that holds the alias a
        /// match, so "Armature|Walk" and "walk_loop" match Walk, and "Running" matches Run.
        /// </summary>
        private static bool ClipNameMatches(string clipName, string alias)
        {
            if (string.IsNullOrEmpty(clipName) || string.IsNullOrEmpty(alias)) return false;
            return clipName.Equals(alias, StringComparison.OrdinalIgnoreCase) ||
                   clipName.EndsWith("|" + alias, StringComparison.OrdinalIgnoreCase) ||
                   clipName.EndsWith("_" + alias, StringComparison.OrdinalIgnoreCase) ||
                   clipName.IndexOf(alias, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Builds the hierarchy unit → visual root → axis root → model, normalizes the axis and
        /// locks the rig, then walks the branches; their conditions decide which renderer path owns
        /// the model. Returns true only when a branch succeeded and left modelInstance set.
        /// </summary>
        private bool Initialize(GameObject prefab, string resourcePath, RtsTeam team, RtsUnitRole unitRole, Color factionColor)
        {
            unit = GetComponent<RtsUnit>();
            role = unitRole;
            loadedResourcePath = resourcePath;
            // Parented with worldPositionStays false and reset to identity, so its space equals
            // the unit's local space; it is the reference space for every bounds check.
            Transform modelParent = new GameObject("Soldier3D Visual Root V21").transform;
            modelParent.SetParent(transform, false);
            modelParent.localPosition = Vector3.zero;
            modelParent.localRotation = Quaternion.identity;
            modelParent.localScale = Vector3.one;
            visualBoundsRoot = modelParent;
            // Kept separate from the visual root so the axis correction can be applied and reset
            // without moving the bounds reference.
            visualAxisRoot = new GameObject("Soldier3D Axis Root HOTFIX21.12").transform;
            visualAxisRoot.SetParent(modelParent, false);
            visualAxisRoot.localPosition = Vector3.zero;
            visualAxisRoot.localRotation = Quaternion.identity;
            visualAxisRoot.localScale = Vector3.one;

            // worldPositionStays false plus the identity resets below place the prefab's root
            // exactly at the axis root.
            modelInstance = UnityEngine.Object.Instantiate(prefab, visualAxisRoot, false);
            modelInstance.name = "HOTFIX21 • Shared Soldier 3D • " + role;
            modelInstance.transform.localPosition = Vector3.zero;
            modelInstance.transform.localRotation = Quaternion.identity;
            modelInstance.transform.localScale = Vector3.one;
            // Runs before the female scale and before the rig lock, so the axis decision measures
            // the model at unit scale. CaptureRigRootLock then records the rig pose that
            // EnforceRigRootLock restores each frame.
            PrepareCanonicalAxisNormalization(modelInstance, resourcePath);
            if (resourcePath == FemaleResource)
                modelInstance.transform.localScale = Vector3.one * 0.88888896f;
            // Marks mounted roles. The flag takes effect only later, through
            // SetupMountedAttachment and the per-frame rider pose.
            if (unitRole == RtsUnitRole.Cavalry || unitRole == RtsUnitRole.SteppeLancer)
            {
                mountedPresentation = true;
            }
            // Locks the rig of this instance; the shared-base retry calls it again for the new
            // instance.
            CaptureRigRootLock(modelInstance);
            // Colliders inside the visual model are disabled so they add no physics shapes to the
            // unit; they stay on their objects.
            foreach (Collider col in modelInstance.GetComponentsInChildren<Collider>(true))
                if (col != null) col.enabled = false;

            // Combined elephant-rider branch, chosen by an exact path match. It returns before the
            // clip, marker and skinned checks, so no animation driver, equipment or mount is
            // added, and LateUpdate does nothing for this model.
            if (string.Equals(resourcePath, ElephantRiderResource, StringComparison.Ordinal))
            {
                // Packaged V20.11 defect fixed in V20.12 source: this
                // prefab embeds a Main Camera and AudioListener inside the
                // knight.  EnsureCamera can find those nested components and
                // walk the rig to the far back.  RTS units are rig proxies;
                // the actual scene camera belongs only to RtsPrototypeBuilder.
                foreach (Camera embeddedCamera in modelInstance.GetComponentsInChildren<Camera>(true))
                    if (embeddedCamera != null) embeddedCamera.enabled = false;
                foreach (AudioListener embeddedListener in modelInstance.GetComponentsInChildren<AudioListener>(true))
                    if (embeddedListener != null) embeddedListener.enabled = false;
                // Embedded lights are disabled as well, so the unit's model does not light the
                // scene on its own.
                foreach (Light embeddedLight in modelInstance.GetComponentsInChildren<Light>(true))
                    if (embeddedLight != null) embeddedLight.enabled = false;

                // One combined humanoid + full war-elephant asset.
                // No separate elephant collider/rider proxy.
                Renderer[] combinedRenderers = modelInstance.GetComponentsInChildren<Renderer>(true);
                // Counts every non-null renderer and enables it, whatever its earlier state; a
                // count of zero makes the branch fail.
                int combinedCount = 0;
                for (int i = 0; i < combinedRenderers.Length; i++)
                {
                    if (combinedRenderers[i] == null) continue;
                    combinedRenderers[i].enabled = true;
                    combinedCount++;
                }

                // Uniform combined-scene normalization: rider AND elephant
                // share the same scale/grounding transform.
                NormalizeCombinedKnightBounds(modelInstance, 3.25f);
                // Applied after scaling, and it tints only renderers whose names contain the
                // accent keywords checked in ApplyFactionAccent.
                ApplyFactionAccent(modelInstance, factionColor, team);
                directSkinActive = false;
                dynamicBakeActive = false;
                DisableLegacyUnitVisuals();
                UnityEngine.Debug.Log("[Soldier3D CAVALRY] ELEPHANT_RIDER_ASSET_PASS • renderers=" + combinedCount + " • procedural elephant=OFF");
                // True when at least one renderer was found and enabled.
                return combinedCount > 0;
            }

            // Counts SkinnedMeshRenderers including inactive ones; TryEnableDirectSkinnedFbx later
            // overwrites this with the count of renderers that actually have vertices.
            int skinnedCount = modelInstance.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length;
            int clipCount;
            // A rejected clip set is only logged here. It rules out both animated branches below
            // but still allows the shared-base retry.
            bool embeddedClipsUsable = HasUsableLocomotionClipSet(resourcePath, out clipCount);
            if (!embeddedClipsUsable)
                UnityEngine.Debug.LogWarning("[Soldier3D HOTFIX21] ANIMATION_SET_REJECT • role=" + role + " • resource=" + resourcePath + " • clips=" + clipCount + " • requires Idle + (Walk or Run) • animated path disabled before PlayableGraph");
            // HasCanonicalExportRoot searches the whole instance, inactive children included, for
            // the exact marker name.
            bool v21RootReady = HasCanonicalExportRoot(modelInstance);
            // Any "_V21" path without the marker fails at once and skips the shared-base retry.
            // This covers FemaleResource and the archer, swordsman and spearman paths as well as
            // the base.
            if (IsV21FbxResource(resourcePath) && !v21RootReady)
            {
                UnityEngine.Debug.LogWarning("[Soldier3D HOTFIX21.12] CANONICAL_RUNTIME_GATE_REJECT • role=" + role + " • marker MT_UnityYUp_ExportRoot missing • Soldier3D FAIL-CLOSED • legacy visual restored");
                UnityEngine.Object.Destroy(modelInstance);
                modelInstance = null;
                return false;
            }
            // PRIMARY PATH: direct skinned FBX/OBJ.  This is the only path
            // allowed to own Idle/Walk/Run because BakeMesh is explicitly
            // forbidden for VISUAL HOTFIX21 and the old V20 proxy staleness
            // failures required two rejected frames before legacy fallback.
            if (embeddedClipsUsable && skinnedCount > 0 && IsV21FbxResource(resourcePath) && v21RootReady && TryEnableDirectSkinnedFbx(modelInstance, visualBoundsRoot, out skinnedCount, out Bounds directBounds))
            {
                // Reached only when clips are usable, at least one skinned renderer exists, the
                // path contains "_V21", the marker is present, and TryEnableDirectSkinnedFbx has
                // accepted the bind-pose bounds and enabled the renderers.
                directSkinActive = true;
                dynamicBakeActive = false;
                // Applied before EnsureEquipment, so the primitive armor and weapons added next
                // are not touched by it, even where their names contain keywords such as "Crest".
                ApplyFactionAccent(modelInstance, factionColor, team);
                // The driver is a component on the model, so destroying the model removes it too;
                // it receives the unit, path and role.
                animationDriver = modelInstance.AddComponent<RtsSoldier3DAnimationDriverV20>();
                animationDriver.Initialize(unit, resourcePath, role);
                EnsureEquipment(modelInstance.transform, role, factionColor);
                // Runs after the equipment is built, so the mount offset moves the model together
                // with the weapons parented to its sockets.
                SetupMountedAttachment(factionColor);
                // Legacy visuals are hidden only once this branch has succeeded; LateUpdate can
                // restore them later.
                DisableLegacyUnitVisuals();
                UnityEngine.Debug.Log("[Soldier3D HOTFIX21.12] DIRECT_SKIN_PASS • role=" + role +
                                      " • resource=" + resourcePath +
                                      " • skinned=" + skinnedCount +
                                      " • bounds=" + directBounds.size.ToString("F3") +
                                      " • center=" + directBounds.center.ToString("F3") +
                                      " • renderer=UNITY_NATIVE_SMR • BakeMesh=OFF • axisNormalized=" + visualAxisNormalized +
                                      " • rigRoot=" + DebugRigLockStatus + " • fallback=ARMED");
                return true;
            }

            // Dynamic BakeMesh is compatibility-only.  It is unavailable for
            // the shipped V21 direct FBX source and remains behind the same
            // runtime validators for legacy/source-only compatibility.
            if (embeddedClipsUsable && skinnedCount > 0 && !IsV21FbxResource(resourcePath) && TryBuildDynamicBakeProxies(modelInstance, out int proxyCount, out directBounds))
            {
                // Reached only for paths without "_V21", that is LegacyBlendResource or
                // StaticFallbackResource, when clips are usable and TryBuildDynamicBakeProxies
                // produced plausible bounds. The proxies draw the model, not the disabled source
                // renderers.
                dynamicBakeActive = true;
                ApplyFactionAccent(modelInstance, factionColor, team);
                animationDriver = modelInstance.AddComponent<RtsSoldier3DAnimationDriverV20>();
                animationDriver.Initialize(unit, resourcePath, role);
                EnsureEquipment(modelInstance.transform, role, factionColor);
                SetupMountedAttachment(factionColor);
                DisableLegacyUnitVisuals();
                UnityEngine.Debug.Log("[Soldier3D HOTFIX21] ANIMATED_BAKE_PASS • role=" + role +
                                      " • resource=" + resourcePath +
                                      " • skinned=" + skinnedCount +
                                      " • bakeProxies=" + proxyCount +
                                      " • bounds=" + directBounds.size.ToString("F3") +
                                      " • directSMR=OFF • Idle/Walk/Run=ENABLED • fallback=ARMED");
                return true;
            }

            // If a user/editor override resource fails an animation check,
            // try the validated shared skeleton before retaining the legacy visual.
            if (!string.Equals(resourcePath, BaseResource, StringComparison.Ordinal))
            {
                // Retry for any path other than BaseResource. The first instance is destroyed and
                // BaseResource is instantiated fresh, repeating the axis, rig-lock and collider
                // steps. Only the direct-skin branch is tried for it, and no female scale is
                // applied.
                UnityEngine.Object.Destroy(modelInstance);
                modelInstance = null;
                GameObject sharedPrefab = Resources.Load<GameObject>(BaseResource);
                if (sharedPrefab != null)
                {
                    // PrepareCanonicalAxisNormalization clears the flag but leaves the axis root's
                    // rotation as it is when it returns early, so a -90° rotation left by the
                    // first attempt must be undone here first.
                    ResetVisualAxisNormalization();
                    // The visual root is used as the parent only when the axis root is missing.
                    modelInstance = UnityEngine.Object.Instantiate(sharedPrefab, visualAxisRoot != null ? visualAxisRoot : modelParent, false);
                    modelInstance.name = "HOTFIX21 • Shared Soldier 3D • " + role;
                    modelInstance.transform.localPosition = Vector3.zero;
                    modelInstance.transform.localRotation = Quaternion.identity;
                    modelInstance.transform.localScale = Vector3.one;
                    PrepareCanonicalAxisNormalization(modelInstance, BaseResource);
                    CaptureRigRootLock(modelInstance);
                    foreach (Collider col in modelInstance.GetComponentsInChildren<Collider>(true))
                        if (col != null) col.enabled = false;
                    skinnedCount = modelInstance.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length;
                    // Overwrites clipCount so the warning below reports the base resource's count.
                    bool sharedClipsUsable = HasUsableLocomotionClipSet(BaseResource, out clipCount);
                    if (!sharedClipsUsable)
                        UnityEngine.Debug.LogWarning("[Soldier3D HOTFIX21] SHARED_ANIMATION_SET_REJECT • role=" + role + " • resource=" + BaseResource + " • clips=" + clipCount + " • requires Idle + (Walk or Run)");
                    bool sharedRootReady = HasCanonicalExportRoot(modelInstance);
                    if (sharedClipsUsable && skinnedCount > 0 && sharedRootReady && TryEnableDirectSkinnedFbx(modelInstance, visualBoundsRoot, out skinnedCount, out directBounds))
                    {
                        // Recorded so debug output reports the prefab actually shown, not the one
                        // first loaded.
                        loadedResourcePath = BaseResource;
                        directSkinActive = true;
                        dynamicBakeActive = false;
                        ApplyFactionAccent(modelInstance, factionColor, team);
                        animationDriver = modelInstance.AddComponent<RtsSoldier3DAnimationDriverV20>();
                        animationDriver.Initialize(unit, BaseResource, role);
                        EnsureEquipment(modelInstance.transform, role, factionColor);
                        SetupMountedAttachment(factionColor);
                        DisableLegacyUnitVisuals();
                        UnityEngine.Debug.Log("[Soldier3D HOTFIX21.12] DIRECT_SKIN_PASS_SHARED • role=" + role +
                                              " • bounds=" + directBounds.size.ToString("F3") + " • marker=CANONICAL");
                        return true;
                    }
                    if (!sharedRootReady)
                        UnityEngine.Debug.LogWarning("[Soldier3D HOTFIX21.12] SHARED_CANONICAL_REJECT • role=" + role + " • marker missing • no BakeMesh fallback");
                }
            }
            // Every route that reaches here ends with no model. TryAttach then destroys this
            // component, and the legacy visuals remain visible because none of these routes
            // disabled them.
            UnityEngine.Object.Destroy(modelInstance);
            modelInstance = null;
            UnityEngine.Debug.LogWarning("[Soldier3D HOTFIX21] ANIMATED_3D_NOT_READY • role=" + role + " • imported locomotion set is incomplete or unsafe • static mannequin fallback DISABLED • keeping animated legacy visual");
            return false;
        }

        // Normalize every visible mesh renderer as one assembly.  This is
        // intentionally stronger than normalizing the rider and elephant
        // separately; separate scaling is what produced the defective
        // TinyProxy rider sitting on a giant elephant.
        private static void NormalizeCombinedKnightBounds(GameObject model, float targetHeight)
        {
            // Unions the world-space bounds of enabled renderers and sets the model's uniform
            // local scale to targetHeight divided by that height, clamped to 0.001–10. It then
            // measures again and shifts the model up by the new lowest y, so its bottom sits at
            // world y = 0. Example: a union 6.5 tall gives scale 0.5, and a rescaled minimum of y
            // = -0.4 raises the model by 0.4.
            if (model == null) return;
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            Bounds bounds = default(Bounds);
            bool found = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled) continue;
                if (!found) { bounds = renderer.bounds; found = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            // Returns unchanged when no renderer is enabled or the height is under 0.001, which
            // keeps the division finite.
            if (!found || bounds.size.y < 0.001f) return;
            // Assigns rather than multiplies, so the result assumes the model started at unit
            // local scale, as Initialize set it.
            float scale = Mathf.Clamp(targetHeight / bounds.size.y, 0.001f, 10f);
            model.transform.localScale = Vector3.one * scale;

            bounds = default(Bounds);
            found = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled) continue;
                if (!found) { bounds = renderer.bounds; found = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            if (found)
                model.transform.position += Vector3.up * (-bounds.min.y);

            // The logged source height divides the rescaled height by scale, giving the height
            // before scaling.
            UnityEngine.Debug.Log("[Soldier3D THAM MA] BOUNDS_NORMALIZED • sourceHeight=" +
                                  (bounds.size.y / Mathf.Max(scale, 0.0001f)).ToString("F3") +
                                  " • targetHeight=" + targetHeight.ToString("F2") +
                                  " • scale=" + scale.ToString("F5"));
        }
        /// <summary>
        /// Cavalry raises the model 2.0 and gets an elephant; the other mounted role, SteppeLancer,
        /// is raised 0.72 and gets a horse. Cavalry reaches this only when its elephant-rider
        /// prefab failed to load and another prefab took over. The mount is parented under the
        /// model, so it inherits the raise and then sits lower by its own negative offset.
        /// </summary>
        private void SetupMountedAttachment(Color factionColor)
        {
            // Also does nothing when no model exists.
            if (!mountedPresentation || modelInstance == null) return;

            // Cavalry posture: the OBJ base is a compact 1.1m
            // mannequin, so the mount must support it from the ground.  The
            // horse therefore sits just below the rider, with slightly bent
            // hips/knees rather than a stiff standing pose or floating body.
            modelInstance.transform.localPosition += role == RtsUnitRole.Cavalry ? new Vector3(0f, 2.0f, 0f) : new Vector3(0f, 0.72f, 0f);
            if (role == RtsUnitRole.Cavalry) CreateMountedElephant(modelInstance.transform, factionColor);
            else CreateMountedHorse(modelInstance.transform, factionColor);
        }

        /// <summary>
        /// A substring test: BaseResource and every role path ending "_V21" match, while
        /// LegacyBlendResource ("_V20") and StaticFallbackResource ("_V20_STATIC") do not. This
        /// decides direct-skin versus bake eligibility.
        /// </summary>
        private static bool IsV21FbxResource(string resourcePath)
        {
            return !string.IsNullOrEmpty(resourcePath) && resourcePath.IndexOf("_V21", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Exact, case-sensitive name match anywhere in the hierarchy, inactive objects included;
        /// the same name is the first choice in CaptureRigRootLock.
        /// </summary>
        internal static bool HasCanonicalExportRoot(GameObject modelRoot)
        {
            if (modelRoot == null) return false;
            Transform[] transforms = modelRoot.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
                if (transforms[i] != null && string.Equals(transforms[i].name, "MT_UnityYUp_ExportRoot", StringComparison.Ordinal))
                    return true;
            return false;
        }

        /// <summary>
        /// Clears the flag and returns the axis root to identity; the flag is cleared even when the
        /// axis root is missing.
        /// </summary>
        private void ResetVisualAxisNormalization()
        {
            visualAxisNormalized = false;
            if (visualAxisRoot == null) return;
            visualAxisRoot.localPosition = Vector3.zero;
            visualAxisRoot.localRotation = Quaternion.identity;
            visualAxisRoot.localScale = Vector3.one;
        }

        // Visual-only axis normalization.  Some FBX exports carry
        // Blender/DCC axes at the asset root; Unity sees the humanoid lying on
        // its side.  Apply that correction to a child visual axis root only so
        // mounted attachments, rider sockets, weapons, and gameplay remain live.
        private void PrepareCanonicalAxisNormalization(GameObject model, string resourcePath)
        {
            // Only "_V21" paths are considered, and only when both roots exist; otherwise the axis
            // stays at identity and the flag stays false.
            visualAxisNormalized = false;
            if (model == null || visualAxisRoot == null || visualBoundsRoot == null || !IsV21FbxResource(resourcePath)) return;

            // Raw bounds are the bind-pose mesh bounds in the model's own space, so neither the
            // axis root's rotation nor the model's scale affects them.
            if (!TryMeasureSharedMeshBounds(model, model.transform, out int rawCount, out Bounds rawBounds)) return;
            Vector3 rawSize = rawBounds.size;
            // The two shape tests exclude each other: the upright test needs height y of at least
            // 0.75, while the Z-up test needs y below 0.75 with z between 0.75 and 3.0. Example:
            // raw (1.116, 0.329, 1.800) fails the first test and passes the second.
            bool unityUpright = IsPlausibleHumanoidBounds(rawSize);
            bool cStyleUpright = (rawSize.z >= 0.75f && rawSize.z <= 3.0f && rawSize.y >= 0.05f && rawSize.y < 0.75f && rawSize.x >= 0.15f && rawSize.x <= 2.5f);
            if (unityUpright)
            {
                UnityEngine.Debug.Log("[Soldier3D HOTFIX21.12] AXIS_NORMALIZATION_NOT_NEEDED • rawBounds=" + rawSize.ToString("F3") + " • axis=UNITY_Y_UP • renderers=" + rawCount);
                return;
            }
            if (!cStyleUpright)
            {
                UnityEngine.Debug.LogWarning("[Soldier3D HOTFIX21.12] AXIS_NORMALIZATION_REJECT • rawBounds=" + rawSize.ToString("F3") + " • neither Unity-Y-up nor canonical-Z-up humanoid bounds");
                return;
            }

            // Rotate -90° about X: local -Z foot extent becomes +Y while the
            // humanoid front/back becomes Z again.  No mesh, rig, socket,
            // collider, movement, or combat transform is modified.
            visualAxisRoot.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            // Verification re-measures in the visual root's space, which now includes the
            // rotation. Continuing the example, (1.116, 0.329, 1.800) becomes (1.116, 1.800,
            // 0.329) and passes IsPlausibleHumanoidBounds.
            if (!TryMeasureSharedMeshBounds(model, visualBoundsRoot, out int normalizedCount, out Bounds normalizedBounds) || !IsPlausibleHumanoidBounds(normalizedBounds.size))
            {
                UnityEngine.Debug.LogWarning("[Soldier3D HOTFIX21.12] AXIS_NORMALIZATION_VERIFY_REJECT • rawBounds=" + rawSize.ToString("F3") + " • correctedBounds=" + normalizedBounds.size.ToString("F3") + " • restoring identity visual axis");
                ResetVisualAxisNormalization();
                return;
            }
            // groundOffset stays 0 and the axis root's position is reset to zero. The third
            // measurement only feeds the log, and the flag is set whatever that measurement
            // returns.
            float groundOffset = 0f;
            visualAxisRoot.localPosition = Vector3.zero;
            TryMeasureSharedMeshBounds(model, visualBoundsRoot, out int groundedCount, out Bounds groundedBounds);
            visualAxisNormalized = true;
            UnityEngine.Debug.Log("[Soldier3D HOTFIX21.12] AXIS_NORMALIZATION_PASS • raw=" + rawSize.ToString("F3") +
                                  " • corrected=" + groundedBounds.size.ToString("F3") + " • rotation=(-90,0,0) • groundOffset=" + groundOffset.ToString("F3") + " • gameplayRoot=UNCHANGED • renderers=" + groundedCount);
        }

        /// <summary>
        /// Measures the bind-pose sharedMesh bounds of every SkinnedMeshRenderer that has vertices,
        /// enabled or not, transformed into boundsRoot space (the model itself when boundsRoot is
        /// null). The animated pose is ignored, and the method returns false when no such renderer
        /// exists.
        /// </summary>
        private static bool TryMeasureSharedMeshBounds(GameObject model, Transform boundsRoot, out int rendererCount, out Bounds aggregateBounds)
        {
            rendererCount = 0;
            aggregateBounds = new Bounds(Vector3.zero, Vector3.zero);
            if (model == null) return false;
            Transform root = boundsRoot != null ? boundsRoot : model.transform;
            SkinnedMeshRenderer[] renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            bool has = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                SkinnedMeshRenderer renderer = renderers[i];
                if (renderer == null || renderer.sharedMesh == null || renderer.sharedMesh.vertexCount == 0) continue;
                EncapsulateLocalBounds(root, renderer.transform, renderer.sharedMesh.bounds, ref aggregateBounds, ref has);
                rendererCount++;
            }
            return rendererCount > 0 && has;
        }

        /// <summary>
        /// Chooses one transform to pin: the exact marker node, else the first node whose name
        /// contains "SharedHumanoid_Rig", else the ancestor of the first skinned renderer's root
        /// bone that sits directly under the model. Example: a root bone Hips under Armature under
        /// the model yields Armature. The chosen transform's local pose is saved for
        /// EnforceRigRootLock.
        /// </summary>
        private void CaptureRigRootLock(GameObject model)
        {
            // Cleared first so a retry with another prefab never keeps a transform from the
            // destroyed instance.
            lockedRigRoot = null;
            if (model == null) return;

            // V21.6/V21.12 runtime contract: lock the runtime-canonical rig
            // ROOT as a whole.  Prefer the explicit canonical export node,
            // then any canonical shared-rig node.  Legacy fallback intentionally
            // rejects the first skinned bone because V21.12 never BakeMesh-
            // extracts or victim-pins an intermediate bone.
            Transform[] all = model.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                if (t == null) continue;
                if (string.Equals(t.name, "MT_UnityYUp_ExportRoot", StringComparison.Ordinal))
                {
                    lockedRigRoot = t;
                    break;
                }
            }
            // The loop condition stops as soon as a root is set, so this pass runs only when the
            // marker pass found nothing.
            for (int i = 0; lockedRigRoot == null && i < all.Length; i++)
            {
                Transform t = all[i];
                if (t == null) continue;
                if (string.Equals(t.name, "MT_SharedHumanoid_Rig_v1", StringComparison.OrdinalIgnoreCase) || t.name.IndexOf("SharedHumanoid_Rig", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    lockedRigRoot = t;
                    break;
                }
            }
            if (lockedRigRoot == null)
            {
                SkinnedMeshRenderer[] skinned = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                for (int i = 0; i < skinned.Length; i++)
                {
                    if (skinned[i] != null && skinned[i].rootBone != null)
                    {
                        Transform t = skinned[i].rootBone;
                        while (t.parent != null && t.parent != model.transform) t = t.parent;
                        lockedRigRoot = t;
                        break;
                    }
                }
            }
            // With no candidate the lock stays null, and EnforceRigRootLock does nothing.
            if (lockedRigRoot != null)
            {
                lockedRigLocalPosition = lockedRigRoot.localPosition;
                lockedRigLocalRotation = lockedRigRoot.localRotation;
                lockedRigLocalScale = lockedRigRoot.localScale;
                UnityEngine.Debug.Log("[Soldier3D HOTFIX21.12] RIG_ROOT_AUTHORITY • " + lockedRigRoot.name +
                                      " • localPos=" + lockedRigLocalPosition.ToString("F4") +
                                      " • localRot=" + lockedRigLocalRotation.eulerAngles.ToString("F2") +
                                      " • localScale=" + lockedRigLocalScale.ToString("F4"));
            }
        }

        /// <summary>
        /// Called from the direct-skin LateUpdate, which Unity runs after animation evaluation, so
        /// it overwrites whatever a clip wrote to the rig root this frame. Position and scale
        /// always return to their captured values.
        /// </summary>
        private void EnforceRigRootLock()
        {
            if (lockedRigRoot == null) return;
            // Silent runtime overwrite of the exact rig root.  No parent is
            // rewritten, no visible enable/disable flicker, no asset mutation.
            lockedRigRoot.localPosition = lockedRigLocalPosition;
            // Axis normalization applies to the visual/armor parent, but the
            // shared skeleton root must still lock its original export
            // orientation.  Rotating the rig root itself scatters the armor
            // rig as one assembly.
            if (visualAxisNormalized)
                lockedRigRoot.localRotation = Quaternion.identity;
            else
                lockedRigRoot.localRotation = lockedRigLocalRotation;
            lockedRigRoot.localScale = lockedRigLocalScale;
        }

        /// <summary>
        /// Measures bind-pose bounds in boundsRoot space, so the axis rotation and the model's
        /// scale both count; with the female 0.88888896 scale, a mesh 1.8 tall measures 1.6, still
        /// inside the 0.75–3.0 height range. The renderers are enabled only after the whole set
        /// passes.
        /// </summary>
        private static bool TryEnableDirectSkinnedFbx(GameObject model, Transform boundsRoot, out int rendererCount, out Bounds aggregateBounds)
        {
            rendererCount = 0;
            aggregateBounds = new Bounds(Vector3.zero, Vector3.zero);
            if (model == null) return false;
            SkinnedMeshRenderer[] sources = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            bool has = false;
            for (int i = 0; i < sources.Length; i++)
            {
                SkinnedMeshRenderer source = sources[i];
                if (source == null || source.sharedMesh == null || source.sharedMesh.vertexCount == 0) continue;
                EncapsulateLocalBounds(boundsRoot != null ? boundsRoot : model.transform, source.transform, source.sharedMesh.bounds, ref aggregateBounds, ref has);
                rendererCount++;
            }
            if (rendererCount == 0 || !has || !IsPlausibleHumanoidBounds(aggregateBounds.size))
            {
                UnityEngine.Debug.LogWarning("[Soldier3D HOTFIX21.12] DIRECT_SKIN_REJECT • renderers=" + rendererCount + " • bounds=" + aggregateBounds.size.ToString("F3") + " • expected humanoid≈1.8m");
                return false;
            }
            for (int i = 0; i < sources.Length; i++)
            {
                SkinnedMeshRenderer source = sources[i];
                if (source == null || source.sharedMesh == null || source.sharedMesh.vertexCount == 0) continue;
                // updateWhenOffscreen makes Unity recompute each renderer's bounds from the
                // skinned pose every frame; the LateUpdate size check reads them through
                // Renderer.bounds.
                source.updateWhenOffscreen = true;
                source.enabled = true;
            }
            return true;
        }

        /// <summary>
        /// For each skinned renderer with vertices, it disables the renderer, adds a child proxy
        /// with a MeshFilter and a MeshRenderer sharing its materials, and bakes the current pose
        /// into a new dynamic mesh. Renderers whose bake throws or comes out empty are skipped. The
        /// union of baked bounds in model space must look humanoid; otherwise every proxy is
        /// released and false is returned.
        /// </summary>
        private bool TryBuildDynamicBakeProxies(GameObject model, out int proxyCount, out Bounds aggregateBounds)
        {
            proxyCount = 0;
            aggregateBounds = new Bounds(Vector3.zero, Vector3.zero);
            dynamicBakeProxies.Clear();
            if (model == null) return false;
            SkinnedMeshRenderer[] sources = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            bool has = false;
            for (int i = 0; i < sources.Length; i++)
            {
                SkinnedMeshRenderer source = sources[i];
                if (source == null || source.sharedMesh == null || source.sharedMesh.vertexCount == 0) continue;
                // The original skinned mesh is retained as an offscreen pose
                // host only; its deformed vertices are rebuilt every frame.
                source.enabled = false;
                source.updateWhenOffscreen = true;
                GameObject proxy = new GameObject("ANIMATED_BAKE_PROXY • " + source.gameObject.name);
                proxy.layer = source.gameObject.layer;
                // Parented to the source at identity, so the proxy shares the source's transform
                // and the baked vertices line up with it.
                proxy.transform.SetParent(source.transform, false);
                proxy.transform.localPosition = Vector3.zero;
                proxy.transform.localRotation = Quaternion.identity;
                proxy.transform.localScale = Vector3.one;
                Mesh mesh = new Mesh();
                mesh.name = "HF20.6_Baked_" + source.sharedMesh.name;
                // MarkDynamic hints that the mesh's vertex data is rewritten often, as LateUpdate
                // rebakes it every frame.
                mesh.MarkDynamic();
                try { source.BakeMesh(mesh); }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning("[Soldier3D HOTFIX21] BakeMesh init failed on " + source.name + ": " + ex.Message);
                    UnityEngine.Object.Destroy(mesh);
                    UnityEngine.Object.Destroy(proxy);
                    continue;
                }
                // An empty bake is dropped without failing the whole build; only the final proxy
                // count decides.
                if (mesh.vertexCount == 0)
                {
                    UnityEngine.Object.Destroy(mesh);
                    UnityEngine.Object.Destroy(proxy);
                    continue;
                }
                mesh.RecalculateBounds();
                MeshFilter filter = proxy.AddComponent<MeshFilter>();
                filter.sharedMesh = mesh;
                MeshRenderer renderer = proxy.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = source.sharedMaterials;
                renderer.enabled = true;
                DynamicBakeProxy record = new DynamicBakeProxy { source = source, bakedMesh = mesh, filter = filter, renderer = renderer };
                dynamicBakeProxies.Add(record);
                proxyCount++;
                EncapsulateLocalBounds(model.transform, proxy.transform, mesh.bounds, ref aggregateBounds, ref has);
            }
            // The release destroys the new meshes and proxy objects, and the source renderers are
            // left as this method set them.
            if (proxyCount == 0 || !has || !IsPlausibleHumanoidBounds(aggregateBounds.size))
            {
                UnityEngine.Debug.LogWarning("[Soldier3D HOTFIX21] ANIMATED_BAKE_INIT_REJECT • proxies=" + proxyCount + " • bounds=" + aggregateBounds.size.ToString("F3") + " • expected≈(1.116,1.800,0.329)");
                ReleaseDynamicBakeProxies();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts finite sizes with height 0.75–3.0, each horizontal extent at most 2.5, and the
        /// larger horizontal extent at least 0.15. Example: (1.116, 1.800, 0.329) passes, while the
        /// same shape lying down, (1.116, 0.329, 1.800), fails on height.
        /// </summary>
        private static bool IsPlausibleHumanoidBounds(Vector3 size)
        {
            if (!float.IsFinite(size.x) || !float.IsFinite(size.y) || !float.IsFinite(size.z)) return false;
            float maxHorizontal = Mathf.Max(size.x, size.z);
            return size.y >= 0.75f && size.y <= 3.0f && maxHorizontal >= 0.15f && maxHorizontal <= 2.5f && size.x <= 2.5f && size.z <= 2.5f;
        }

        /// <summary>
        /// On direct-skin frames it re-pins the rig, poses a mounted rider, then unions every
        /// enabled skinned renderer's world bounds in visual-root space and judges them. On bake
        /// frames it rebakes every proxy and judges the baked bounds in model space. Both paths
        /// count consecutive bad frames toward MaxRejectedBakeFrames.
        /// </summary>
        private void LateUpdate()
        {
            if (directSkinActive && modelInstance != null)
            {
                EnforceRigRootLock();
                if (mountedPresentation) ApplyMountedRiderPose(modelInstance.transform);
                SkinnedMeshRenderer[] renderers = modelInstance.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                bool sampledDeformedBounds = false;
                Bounds runtimeBounds = new Bounds(Vector3.zero, Vector3.zero);
                for (int i = 0; i < renderers.Length; i++)
                {
                    SkinnedMeshRenderer renderer = renderers[i];
                    if (renderer == null || !renderer.enabled || renderer.sharedMesh == null) continue;
                    // Renderer.bounds is world-space AABB.  Convert all eight
                    // world-corner permutations into the visual root's space
                    // before validating the rendered combat/selection size.
                    EncapsulateWorldBounds(visualBoundsRoot != null ? visualBoundsRoot : modelInstance.transform, renderer.bounds, ref runtimeBounds, ref sampledDeformedBounds);
                }
                // Stored before any early return, so the debug size stays current even while
                // validation is skipped.
                lastDirectBoundsSize = runtimeBounds.size;
                if (visualAxisNormalized)
                {
                    // After the canonical axis decision is made,
                    // Soldier3D never return-locks back to V21.11 legacy visuals.
                    // Deformed bounds may transiently sample incorrectly; the
                    // asset is already normalized once and gameplay remains safe.
                    rejectedBakeFrames = 0;
                    return;
                }
                // A frame is bad when no renderer was measured or the union is not humanoid-sized.
                if (!sampledDeformedBounds || !IsPlausibleHumanoidBounds(runtimeBounds.size))
                {
                    rejectedBakeFrames++;
                    if (rejectedBakeFrames >= MaxRejectedBakeFrames)
                    {
                        // Captured before quarantining because the driver's current state can
                        // change once the clip is quarantined.
                        string rejectedState = animationDriver != null ? animationDriver.CurrentState : "NONE";
                        // V21.6 ARC: do not nuke native skinning just because
                        // the current clip is unsafe.  Keep the single
                        // canonical skeleton as umatched.  V21.12 has no
                        // victim-bone pin; Idle/rest pose is the safe fallback.
                        if (animationDriver != null && animationDriver.TryQuarantineCurrentStateAndFallback())
                        {
                            // When the driver accepts the quarantine, the counter restarts and the
                            // rig is pinned again at once; the model stops drawing only when the
                            // driver declines.
                            rejectedBakeFrames = 0;
                            EnforceRigRootLock();
                            UnityEngine.Debug.LogError("[Soldier3D HOTFIX21.12] CLIP_POSE_REJECT • role=" + role + " • state=" + rejectedState + " • bounds=" + runtimeBounds.size.ToString("F3") + " • clip quarantined • fallback=Idle/rest pose");
                            return;
                        }
                        // Direct skinning ends for good here: the flag stays false, so later
                        // LateUpdates skip this branch and, with no bake path active, return
                        // early. The model object itself stays in place.
                        directSkinActive = false;
                        for (int i = 0; i < renderers.Length; i++) if (renderers[i] != null) renderers[i].enabled = false;
                        RestoreLegacyUnitVisuals();
                        UnityEngine.Debug.LogError("[Soldier3D HOTFIX21.12] DIRECT_SKIN_RUNTIME_REJECT • role=" + role + " • state=" + rejectedState + " • bounds=" + runtimeBounds.size.ToString("F3") + " • rig-root lock could not recover • legacy visual restored");
                    }
                }
                else rejectedBakeFrames = 0;
                return;
            }

            // The bake path runs only while it is active, a model exists and at least one proxy
            // was built.
            if (!dynamicBakeActive || modelInstance == null || dynamicBakeProxies.Count == 0) return;
            bool validBounds = false;
            Bounds runtimeBakedBounds = new Bounds(Vector3.zero, Vector3.zero);
            bool bakedOk = true;
            for (int i = 0; i < dynamicBakeProxies.Count; i++)
            {
                DynamicBakeProxy proxy = dynamicBakeProxies[i];
                if (proxy == null || proxy.source == null || proxy.bakedMesh == null) continue;
                try
                {
                    // Each proxy's mesh is overwritten with the current skinned pose and its
                    // bounds recomputed; an empty result or an exception stops the loop and marks
                    // the frame bad.
                    proxy.source.BakeMesh(proxy.bakedMesh);
                    proxy.bakedMesh.RecalculateBounds();
                    if (proxy.bakedMesh.vertexCount == 0) { bakedOk = false; break; }
                    // Measuring through proxy.source.transform matches the proxy's own transform,
                    // which sits at identity under it.
                    EncapsulateLocalBounds(modelInstance.transform, proxy.source.transform, proxy.bakedMesh.bounds, ref runtimeBakedBounds, ref validBounds);
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning("[Soldier3D HOTFIX21] BakeMesh runtime failed: " + ex.Message);
                    bakedOk = false; break;
                }
            }
            // Follows the same three-frame rule as the direct path but has no clip quarantine
            // step: the third consecutive bad frame disables the proxies and restores the legacy
            // visuals.
            if (!bakedOk || !validBounds || !IsPlausibleHumanoidBounds(runtimeBakedBounds.size))
            {
                rejectedBakeFrames++;
                if (rejectedBakeFrames >= MaxRejectedBakeFrames)
                {
                    // The proxy renderers are only disabled; their meshes remain until
                    // ReleaseDynamicBakeProxies runs from OnDestroy.
                    dynamicBakeActive = false;
                    for (int i = 0; i < dynamicBakeProxies.Count; i++) if (dynamicBakeProxies[i] != null && dynamicBakeProxies[i].renderer != null) dynamicBakeProxies[i].renderer.enabled = false;
                    RestoreLegacyUnitVisuals();
                    UnityEngine.Debug.LogError("[Soldier3D HOTFIX21] RUNTIME_BAKE_REJECT • role=" + role + " • bounds=" + runtimeBakedBounds.size.ToString("F3") + " • animated proxies disabled • legacy visual restored");
                }
            }
            else rejectedBakeFrames = 0;
        }

        /// <summary>
        /// Destroys each baked mesh and the proxy GameObject holding its renderer, then clears the
        /// list and the bake flag.
        /// </summary>
        private void ReleaseDynamicBakeProxies()
        {
            for (int i = 0; i < dynamicBakeProxies.Count; i++)
            {
                DynamicBakeProxy proxy = dynamicBakeProxies[i];
                if (proxy != null && proxy.bakedMesh != null) UnityEngine.Object.Destroy(proxy.bakedMesh);
                if (proxy != null && proxy.renderer != null) UnityEngine.Object.Destroy(proxy.renderer.gameObject);
            }
            dynamicBakeProxies.Clear();
            dynamicBakeActive = false;
        }

        /// <summary>
        /// Meshes created with new Mesh are not freed along with the GameObjects that use them, so
        /// they are destroyed explicitly when this component goes away.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseDynamicBakeProxies();
        }

        /// <summary>
        /// Checks the MeshFilter and MeshRenderer pairs under the model; each pair with vertices
        /// has its renderer enabled and its mesh bounds added in model space. The union must be
        /// finite, 0.90–2.80 tall, with the larger horizontal extent 0.20–2.20 and neither above
        /// 2.20. Renderers counted here stay enabled even when the check fails.
        /// </summary>
        private static bool TryValidateStaticImportedModel(GameObject model, out int rendererCount, out Bounds localBounds)
        {
            rendererCount = 0;
            localBounds = new Bounds(Vector3.zero, Vector3.zero);
            if (model == null) return false;

            MeshFilter[] filters = model.GetComponentsInChildren<MeshFilter>(true);
            bool firstBounds = false;
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter filter = filters[i];
                if (filter == null || filter.sharedMesh == null || filter.sharedMesh.vertexCount == 0) continue;
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (renderer == null) continue;
                renderer.enabled = true;
                rendererCount++;
                EncapsulateLocalBounds(model.transform, filter.transform, filter.sharedMesh.bounds, ref localBounds, ref firstBounds);
            }
            if (!firstBounds || rendererCount == 0) return false;

            Vector3 size = localBounds.size;
            if (!float.IsFinite(size.x) || !float.IsFinite(size.y) || !float.IsFinite(size.z)) return false;
            float maxHorizontal = Mathf.Max(size.x, size.z);
            const float minWidth = 0.20f;
            const float maxWidth = 2.20f;
            const float maxDepth = 2.20f;
            const float minHeight = 0.90f;
            const float maxHeight = 2.80f;
            bool plausibleHumanoid =
                size.y >= minHeight && size.y <= maxHeight &&
                maxHorizontal >= minWidth && maxHorizontal <= maxWidth &&
                size.x <= 2.20f && size.z <= maxDepth;
            // A legitimate source mesh is shaped as (1.116, 1.800, 0.329).
            // Requiring the largest horizontal width > height would reject
            // every imported OBJ.
            if (!plausibleHumanoid)
            {
                UnityEngine.Debug.LogWarning("[Soldier3D HOTFIX20.5] STATIC_OBJ_BOUNDS_REJECT • bounds=" + size.ToString("F3") + " • expected source≈(1.116,1.800,0.329) • keeping legacy visual");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Hides each SkinnedMeshRenderer and draws its sharedMesh unskinned on a child
        /// MeshRenderer with the same materials. It then validates the union in model space with
        /// the ranges of TryValidateStaticImportedModel plus a minimum size. The proxy reuses the
        /// source mesh rather than a baked copy, so it shows the mesh's stored vertices and creates
        /// no new mesh.
        /// </summary>
        private static bool TryBuildStaticBindPoseProxy(
            GameObject model,
            out int sourceSkinned,
            out int proxyRenderers,
            out Bounds localBounds)
        {
            sourceSkinned = 0;
            proxyRenderers = 0;
            localBounds = new Bounds(Vector3.zero, Vector3.zero);
            if (model == null) return false;

            SkinnedMeshRenderer[] skinned = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            sourceSkinned = skinned.Length;
            // A model without skinned renderers fails before anything is changed.
            if (sourceSkinned == 0) return false;

            bool firstBounds = false;
            for (int i = 0; i < skinned.Length; i++)
            {
                SkinnedMeshRenderer source = skinned[i];
                if (source == null) continue;

                // The original SMR remains the complete bone/bind-pose source,
                // but it never draws in these shared gameplay prefabs.  This
                // avoids the runtime-observed Bounds(0,0,0) path.
                source.enabled = false;
                // Sources are disabled before their mesh is checked and before validation, so they
                // stay off for skipped renderers and on a false return.
                source.updateWhenOffscreen = false;

                Mesh mesh = source.sharedMesh;
                if (mesh == null || mesh.vertexCount == 0) continue;

                GameObject proxy = new GameObject("STATIC_BIND_PROXY • " + source.gameObject.name);
                proxy.layer = source.gameObject.layer;
                proxy.transform.SetParent(source.transform, false);
                proxy.transform.localPosition = Vector3.zero;
                proxy.transform.localRotation = Quaternion.identity;
                proxy.transform.localScale = Vector3.one;
                proxy.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = proxy.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = source.sharedMaterials;
                renderer.enabled = true;
                proxyRenderers++;
                EncapsulateLocalBounds(model.transform, proxy.transform, mesh.bounds, ref localBounds, ref firstBounds);
            }

            if (proxyRenderers == 0 || !firstBounds) return false;
            Vector3 size = localBounds.size;
            if (!float.IsFinite(size.x) || !float.IsFinite(size.y) || !float.IsFinite(size.z)) return false;
            // Rejects near-zero sizes: a squared length of at most 0.0001 means every extent is at
            // most 0.01.
            if (size.sqrMagnitude <= 0.0001f) return false;
            float maxHorizontal = Mathf.Max(size.x, size.z);
            const float minWidth = 0.20f;
            const float maxWidth = 2.20f;
            const float maxDepth = 2.20f;
            const float minHeight = 0.90f;
            const float maxHeight = 2.80f;
            bool plausibleHumanoid =
                size.y >= minHeight && size.y <= maxHeight &&
                maxHorizontal >= minWidth && maxHorizontal <= maxWidth &&
                size.x <= 2.20f && size.z <= maxDepth;
            if (!plausibleHumanoid)
            {
                UnityEngine.Debug.LogWarning("[Soldier3D HOTFIX20.5] STATIC_PROXY_BOUNDS_REJECT • bounds=" + size.ToString("F3") + " • expected source≈(1.116,1.800,0.329) • keeping legacy visual");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps the eight corners of a local AABB from source space through world space into root
        /// space and grows result around them. The result is an axis-aligned box in root space that
        /// can be larger than the mesh when rotated. Example: a unit cube rotated 45° about Y gives
        /// an x width of about 1.414.
        /// </summary>
        private static void EncapsulateLocalBounds(Transform root, Transform source, Bounds sourceBounds, ref Bounds result, ref bool hasBounds)
        {
            Matrix4x4 toRoot = root.worldToLocalMatrix * source.localToWorldMatrix;
            Vector3 center = sourceBounds.center;
            Vector3 ex = sourceBounds.extents;
            for (int sx = -1; sx <= 1; sx += 2)
            for (int sy = -1; sy <= 1; sy += 2)
            for (int sz = -1; sz <= 1; sz += 2)
            {
                Vector3 corner = toRoot.MultiplyPoint3x4(center + Vector3.Scale(ex, new Vector3(sx, sy, sz)));
                // The first corner seeds result with zero size, so the Bounds' default origin is
                // never included; hasBounds carries across calls, letting several renderers add to
                // one box.
                if (!hasBounds) { result = new Bounds(corner, Vector3.zero); hasBounds = true; }
                else result.Encapsulate(corner);
            }
        }

        /// <summary>
        /// Uses the same corner method for an AABB already in world space, which Renderer.bounds
        /// is. A null root leaves result and hasBounds untouched, which LateUpdate then counts as a
        /// bad frame.
        /// </summary>
        private static void EncapsulateWorldBounds(Transform root, Bounds worldBounds, ref Bounds result, ref bool hasBounds)
        {
            if (root == null) return;
            Matrix4x4 toRoot = root.worldToLocalMatrix;
            Vector3 center = worldBounds.center;
            Vector3 ex = worldBounds.extents;
            for (int sx = -1; sx <= 1; sx += 2)
            for (int sy = -1; sy <= 1; sy += 2)
            for (int sz = -1; sz <= 1; sz += 2)
            {
                Vector3 corner = toRoot.MultiplyPoint3x4(center + Vector3.Scale(ex, new Vector3(sx, sy, sz)));
                if (!hasBounds) { result = new Bounds(corner, Vector3.zero); hasBounds = true; }
                else result.Encapsulate(corner);
            }
        }

        /// <summary>
        /// Disables the sprite component and the root renderer and deactivates two named direct
        /// children; Transform.Find without a path searches only direct children.
        /// RestoreLegacyUnitVisuals reverses exactly these four steps.
        /// </summary>
        private void DisableLegacyUnitVisuals()
        {
            UnitWorldSpriteVisual legacy = GetComponent<UnitWorldSpriteVisual>();
            if (legacy != null) legacy.enabled = false;
            Transform spriteVisual = transform.Find("World Sprite Visual");
            if (spriteVisual != null) spriteVisual.gameObject.SetActive(false);
            Transform details = transform.Find("Unit Visual Details");
            if (details != null) details.gameObject.SetActive(false);
            Renderer primary = GetComponent<Renderer>();
            if (primary != null) primary.enabled = false;
        }

        /// <summary>
        /// Called only by LateUpdate's fallbacks. Missing pieces are skipped, so on a unit without
        /// legacy visuals it does nothing.
        /// </summary>
        private void RestoreLegacyUnitVisuals()
        {
            UnitWorldSpriteVisual legacy = GetComponent<UnitWorldSpriteVisual>();
            if (legacy != null) legacy.enabled = true;
            Transform spriteVisual = transform.Find("World Sprite Visual");
            if (spriteVisual != null) spriteVisual.gameObject.SetActive(true);
            Transform details = transform.Find("Unit Visual Details");
            if (details != null) details.gameObject.SetActive(true);
            Renderer primary = GetComponent<Renderer>();
            if (primary != null) primary.enabled = true;
        }

        /// <summary>
        /// Returns the first exact, case-sensitive name match in GetComponentsInChildren order,
        /// which includes the root and inactive objects; returns null when nothing matches or root
        /// is null.
        /// </summary>
        private static Transform FindDeep(Transform root, string exactName)
        {
            if (root == null) return null;
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
                if (string.Equals(all[i].name, exactName, StringComparison.Ordinal)) return all[i];
            return null;
        }
        /// <summary>
        /// Tints only renderers whose GameObject name contains Faction, Accent, Crest, Banner or
        /// Team, ignoring case. It works through a per-renderer MaterialPropertyBlock, so shared
        /// materials are not modified, and writes _BaseColor and/or _Color depending on which the
        /// shared material defines.
        /// </summary>
        private static void ApplyFactionAccent(GameObject model, Color factionColor, RtsTeam team)
        {
            if (model == null) return;
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null) continue;
                string n = renderer.gameObject.name ?? string.Empty;
                if (n.IndexOf("Faction", StringComparison.OrdinalIgnoreCase) < 0 &&
                    n.IndexOf("Accent", StringComparison.OrdinalIgnoreCase) < 0 &&
                    n.IndexOf("Crest", StringComparison.OrdinalIgnoreCase) < 0 &&
                    n.IndexOf("Banner", StringComparison.OrdinalIgnoreCase) < 0 &&
                    n.IndexOf("Team", StringComparison.OrdinalIgnoreCase) < 0) continue;

                // Existing overrides are read first so other values in the renderer's block
                // survive; the block is cleared afterwards for reuse on the next renderer.
                renderer.GetPropertyBlock(block);
                Material mat = renderer.sharedMaterial;
                if (mat != null && mat.HasProperty("_BaseColor")) block.SetColor("_BaseColor", factionColor);
                if (mat != null && mat.HasProperty("_Color")) block.SetColor("_Color", factionColor);
                renderer.SetPropertyBlock(block);
                block.Clear();
            }
        }
        /// <summary>
        /// Female roles get the palette calls, and every role other than Worker and the female
        /// roles gets the primitive armor set. A weapon chosen by role is then attached to named
        /// sockets, each falling back to the model root when its socket is not found. Example: an
        /// Archer gets a bow at Socket_Weapon_L and a quiver at Socket_Back.
        /// </summary>
        private static void EnsureEquipment(Transform modelRoot, RtsUnitRole role, Color factionColor)
        {
            if (modelRoot == null) return;
            if (RtsFemaleUnitPaletteV4.IsFemale(role))
            {
                // The resolved color replaces factionColor both for the palette calls and for the
                // weapon built below.
                factionColor = RtsFemaleUnitPaletteV4.ResolveColor(modelRoot.gameObject, factionColor);
                RtsFemaleUnitPaletteV4.Apply(modelRoot.gameObject, factionColor);
                RtsFemaleUnitPaletteV4.Bind(modelRoot.gameObject, factionColor);
            }
            if (role != RtsUnitRole.Worker && !RtsFemaleUnitPaletteV4.IsFemale(role)) CreateArmorSet(modelRoot, role, factionColor);

            Transform rightSocket = FindDeep(modelRoot, "Socket_Weapon_R");
            Transform leftSocket = FindDeep(modelRoot, "Socket_Weapon_L");
            Transform shieldSocket = FindDeep(modelRoot, "Socket_Shield_L");
            // Sockets are found by exact name anywhere below the model; the shield is the only
            // item skipped entirely when its socket is missing.
            Transform backSocket = FindDeep(modelRoot, "Socket_Back");

            if (role == RtsUnitRole.Worker) CreateHoe(rightSocket != null ? rightSocket : modelRoot, factionColor);
            else if (role == RtsUnitRole.Archer || role == RtsUnitRole.FemaleArcher)
            {
                CreateBow(leftSocket != null ? leftSocket : modelRoot, factionColor);
                CreateQuiver(backSocket != null ? backSocket : modelRoot);
            }
            else if (role == RtsUnitRole.Pikeman || role == RtsUnitRole.FemalePikeman || role == RtsUnitRole.Cavalry || role == RtsUnitRole.SteppeLancer)
                CreateSpear(rightSocket != null ? rightSocket : modelRoot);
            else if (role == RtsUnitRole.RoyalGuard) CreateAxe(rightSocket != null ? rightSocket : modelRoot, factionColor);
            else if (role == RtsUnitRole.IronJuggernaut)
                CreateDualBlades(leftSocket != null ? leftSocket : modelRoot, rightSocket != null ? rightSocket : modelRoot, factionColor);
            else
            {
                // The default branch covers Swordsman and every role not listed above.
                CreateDao(rightSocket != null ? rightSocket : modelRoot);
                if (shieldSocket != null) CreateShield(shieldSocket, factionColor);
            }
        }

        /// <summary>
        /// Builds a box-and-sphere armor shell parented to the first bone found among Hips, Pelvis,
        /// Spine and Chest, else the model root. It is scaled to 0.30, so the listed offsets shrink
        /// with it: the chest at 0.92 sits 0.276 above the bone. Leather is 48% toward black and
        /// metal 42% toward a grey-blue from factionColor; trim is fixed.
        /// </summary>
        private static void CreateArmorSet(Transform modelRoot, RtsUnitRole role, Color factionColor)
        {
            if (modelRoot == null) return;
            if (modelRoot.Find("MT RTS Armor Set") != null) return;

            GameObject rootObject = new GameObject("MT RTS Armor Set");
            Transform armor = rootObject.transform;
            Transform attach = FindDeep(modelRoot, "Hips");
            if (attach == null) attach = FindDeep(modelRoot, "Pelvis");
            if (attach == null) attach = FindDeep(modelRoot, "Spine");
            if (attach == null) attach = FindDeep(modelRoot, "Chest");
            // SetParent with false keeps the local values set below as offsets from the chosen
            // bone.
            armor.SetParent(attach != null ? attach : modelRoot, false);
            armor.localPosition = new Vector3(0f, 0.02f, -0.02f);
            armor.localRotation = Quaternion.identity;
            armor.localScale = Vector3.one * 0.30f;

            Color leather = Color.Lerp(factionColor, Color.black, 0.48f);
            Color metal = Color.Lerp(factionColor, new Color(0.55f, 0.60f, 0.66f), 0.42f);
            Color trim = new Color(0.72f, 0.52f, 0.18f);

            // Backing torso: higher RGB/front-value so it cannot disappear.
            Primitive(
                PrimitiveType.Cube,
                "Armor Chest",
                armor,
                new Vector3(0f, 0.92f, 0f),
                new Vector3(0.66f, 0.64f, 0.38f),
                role == RtsUnitRole.Archer || role == RtsUnitRole.FemaleArcher ? leather : factionColor
            );
            Primitive(PrimitiveType.Cube, "Armor Chest Plate", armor, new Vector3(0f, 0.98f, -0.20f), new Vector3(0.45f, 0.42f, 0.08f), metal);
            Primitive(PrimitiveType.Cube, "Armor Belt", armor, new Vector3(0f, 0.58f, -0.01f), new Vector3(0.74f, 0.14f, 0.42f), leather);
            Primitive(PrimitiveType.Cube, "Armor Shoulder L", armor, new Vector3(-0.38f, 1.08f, 0f), new Vector3(0.18f, 0.22f, 0.30f), factionColor);
            Primitive(PrimitiveType.Cube, "Armor Shoulder R", armor, new Vector3(0.38f, 1.08f, 0f), new Vector3(0.18f, 0.22f, 0.30f), factionColor);
            Primitive(PrimitiveType.Cylinder, "Armor Collar", armor, new Vector3(0f, 1.27f, 0f), new Vector3(0.25f, 0.08f, 0.25f), trim);
            Primitive(PrimitiveType.Sphere, "Armor Helmet", armor, new Vector3(0f, 1.48f, 0f), new Vector3(0.25f, 0.22f, 0.25f), leather);
            Primitive(PrimitiveType.Cube, "Helmet Crest", armor, new Vector3(0f, 1.67f, -0.01f), new Vector3(0.08f, 0.18f, 0.12f), factionColor);
            Primitive(PrimitiveType.Cube, "Armor Leg L", armor, new Vector3(-0.20f, 0.25f, -0.01f), new Vector3(0.18f, 0.42f, 0.24f), metal);
            Primitive(PrimitiveType.Cube, "Armor Leg R", armor, new Vector3(0.20f, 0.25f, -0.01f), new Vector3(0.18f, 0.42f, 0.24f), metal);

            // Each role family adds one extra piece on top of the shared set, and archers also get
            // the leather chest instead of the faction-colored one above.
            if (role == RtsUnitRole.Archer || role == RtsUnitRole.FemaleArcher)
            {
                Primitive(PrimitiveType.Cube, "Archer Leather Back", armor, new Vector3(0f, 0.94f, 0.22f), new Vector3(0.46f, 0.54f, 0.10f), leather);
            }
            else if (role == RtsUnitRole.Pikeman || role == RtsUnitRole.FemalePikeman)
            {
                Primitive(PrimitiveType.Cube, "Pikeman Lamellar", armor, new Vector3(0f, 0.76f, -0.20f), new Vector3(0.72f, 0.30f, 0.10f), factionColor);
            }
            else
            {
                Primitive(PrimitiveType.Cube, "Swordsman Breastplate", armor, new Vector3(0f, 0.96f, -0.20f), new Vector3(0.48f, 0.42f, 0.10f), factionColor);
            }
        }

        /// <summary>
        /// Builds a horse from primitives as a child of the rider's model, so it moves with the
        /// model. With SetupMountedAttachment's 0.72 raise and the -0.7 offset here, the horse root
        /// ends 0.02 above the model's unraised origin, and the 0.10-tall hoof cubes centred at
        /// 0.03 (×1.08) reach down to about that level.
        /// </summary>
        private static void CreateMountedHorse(Transform riderRoot, Color factionColor)
        {
            // Returns early when a horse is already a direct child, so repeated calls add at most
            // one horse.
            if (riderRoot == null || riderRoot.Find("MT RTS Mounted Horse") != null) return;
            GameObject rootObject = new GameObject("MT RTS Mounted Horse");
            Transform horse = rootObject.transform;
            horse.SetParent(riderRoot, false);
            // Without this offset the horse belly sat on the boots,
            // while the active bones also leaned forward and the rider remained
            // grounded.  This brings the shoulders under the saddle, lowers the
            // torso, and returns the horse to a normal riding height.
            horse.localPosition = new Vector3(0f, -0.7f, 0.08f);
            // The horse is a quadruped: it is not parented to the knight's
            // bones, so applying the rider's bent-hip pose here caused the
            // body to fold outward/forward in LateUpdate.  Keep the horse
            // anatomically stable and let only the rider articulate.
            horse.localRotation = Quaternion.identity;
            horse.localScale = Vector3.one * 1.08f;

            // A tidier heavy-cavalry palette (chestnut barrel,
            // darker legs/tail, colored caparison) so it reads as one
            // intentional charger rather than a patchwork placeholder.
            Color hide = new Color(0.25f, 0.13f, 0.07f);       // bay coat
            Color mane = new Color(0.12f, 0.07f, 0.04f);       // dark mane/tail/legs
            // Barding is the faction color moved 35% toward a light grey; the saddle uses the
            // faction color directly.
            Color barding = Color.Lerp(factionColor, new Color(0.65f, 0.68f, 0.72f), 0.35f);

            // Positions and scales are in the horse root's local space and are multiplied by its
            // 1.08 scale.
            Primitive(PrimitiveType.Capsule, "Horse Body", horse, new Vector3(0f, 0.68f, 0f), new Vector3(1.12f, 0.68f, 1.86f), hide);
            Transform neck = Primitive(PrimitiveType.Capsule, "Horse Neck", horse, new Vector3(0f, 1.05f, 0.68f), new Vector3(0.58f, 1.02f, 0.62f), hide).transform;
            neck.localRotation = Quaternion.Euler(-32f, 0f, 0f);
            Transform head = Primitive(PrimitiveType.Capsule, "Horse Head", horse, new Vector3(0f, 1.27f, 1.28f), new Vector3(0.46f, 0.52f, 0.70f), hide).transform;
            head.localRotation = Quaternion.Euler(-12f, 0f, 0f);
            Primitive(PrimitiveType.Capsule, "Horse Muzzle", horse, new Vector3(0f, 1.19f, 1.62f), new Vector3(0.34f, 0.25f, 0.40f), hide);
            Primitive(PrimitiveType.Cube, "Horse Ear L", horse, new Vector3(-0.20f, 1.48f, 1.25f), new Vector3(0.10f, 0.24f, 0.12f), mane);
            Primitive(PrimitiveType.Cube, "Horse Ear R", horse, new Vector3(0.20f, 1.48f, 1.25f), new Vector3(0.10f, 0.24f, 0.12f), mane);
            Primitive(PrimitiveType.Cube, "Horse Bridle", horse, new Vector3(0f, 1.16f, 1.53f), new Vector3(0.34f, 0.08f, 0.10f), barding);
            Primitive(PrimitiveType.Cube, "Horse Saddle", horse, new Vector3(0f, 1.08f, -0.05f), new Vector3(0.82f, 0.16f, 0.76f), factionColor);
            Primitive(PrimitiveType.Cube, "Horse Blanket", horse, new Vector3(0f, 0.86f, -0.28f), new Vector3(0.88f, 0.12f, 0.84f), mane);

            // Four independent cylinder legs (front/back pair each side).
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sz = 0; sz < 2; sz++)
                    Primitive(PrimitiveType.Cylinder, "Horse Leg", horse, new Vector3(sx * 0.34f, 0.28f, sz == 0 ? -0.56f : 0.56f), new Vector3(0.14f, 0.56f, 0.14f), hide);

            // Hooves and tail keep the silhouette clearly anatomical.
            Primitive(PrimitiveType.Cube, "Horse Hoof L1", horse, new Vector3(-0.34f, 0.03f, -0.56f), new Vector3(0.20f, 0.10f, 0.28f), mane);
            // Each hoof sits under one leg at x ±0.34 and z ±0.56; the leg loop above places one
            // cylinder at each of those four corners.
            Primitive(PrimitiveType.Cube, "Horse Hoof R1", horse, new Vector3(0.34f, 0.03f, -0.56f), new Vector3(0.20f, 0.10f, 0.28f), mane);
            Primitive(PrimitiveType.Cube, "Horse Hoof L2", horse, new Vector3(-0.34f, 0.03f, 0.56f), new Vector3(0.20f, 0.10f, 0.28f), mane);
            Primitive(PrimitiveType.Cube, "Horse Hoof R2", horse, new Vector3(0.34f, 0.03f, 0.56f), new Vector3(0.20f, 0.10f, 0.28f), mane);
            Primitive(PrimitiveType.Capsule, "Horse Tail", horse, new Vector3(0f, 0.78f, -1.02f), new Vector3(0.16f, 0.72f, 0.16f), mane);
        }


        /// <summary>
        /// Instantiates the war elephant under the rider's model, falling back to the primitive
        /// horse when the prefab is missing. With SetupMountedAttachment's 2.0 raise and the -0.85
        /// offset here, the elephant root sits 1.15 above the model's unraised origin. Its
        /// colliders are disabled, and the howdah and blanket added as children inherit its
        /// rotation and 1.05 scale.
        /// </summary>
        private static void CreateMountedElephant(Transform riderRoot, Color factionColor)
        {
            if (riderRoot == null || riderRoot.Find("MT RTS Mounted Elephant") != null) return;
            GameObject prefab = Resources.Load<GameObject>(WarElephantResource);
            if (prefab == null) { CreateMountedHorse(riderRoot, factionColor); return; }
            GameObject elephant = UnityEngine.Object.Instantiate(prefab, riderRoot, false);
            elephant.name = "MT RTS Mounted Elephant";
            // The elephant is much larger than the humanoid and
            // is parented to the rider root.  Nudge it down so the rider sits
            // on its back rather than the elephant floating overhead.
            elephant.transform.localPosition = new Vector3(0f, -0.85f, 0f);
            elephant.transform.localRotation = Quaternion.Euler(90f, 180f, 180f);
            elephant.transform.localScale = Vector3.one * 1.05f;
            foreach (Collider col in elephant.GetComponentsInChildren<Collider>(true))
                if (col != null) col.enabled = false;

            // The howdah gets its own holder transform at -1.65 on the elephant's local Z; the
            // blanket is parented directly to the elephant.
            Transform h = new GameObject("Elephant Howdah • Faction").transform;
            h.SetParent(elephant.transform, false);
            h.localPosition = new Vector3(0f, 0f, -1.65f);
            Primitive(PrimitiveType.Cube, "Elephant Howdah", h, Vector3.zero, new Vector3(1.15f, 0.18f, 0.82f), factionColor);
            Primitive(PrimitiveType.Cube, "Elephant Blanket", elephant.transform, new Vector3(0f, 0f, -1.10f), new Vector3(1.35f, 1.12f, 0.10f), Color.Lerp(factionColor, Color.black, 0.35f));
        }
        /// <summary>
        /// Called on every direct-skin LateUpdate after the rig lock for mounted units. It looks up
        /// the hips and leg bones by name on each call and writes fixed poses, so these bones
        /// ignore the clip; missing bones are skipped. The thighs mirror each other by flipping the
        /// Y and Z angles, and both shins bend -58° about X.
        /// </summary>
        private void ApplyMountedRiderPose(Transform modelRoot)
        {
            if (modelRoot == null) return;

            // Gameplay/socket anchors must stay at the original root. The
            // hips/shoulders/pelvis are visual bones, so small posture offsets
            // read as a higher center without moving the sockets below grade.
            Transform hips = FindDeep(modelRoot, "Hips");
            if (hips == null) hips = FindDeep(modelRoot, "Pelvis");

            // The active/runtime rig does not necessarily include separate
            // upper-leg/shin bones; pull through when present and no-op when not.
            Transform leftUpperLeg = FindDeep(modelRoot, "LeftUpLeg");
            if (leftUpperLeg == null) leftUpperLeg = FindDeep(modelRoot, "LeftThigh");
            Transform rightUpperLeg = FindDeep(modelRoot, "RightUpLeg");
            if (rightUpperLeg == null) rightUpperLeg = FindDeep(modelRoot, "RightThigh");
            Transform leftLeg = FindDeep(modelRoot, "LeftLeg");
            if (leftLeg == null) leftLeg = FindDeep(modelRoot, "LeftShin");
            Transform rightLeg = FindDeep(modelRoot, "RightLeg");
            if (rightLeg == null) rightLeg = FindDeep(modelRoot, "RightShin");

            if (hips != null)
            {
                if (!mountedHipsCaptured)
                {
                    mountedHipsBasePosition = hips.localPosition;
                    mountedHipsCaptured = true;
                }
                // Example: a captured base of (0, 1.0, 0) puts the hips at (0, 0.90, -0.06) every
                // frame.
                hips.localPosition = mountedHipsBasePosition + new Vector3(0f, -0.10f, -0.06f);
            }
            if (leftUpperLeg != null) leftUpperLeg.localRotation = Quaternion.Euler(28f, -18f, -24f);
            if (rightUpperLeg != null) rightUpperLeg.localRotation = Quaternion.Euler(28f, 18f, 24f);
            if (leftLeg != null) leftLeg.localRotation = Quaternion.Euler(-58f, 0f, 0f);
            if (rightLeg != null) rightLeg.localRotation = Quaternion.Euler(-58f, 0f, 0f);
        }

        /// <summary>
        /// Delegates to RtsVisualFactory.GetSharedPrimitiveMaterialV98; Primitive keeps the
        /// primitive's default material when this returns null.
        /// </summary>
        private static Material SharedMaterial(Color color)
        {
            return RtsVisualFactory.GetSharedPrimitiveMaterialV98(color);
        }

        /// <summary>
        /// Creates a Unity primitive under parent with the given local position and scale, removes
        /// its collider, and assigns the shared material for color. Rotation is left to the caller,
        /// which is why several callers set localRotation on the returned object.
        /// </summary>
        private static GameObject Primitive(PrimitiveType type, string name, Transform parent, Vector3 pos, Vector3 scale, Color color)
        {
            GameObject g = GameObject.CreatePrimitive(type);
            g.name = name;
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localScale = scale;
            
            Collider originalCol = g.GetComponent<Collider>();
            // Object.Destroy is deferred to the end of the frame, so the collider still exists
            // until then.
            if (originalCol != null) UnityEngine.Object.Destroy(originalCol);
            
            Renderer renderer = g.GetComponent<Renderer>();
            Material shared = SharedMaterial(color);
            if (renderer != null && shared != null) renderer.sharedMaterial = shared;
            return g;
        }

        /// <summary>
        /// The Create methods share one pattern: a named holder transform parented to the socket at
        /// its local origin, mostly tilted by a fixed local rotation, with primitive parts stacked
        /// along its local Y. The dao leans -10°, and its blade a further -4°.
        /// </summary>
        private static void CreateDao(Transform socket)
        {
            Transform e = new GameObject("Equipment • Dao").transform;
            e.SetParent(socket, false);
            e.localRotation = Quaternion.Euler(0f, 0f, -10f);
            Primitive(PrimitiveType.Cylinder, "Dao Grip", e, new Vector3(0f, 0.13f, 0f), new Vector3(0.035f, 0.16f, 0.035f), new Color(0.27f, 0.13f, 0.05f));
            Primitive(PrimitiveType.Cube, "Dao Guard", e, new Vector3(0f, 0.30f, 0f), new Vector3(0.22f, 0.035f, 0.055f), new Color(0.67f, 0.48f, 0.16f));
            GameObject blade = Primitive(PrimitiveType.Cube, "Dao Blade", e, new Vector3(0.02f, 0.72f, 0f), new Vector3(0.09f, 0.48f, 0.025f), new Color(0.68f, 0.72f, 0.76f));
            blade.transform.localRotation = Quaternion.Euler(0f, 0f, -4f);
        }

        /// <summary>
        /// The cylinder primitive is two units tall, so the handle's Y scale of 0.58 makes it 1.16
        /// long, spanning 0.48 ± 0.58 up to 1.06, where the head at 1.02 caps it.
        /// </summary>
        private static void CreateHoe(Transform socket, Color factionColor)
        {
            Transform e = new GameObject("Equipment • Farmer Hoe").transform;
            e.SetParent(socket, false);
            e.localRotation = Quaternion.Euler(0f, 0f, -28f);
            Primitive(PrimitiveType.Cylinder, "Hoe Handle", e, new Vector3(0f, 0.48f, 0f), new Vector3(0.035f, 0.58f, 0.035f), new Color(0.30f, 0.16f, 0.06f));
            Primitive(PrimitiveType.Cube, "Hoe Head", e, new Vector3(0f, 1.02f, 0f), new Vector3(0.28f, 0.08f, 0.06f), factionColor);
        }

        /// <summary>
        /// The haft spans 0.58 ± 0.62, up to 1.20; the head sits at 1.18, and the faction-colored
        /// edge is offset 0.18 along X.
        /// </summary>
        private static void CreateAxe(Transform socket, Color factionColor)
        {
            Transform e = new GameObject("Equipment • Axe Variant").transform;
            e.SetParent(socket, false);
            e.localRotation = Quaternion.Euler(0f, 0f, -12f);
            Primitive(PrimitiveType.Cylinder, "Axe Haft", e, new Vector3(0f, 0.58f, 0f), new Vector3(0.045f, 0.62f, 0.045f), new Color(0.25f, 0.12f, 0.04f));
            Primitive(PrimitiveType.Cube, "Axe Head", e, new Vector3(0f, 1.18f, 0f), new Vector3(0.42f, 0.22f, 0.08f), new Color(0.65f, 0.69f, 0.74f));
            Primitive(PrimitiveType.Cube, "Axe Edge", e, new Vector3(0.18f, 1.18f, 0f), new Vector3(0.12f, 0.34f, 0.09f), factionColor);
        }

        /// <summary>
        /// The left blade tilts +18° and the right -18°, so the pair mirror each other.
        /// </summary>
        private static void CreateDualBlades(Transform leftSocket, Transform rightSocket, Color factionColor)
        {
            CreateShortBlade(leftSocket, "Left", factionColor, 1f);
            CreateShortBlade(rightSocket, "Right", factionColor, -1f);
        }

        private static void CreateShortBlade(Transform socket, string side, Color factionColor, float sign)
        {
            Transform e = new GameObject("Equipment • Dual Blade " + side).transform;
            e.SetParent(socket, false);
            e.localRotation = Quaternion.Euler(0f, 0f, sign * 18f);
            Primitive(PrimitiveType.Cylinder, "Blade Grip", e, new Vector3(0f, 0.16f, 0f), new Vector3(0.035f, 0.18f, 0.035f), new Color(0.25f, 0.12f, 0.04f));
            Primitive(PrimitiveType.Cube, "Blade Guard", e, new Vector3(0f, 0.34f, 0f), new Vector3(0.18f, 0.035f, 0.06f), factionColor);
            Primitive(PrimitiveType.Cube, "Blade", e, new Vector3(0f, 0.68f, 0f), new Vector3(0.08f, 0.36f, 0.025f), new Color(0.72f, 0.76f, 0.82f));
        }

        /// <summary>
        /// Tilted 88° about Z, so the holder's local Y, along which the shaft runs, points nearly
        /// along the socket's -X.
        /// </summary>
        private static void CreateSpear(Transform socket)
        {
            Transform e = new GameObject("Equipment • Spear").transform;
            e.SetParent(socket, false);
            e.localRotation = Quaternion.Euler(0f, 0f, 88f);
            Primitive(PrimitiveType.Cylinder, "Spear Shaft", e, new Vector3(0f, 0.72f, 0f), new Vector3(0.025f, 0.95f, 0.025f), new Color(0.28f, 0.14f, 0.06f));
            // The tip's scale is assigned twice, and the second assignment, (0.03, 0.2, 0.065), is
            // the one that stays.
            Primitive(PrimitiveType.Cylinder, "Spear Tip", e, new Vector3(0f, 1.72f, 0f), new Vector3(0.045f, 0.16f, 0.045f), new Color(0.72f, 0.76f, 0.80f)).transform.localScale = new Vector3(0.03f, 0.2f, 0.065f);
            Primitive(PrimitiveType.Cube, "Spear Tassel", e, new Vector3(0f, 1.50f, 0f), new Vector3(0.08f, 0.12f, 0.025f), new Color(0.62f, 0.08f, 0.05f));
        }

        private static void CreateBow(Transform socket, Color factionColor)
        {
            Transform e = new GameObject("Equipment • Bow").transform;
            e.SetParent(socket, false);
            // Rotated 90° about Z, so the bow's local Y, along which its limbs are stacked, points
            // along the socket's -X.
            e.localRotation = Quaternion.Euler(0f, 0f, 90f);
            Color wood = new Color(0.32f, 0.16f, 0.06f);
            // Places five limb cylinders for i = -2..2 at y = 0.20·i, pushed out 0.025·|i| in x
            // and tilted -10°·i so the ends curve. For example, i = 2 sits at (0.05, 0.40) tilted
            // -20°.
            for (int i = -2; i <= 2; i++)
                Primitive(PrimitiveType.Cylinder, "Bow Limb " + i, e, new Vector3(Mathf.Abs(i) * 0.025f, i * 0.20f, 0f), new Vector3(0.022f, 0.16f, 0.022f), wood).transform.localRotation = Quaternion.Euler(0f, 0f, -i * 10f);
            GameObject stringObject = new GameObject("Bow String");
            stringObject.transform.SetParent(e, false);
            // The string is drawn in local space through three points: the two tips at y ±0.52 and
            // x 0.08, and the middle pulled back to x -0.06.
            LineRenderer line = stringObject.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.positionCount = 3;
            line.widthMultiplier = 0.008f;
            line.sharedMaterial = SharedMaterial(new Color(0.82f, 0.77f, 0.62f));
            line.SetPosition(0, new Vector3(0.08f, -0.52f, 0f));
            line.SetPosition(1, new Vector3(-0.06f, 0f, 0f));
            line.SetPosition(2, new Vector3(0.08f, 0.52f, 0f));
            Primitive(PrimitiveType.Cube, "Bow Grip", e, Vector3.zero, new Vector3(0.05f, 0.12f, 0.04f), factionColor);
        }

        private static void CreateQuiver(Transform socket)
        {
            Transform e = new GameObject("Equipment • Quiver").transform;
            e.SetParent(socket, false);
            e.localPosition = new Vector3(-0.18f, 0f, 0.06f);
            e.localRotation = Quaternion.Euler(12f, 0f, -15f);
            Primitive(PrimitiveType.Cylinder, "Quiver", e, Vector3.zero, new Vector3(0.11f, 0.32f, 0.11f), new Color(0.28f, 0.13f, 0.05f));
            // The arrow x offsets (i - 1.5)·0.035 give -0.0525, -0.0175, 0.0175 and 0.0525,
            // centred on the quiver.
            for (int i = 0; i < 4; i++)
                Primitive(PrimitiveType.Cylinder, "Arrow " + (i + 1), e, new Vector3((i - 1.5f) * 0.035f, 0.38f, 0f), new Vector3(0.008f, 0.22f, 0.008f), new Color(0.45f, 0.28f, 0.10f));
        }

        private static void CreateShield(Transform socket, Color factionColor)
        {
            Transform e = new GameObject("Equipment • Shield").transform;
            e.SetParent(socket, false);
            GameObject shield = Primitive(PrimitiveType.Cylinder, "Shield", e, Vector3.zero, new Vector3(0.30f, 0.045f, 0.30f), factionColor);
            // The cylinder is flat along its Y; rotating it 90° about X turns the disc to face
            // along Z, and the boss sits 0.05 out on -Z.
            shield.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            Primitive(PrimitiveType.Sphere, "Shield Boss", e, new Vector3(0f, 0f, -0.05f), new Vector3(0.11f, 0.07f, 0.11f), new Color(0.62f, 0.49f, 0.22f));
        }
    }
}

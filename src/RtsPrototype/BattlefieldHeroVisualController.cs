/*
 * Keeps officer token objects on the battlefield for the active command staff of the three
 * factions, and lets other code look them up and query their command aura. Update runs only once
 * faction choice is confirmed and navigation is ready. Every three seconds Sync walks each
 * faction's active staff. It reuses a matching scene object through FindExisting, or builds a new
 * token with Create. Every frame TickHero moves each token, either by the officer's own manual
 * movement or by easing it toward its army's position, and turns its name label to the camera.
 */
using UnityEngine;
using System.Collections.Generic;

namespace RtsPrototype
{
    public sealed class BattlefieldHeroVisualController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this component, so a
        /// later instance is not wiped by an older one being destroyed.
        /// </summary>
        public static BattlefieldHeroVisualController Instance { get; private set; }
        /// <summary>
        /// Keyed by "faction|officerCode", for example "wei|X12". The ordinal case-insensitive
        /// comparer makes GetHeroObject("WEI", "x12") find the same entry. An entry is added once
        /// and never removed by this class.
        /// </summary>
        readonly Dictionary<string, HeroVisual> heroes = new Dictionary<string, HeroVisual>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at zero, so the first frame that passes the readiness checks in Update syncs at
        /// once.
        /// </summary>
        float nextSync;

        /// <summary>
        /// Per-officer record. It holds the root object moved by TickHero, the label turned to the
        /// camera, and the radius that CommandAura tests against.
        /// </summary>
        sealed class HeroVisual
        {
            public string faction = "", officerCode = "", name = "";
            public CommandStaffRole role;
            public GameObject root, label, flag;
            public float auraRadius;
        }

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        void Update()
        {
            if (FactionController.Instance == null || !FactionController.Instance.IsConfirmed) return;
            if (RtsBootstrap.Instance == null || !RtsBootstrap.Instance.NavigationReadyForGameplay) return;
            // The sync is throttled to every 3 seconds, but movement and label turning run every
            // frame for every known hero.
            if (Time.time >= nextSync) { nextSync = Time.time + 3f; Sync(); }
            foreach (var h in heroes.Values) TickHero(h);
        }

        void Sync()
        {
            var arm = ArmyCommandStaffController.Instance;
            var standing = StandingFactionArmyController.Instance;
            if (arm == null || standing == null) return;
            // Only these three faction ids are synced. Staff of any other faction never gets a
            // token here.
            foreach (var faction in new[] { "wei", "shu", "wu" })
            {
                // The anchor is read once per faction and is used only when a new token is built.
                var anchor = standing.GetArmyPosition(faction);
                foreach (var o in arm.GetActiveStaff(faction))
                {
                    string key = faction + "|" + o.code;
                    // Existing keys are skipped, so an officer is resolved at most once. A scene
                    // object that matches is adopted before a new one is created.
                    if (!heroes.ContainsKey(key)) heroes[key] = FindExisting(o) ?? Create(o, anchor);
                }
            }
        }

        /// <summary>
        /// Adopts a scene object whose FactionIdentity has the officer's faction and whose name
        /// contains the officer's name, ignoring case. Only the first such object that has a
        /// billboard body renderer is used. It returns null when none qualifies, and the caller
        /// then builds a fresh token.
        /// </summary>
        HeroVisual FindExisting(ArmyCommandStaffController.Officer o)
        {
            foreach (var f in FindObjectsByType<FactionIdentity>())
            {
                if (f == null || f.FactionId != o.faction) continue;
                if (!f.gameObject.name.Contains(o.name, System.StringComparison.OrdinalIgnoreCase)) continue;
                Renderer body = null, flag = null;
                GameObject label = null, flag3d = null;
                // Children are sorted by test order. A renderer with BillboardSpriteEffect is the
                // body even if it is thin, a renderer with local Y scale below 0.08 is taken as
                // the flag, and otherwise a TextMesh renderer is the label. If several children
                // match, the last one wins.
                foreach (var r in f.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    if (r.GetComponent<BillboardSpriteEffect>() != null) body = r;
                    else if (r.transform.localScale.y < 0.08f) flag = r;
                    else if (r.GetComponent<TextMesh>() != null) label = r.gameObject;
                }
                // This overrides the label from the loop above with the first TextMesh found,
                // inactive children included.
                foreach (var tm in f.GetComponentsInChildren<TextMesh>(true))
                    if (tm != null) { label = tm.gameObject; break; }
                // An object without a billboard body is passed over, and the search goes on to the
                // next candidate.
                if (body != null)
                {
                    var pick = body.GetComponent<BoxCollider>();
                    // It gets the same trigger picker as a token built by Create, so adopted and
                    // created officers are clicked the same way. The collider's unit size is in
                    // the body's local space and so scales with the sprite.
                    if (pick == null) pick = body.gameObject.AddComponent<BoxCollider>();
                    pick.name = "Officer Sprite Picker";
                    pick.center = Vector3.zero;
                    pick.size = new Vector3(1f, 1f, 0.18f);
                    pick.isTrigger = true;
                    var selectable = f.GetComponent<BattlefieldOfficerSelectable>();
                    if (selectable == null) selectable = f.gameObject.AddComponent<BattlefieldOfficerSelectable>();
                    selectable.Initialize(o.faction, o.code, o.name, o.role, flag);
                    // The radius depends on role: 12 for the role whose underlying value is 0, 8
                    // for Deputy, 10 for any other. Create uses the same mapping.
                    float aura = (int)o.role == 0 ? 12f : o.role == CommandStaffRole.Deputy ? 8f : 10f;
                    return new HeroVisual
                    {
                        faction = o.faction, officerCode = o.code, name = o.name, role = o.role,
                        root = f.gameObject, label = label, flag = flag3d, auraRadius = aura
                    };
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a token under one root at anchor plus the role offset. Its parts are a billboard
        /// quad body, a flat aura ring, a small flag cube and a TextMesh name label. Only the body
        /// has a collider.
        /// </summary>
        HeroVisual Create(ArmyCommandStaffController.Officer o, Vector3 anchor)
        {
            var root = new GameObject("Danh Tướng • " + o.name + " • " + FactionVisualRegistry.ShortName(o.faction));
            root.transform.position = anchor + RoleOffset(o.role);
            root.AddComponent<FactionIdentity>().SetFaction(o.faction);
            // The spec gives the sprite's texture path, size, centre height and atlas cell.
            var spriteSpec = ThreeKingdomsWorldSpriteCatalog.GetOfficer(o.faction, o.role);
            var body = GameObject.CreatePrimitive(PrimitiveType.Quad);
            body.name = "Tam Quốc Officer Sprite";
            body.transform.SetParent(root.transform, false);
            body.transform.localPosition = new Vector3(0f, spriteSpec.CenterHeight, 0f);
            body.transform.localScale = new Vector3(spriteSpec.Size.x, spriteSpec.Size.y, 1f);
            var quadCollider = body.GetComponent<Collider>(); if (quadCollider != null) Destroy(quadCollider);
            var bodyR = body.GetComponent<Renderer>();
            var bodyTexture = Resources.Load<Texture2D>(spriteSpec.ResourcePath);
            // The cell UV remap below is applied only when the spec's own texture loaded. The
            // shared atlas fallback is shown with the quad's plain 0..1 UVs.
            bool usingFactionCell = bodyTexture != null;
            if (bodyTexture == null) bodyTexture = Resources.Load<Texture2D>("Sprites/ThreeKingdoms/OfficerWorldAtlas");
            if (bodyR != null && bodyTexture != null)
            {
                var sprShader = Shader.Find("Sprites/Default");
                // If the sprite shader is missing, a copy of the quad's current material is used
                // instead.
                var mat = sprShader != null ? new Material(sprShader) : new Material(bodyR.material);
                mat.mainTexture = bodyTexture;
                // The texture scale and offset are reset, so only the mesh UVs choose which part
                // of the texture is shown.
                mat.mainTextureScale = Vector2.one;
                mat.mainTextureOffset = Vector2.zero;
                mat.color = Color.white;
                bodyR.material = mat;
                bodyR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                bodyR.receiveShadows = false;
                if (usingFactionCell) ApplyAtlasCellUv(body, spriteSpec.Uv);
            }
            // The primitive colliders are destroyed, so this trigger box on the body is the only
            // pick target on the token.
            body.AddComponent<BillboardSpriteEffect>().Initialize(0f, false, true);

            // Flat command ring on the ground.
            var aura = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            aura.name = "Vòng chỉ huy";
            aura.transform.SetParent(root.transform, false);
            aura.transform.localPosition = new Vector3(0f, 0.025f, 0f);
            float ring = (int)o.role == 0 ? 1.25f : 0.88f;
            // Unity's cylinder is 2 units tall, so a Y scale of 0.018 leaves a thin disc. For the
            // role-0 case the ring is 1.25 wide by 0.9 deep (1.25 × 0.72).
            aura.transform.localScale = new Vector3(ring, 0.018f, ring * 0.72f);
            var ar = aura.GetComponent<Renderer>();
            // The faction colour is blended 32% toward a gold tone, so the ring stands apart from
            // the plain faction-coloured flag.
            if (ar != null) ar.material.color = Color.Lerp(FactionVisualRegistry.ColorFor(o.faction), new Color(1f, .72f, .16f), .32f);
            var ac = aura.GetComponent<Collider>(); if (ac != null) Destroy(ac);

            // The sprite itself is the clickable officer token.
            var officerPicker = body.AddComponent<BoxCollider>();
            officerPicker.name = "Officer Sprite Picker";
            officerPicker.center = Vector3.zero;
            officerPicker.size = new Vector3(1f, 1f, 0.18f);
            officerPicker.isTrigger = true;
            var selectable = root.AddComponent<BattlefieldOfficerSelectable>();
            // Unlike the adopted path, the renderer passed here is the aura ring's.
            selectable.Initialize(o.faction, o.code, o.name, o.role, ar);

            // Small faction flag.
            var flag = GameObject.CreatePrimitive(PrimitiveType.Cube);
            flag.name = "Tướng Kỳ";
            flag.transform.SetParent(root.transform, false);
            flag.transform.localPosition = new Vector3(1.08f, 0.82f, 0.08f);
            flag.transform.localScale = new Vector3(0.78f, 0.42f, 0.06f);
            var fr = flag.GetComponent<Renderer>(); if (fr != null) fr.material.color = FactionVisualRegistry.ColorFor(o.faction);
            var fc = flag.GetComponent<Collider>(); if (fc != null) Destroy(fc);

            var tag = new GameObject("Tên • " + o.name);
            tag.transform.SetParent(root.transform, false);
            // The name sits a little higher for the role-0 officer, whose ring is also larger.
            tag.transform.localPosition = new Vector3(0f, (int)o.role == 0 ? 3.05f : 2.88f, 0f);
            var tm = tag.AddComponent<TextMesh>();
            tm.text = o.name;
            tm.characterSize = 0.18f;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.color = Color.white;

            float auraRadius = (int)o.role == 0 ? 12f : o.role == CommandStaffRole.Deputy ? 8f : 10f;
            return new HeroVisual { faction = o.faction, officerCode = o.code, name = o.name, role = o.role, root = root, label = tag, flag = flag, auraRadius = auraRadius };
        }

        /// <summary>
        /// When the selectable reports manual movement for this frame (called with 4.2), army
        /// following is skipped and only the label is turned. Entries whose root has been destroyed
        /// are skipped.
        /// </summary>
        void TickHero(HeroVisual h)
        {
            if (h.root == null) return;
            var selectable = h.root.GetComponent<BattlefieldOfficerSelectable>();
            if (selectable != null && selectable.TickManualMovement(4.2f))
            {
                if (h.label != null && Camera.main != null)
                    h.label.transform.rotation = Quaternion.LookRotation(h.label.transform.position - Camera.main.transform.position);
                return;
            }
            // Without a standing army controller the target is the hero's own position, so it
            // holds still.
            var army = StandingFactionArmyController.Instance != null
                ? StandingFactionArmyController.Instance.GetArmyPosition(h.faction)
                : h.root.transform.position;
            Vector3 target = army + RoleOffset(h.role);
            // This eases toward the target rather than snapping. At 60 fps each frame covers about
            // 0.0167 × 2.8 ≈ 4.7% of the remaining gap.
            h.root.transform.position = Vector3.Lerp(h.root.transform.position, target, Time.deltaTime * 2.8f);
            if (h.label != null && Camera.main != null)
                h.label.transform.rotation = Quaternion.LookRotation(h.label.transform.position - Camera.main.transform.position);
        }

        /// <summary>
        /// Gives local ground offsets from the army anchor, all behind it on -Z: Deputy to the
        /// left, Commander straight back, and any other role further right and back.
        /// </summary>
        static Vector3 RoleOffset(CommandStaffRole r)
        {
            switch (r)
            {
                case CommandStaffRole.Deputy: return new Vector3(-2.2f, 0f, -1.0f);
                case CommandStaffRole.Commander: return new Vector3(0f, 0f, -2.5f);
                default: return new Vector3(2.4f, 0f, -3.6f);
            }
        }

        static Color RoleColor(string faction, CommandStaffRole r)
        {
            var c = FactionVisualRegistry.ColorFor(faction);
            switch (r)
            {
                case CommandStaffRole.Deputy: return c;
                case CommandStaffRole.Commander: return Color.Lerp(c, Color.white, .22f);
                default: return Color.Lerp(c, Color.gray, .28f);
            }
        }


        /// <summary>
        /// Remaps each UV from 0..1 into the cell, shrunk by the inset on each side. For a cell at
        /// (0.25, 0.5) sized 0.25 × 0.25, UV (0,0) becomes (0.2525, 0.5025) and UV (1,1) becomes
        /// (0.4975, 0.7475).
        /// </summary>
        static void ApplyAtlasCellUv(GameObject quad, Rect cell)
        {
            var filter = quad != null ? quad.GetComponent<MeshFilter>() : null;
            if (filter == null || filter.mesh == null) return;
            // Reading MeshFilter.mesh gives this quad its own mesh instance, so the remap does not
            // change the shared built-in quad.
            var mesh = filter.mesh;
            var original = mesh.uv;
            if (original == null || original.Length == 0) return;
            // Remap the quad's UVs into the given atlas cell.  A tiny inset avoids bleeding into neighbours.
            const float inset = 0.0025f;
            var remapped = new Vector2[original.Length];
            for (int i = 0; i < original.Length; i++)
                remapped[i] = new Vector2(cell.xMin + inset + original[i].x * (cell.width - inset * 2f),
                                          cell.yMin + inset + original[i].y * (cell.height - inset * 2f));
            mesh.uv = remapped;
            mesh.name = "Officer Sprite Atlas Cell Mesh";
        }

        /// <summary>
        /// Returns the strongest multiplier from any same-faction hero whose radius covers the
        /// point, and never less than 1. A point 9 units from a role-0 hero (radius 12, ×1.16) and
        /// 5 from a Deputy (radius 8, ×1.10) gets 1.16. A point outside every radius gets 1.
        /// </summary>
        public float CommandAura(string faction, Vector3 point)
        {
            float mul = 1f;
            foreach (var h in heroes.Values)
            {
                if (h.faction != faction || h.root == null) continue;
                if (Vector3.Distance(point, h.root.transform.position) <= h.auraRadius)
                    mul = Mathf.Max(mul, (int)h.role == 0 ? 1.16f : h.role == CommandStaffRole.Deputy ? 1.10f : 1.08f);
            }
            return mul;
        }

        /// <summary>
        /// Looks up the root through the same composite key as Sync. It returns null for an unknown
        /// officer, and it also yields Unity-null once the root has been destroyed.
        /// </summary>
        public GameObject GetHeroObject(string faction, string officerCode)
        {
            HeroVisual hero;
            return heroes.TryGetValue(faction + "|" + officerCode, out hero) ? hero.root : null;
        }
    }
}

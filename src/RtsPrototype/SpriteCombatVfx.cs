/*
 * Builds camera-facing quad effects textured from a combat atlas cut into three columns and two
 * rows, and works out which texture and UV rectangle show a unit role's portrait. Create spawns a
 * free-standing effect that can expire, while AttachProjectile hides a projectile's own renderer
 * and parents a sprite quad to it. ConfigureRenderer gives each quad its own material, which is
 * handed to BillboardSpriteEffect; that component turns the quad toward the main camera every
 * frame and destroys the material along with itself. UnitPortraitBadge draws the resolved portrait
 * above living, selected units.
 */
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>Shared sprite-sheet effects for projectiles, impacts, and unit portraits.</summary>
    public static class SpriteCombatVfx
    {
        /// <summary>
        /// Loaded lazily by EnsureAtlas, which retries the load on each call while it is null; the
        /// effect methods do nothing while it stays null.
        /// </summary>
        private static Texture2D atlas;
        public static void Create(Vector3 position, CombatSpriteEffect effect, float size, float duration)
        {
            EnsureAtlas(); if (atlas == null) return;
            // The collider is removed so the quad stays purely visual. Only BattleCry effects
            // pulse in scale.
            GameObject quad=GameObject.CreatePrimitive(PrimitiveType.Quad); quad.name="Sprite VFX - "+effect; quad.transform.position=position; quad.transform.localScale=Vector3.one*size; Object.Destroy(quad.GetComponent<Collider>()); ConfigureRenderer(quad.GetComponent<Renderer>(),effect); BillboardSpriteEffect fx=quad.AddComponent<BillboardSpriteEffect>(); fx.Initialize(duration,effect==CombatSpriteEffect.BattleCry); fx.ownedMaterial=quad.GetComponent<Renderer>().sharedMaterial;
        }
        public static void AttachProjectile(GameObject projectile, CombatSpriteEffect effect)
        {
            EnsureAtlas(); if (atlas == null || projectile == null) return; Renderer old=projectile.GetComponent<Renderer>(); if(old!=null) old.enabled=false;
            // A duration of 0 means the sprite never expires on its own, so it lives exactly as
            // long as its parent projectile.
            GameObject quad=GameObject.CreatePrimitive(PrimitiveType.Quad); quad.name="Projectile Sprite"; quad.transform.SetParent(projectile.transform,false); quad.transform.localScale=new Vector3(1.35f,.72f,1f); Object.Destroy(quad.GetComponent<Collider>()); ConfigureRenderer(quad.GetComponent<Renderer>(),effect); BillboardSpriteEffect fx=quad.AddComponent<BillboardSpriteEffect>(); fx.Initialize(0,false); fx.ownedMaterial=quad.GetComponent<Renderer>().sharedMaterial;
        }
        public static Rect GetPortraitUv(RtsUnitRole role)
        {
            // Maps each role to a cell of a 3x3 portrait grid. Female and elite variants reuse
            // their base role's cell, and any unlisted role falls back to cell 1.
            int index=role==RtsUnitRole.Worker?0:role==RtsUnitRole.Swordsman?1:role==RtsUnitRole.FemaleSwordsman?1:role==RtsUnitRole.Archer?2:role==RtsUnitRole.FemaleArcher?2:role==RtsUnitRole.Cavalry?3:role==RtsUnitRole.Scout?4:role==RtsUnitRole.Healer?5:role==RtsUnitRole.Pikeman?6:role==RtsUnitRole.FemalePikeman?6:role==RtsUnitRole.Crossbowman?7:role==RtsUnitRole.Siege?8:role==RtsUnitRole.RoyalGuard?1:role==RtsUnitRole.IronJuggernaut?6:role==RtsUnitRole.LongbowRanger?2:role==RtsUnitRole.SteppeLancer?3:1;
            // Rows are flipped because UV space starts at the bottom left. For example,
            // Crossbowman is index 7, giving column 1 and row 2, which yields Rect(1/3, 0, 1/3,
            // 1/3).
            int x=index%3; int row=index/3; return new Rect(x/3f,(2-row)/3f,1f/3f,1f/3f);
        }
        public static Rect GetWorldUnitUv(RtsUnitRole role) { return GetPortraitUv(role); }
        public static Texture2D GetPortraitAtlas() { return Resources.Load<Texture2D>("Sprites/UnitPortraitAtlas"); }

        public static Texture2D GetSynchronizedUnitAtlas(RtsUnitRole role, out Rect uv)
        {
            // A female-palette portrait takes priority and is used as a whole texture. After that
            // comes the catalog's exact sprite, and last the shared portrait grid.
            Texture2D femalePortrait = RtsFemaleUnitPaletteV4.GetPortrait(role,
                RtsFemaleUnitPaletteV4.GetFaction(null));
            if (femalePortrait != null) { uv=new Rect(0f,0f,1f,1f); return femalePortrait; }
            ThreeKingdomsWorldSpriteCatalog.UnitSpriteSpec spec=ThreeKingdomsWorldSpriteCatalog.GetUnit(role);
            Texture2D exact=Resources.Load<Texture2D>(spec.ResourcePath);
            if (exact!=null) { uv=spec.Uv; return exact; }
            uv=GetPortraitUv(role); return GetPortraitAtlas();
        }
        public static Texture2D GetCombatAtlas() { EnsureAtlas(); return atlas; }
        public static Rect GetCombatUv(CombatSpriteEffect effect)
        {
            // Effects 0 to 2 use the top half of the atlas and the rest use the bottom half. For
            // example, index 4 is column 1, bottom, giving Rect(1/3, 0, 1/3, 0.5). This matches
            // the tiling set in ConfigureRenderer.
            int index=(int)effect; return new Rect((index%3)/3f,index/3==0?.5f:0f,1f/3f,.5f);
        }
        private static void EnsureAtlas() { if(atlas==null) atlas=Resources.Load<Texture2D>("Sprites/CombatVfxAtlas"); }
        private static void ConfigureRenderer(Renderer renderer, CombatSpriteEffect effect)
        {
            // If the Sprites/Default shader is not found, the renderer's existing material is
            // copied instead.
            Shader shader=Shader.Find("Sprites/Default"); Material material=shader!=null?new Material(shader):new Material(renderer.sharedMaterial);
            material.mainTexture=atlas; int index=(int)effect; int col=index%3; int row=index/3;
            material.mainTextureScale=new Vector2(1f/3f,.5f); material.mainTextureOffset=new Vector2(col/3f,row==0?.5f:0f); material.color=Color.white;
            renderer.material=material; renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows=false;
        }
    }

    public sealed class BillboardSpriteEffect : MonoBehaviour
    {
        private float destroyAt; private bool expand; private bool keepUpright; private Vector3 startingScale;
        internal Material ownedMaterial;
        private void OnDestroy() { if(ownedMaterial!=null) Destroy(ownedMaterial); }
        public void Initialize(float duration, bool expandOverTime)
        {
            Initialize(duration, expandOverTime, false);
        }
        /// <summary>
        /// A duration of 0 or less stores 0, which means the effect never expires. The starting
        /// scale is captured here, so the scale must be set before this call.
        /// </summary>
        public void Initialize(float duration, bool expandOverTime, bool upright)
        { destroyAt=duration>0?Time.time+duration:0; expand=expandOverTime; keepUpright=upright; startingScale=transform.localScale; }
        private void LateUpdate()
        {
            // Upright mode copies only the camera's yaw, so the sprite stays vertical instead of
            // tilting with the camera's pitch.
            Camera cam=Camera.main; if(cam!=null) transform.rotation=keepUpright?Quaternion.Euler(0,cam.transform.eulerAngles.y,0):cam.transform.rotation;
            // The scale swings between 1x and 1.35x its starting size, rising for one second and
            // falling for the next.
            if(expand) transform.localScale=startingScale*(1f+Mathf.PingPong(Time.time*.35f,.35f));
            if(destroyAt>0&&Time.time>=destroyAt) Destroy(gameObject);
        }
    }

    public sealed class UnitPortraitBadge : MonoBehaviour
    {
        private RtsUnit unit; private Texture2D atlas;
        /// <summary>
        /// The returned UV is discarded. The atlas is kept only so OnGUI can skip units with no
        /// art, and the role is read once here.
        /// </summary>
        private void Awake() { unit=GetComponent<RtsUnit>(); Rect uvUnused; atlas=SpriteCombatVfx.GetSynchronizedUnitAtlas(unit!=null?unit.Role:default(RtsUnitRole),out uvUnused); }
        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            if (unit==null||atlas==null||!unit.IsAlive||!unit.IsSelected||Camera.main==null) return;
            // The badge is placed 2.2 units above the unit. A z of 0 or less means the point is
            // behind the camera.
            Vector3 screen=Camera.main.WorldToScreenPoint(transform.position+Vector3.up*2.2f); if(screen.z<=0) return;
            // GUI coordinates start at the top left, so the screen y value is flipped.
            Rect rect=new Rect(screen.x-15f,Screen.height-screen.y-15f,30f,30f);
            GUI.color=new Color(.05f,.07f,.09f,.92f); GUI.DrawTexture(new Rect(rect.x-2,rect.y-2,34,34),Texture2D.whiteTexture); GUI.color=Color.white;
            // The texture is resolved again on every OnGUI call, which reloads resources each
            // time.
            Rect uv; Texture2D synchronizedAtlas=SpriteCombatVfx.GetSynchronizedUnitAtlas(unit.Role,out uv);
            if(synchronizedAtlas!=null) GUI.DrawTextureWithTexCoords(rect,synchronizedAtlas,uv);
        }
    }
}

/*
 * Builds a capital's surroundings at runtime out of Unity primitives: battlefield ground, resource
 * nodes, roads and markers, walls and ramparts, and functional buildings. It also decides how
 * navigation is rebuilt when the active region changes. Pieces placed around each capital are
 * mirrored on the x axis by a ±1 direction, so the player's side faces +x and the enemy's faces
 * −x. Purely visual pieces have their colliders destroyed, so they never block units or raycasts.
 * Pieces with gameplay roles go through CreateCapitalFacility, CreateFortressBuilding or
 * CreateResourceNode, which attach the components the game logic reads.
 */
using UnityEngine;
using UnityEngine.AI;
namespace RtsPrototype
{
    public sealed partial class RtsBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Adds ground for the active capital region as two objects: a hidden cube that gives
        /// physical footing, and a textured plane with no collider that only draws. It returns
        /// without changes when there is no passage controller, when the region is not a capital,
        /// or when the expansion already exists.
        /// </summary>
        private void ExpandActiveCapitalBattlefieldV462()
        {
            RtsMultiMapPassageController V47Passage = RtsMultiMapPassageController.Instance; if (V47Passage == null) return;
            // The two fixed ids are matched exactly and case-sensitively, while any
            // "capital_slot_" prefix is matched ignoring case.
            string V47Id = V47Passage.ActiveRegionId; if (V47Id != "capital_player" && V47Id != "capital_enemy" && !V47Id.StartsWith("capital_slot_", System.StringComparison.OrdinalIgnoreCase)) return;
            // The object name is the duplicate guard, so it must match the name set below
            // character for character, or every call would stack another ground.
            Vector3 V47Center = V47Passage.ActiveCenter; if (GameObject.Find("V46.2 Capital Battlefield Expansion") != null) return;
            // Despite its name, the value is a full width, because the half size is doubled: a
            // HalfSizeFor of 512 gives a 1024 by 1024 field. The 1024 fallback applies when the
            // multi-map instance is missing.
            float V47Half = RtsGrandBattleMultiMapV58.Instance != null ? RtsGrandBattleMultiMapV58.Instance.HalfSizeFor(V47Id) * 2f : 1024f;
            GameObject V47Ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            V47Ground.name = "V46.2 Capital Battlefield Expansion";
            // The cube is one unit tall, so centering it 0.55 below the region center puts its top
            // face 0.05 below. Its renderer is turned off, so it only supplies collision.
            V47Ground.transform.position = V47Center + new Vector3(0f, -0.55f, 0f);
            V47Ground.transform.localScale = new Vector3(V47Half, 1f, V47Half);
            Renderer V47Renderer = V47Ground.GetComponent<Renderer>(); if (V47Renderer != null) V47Renderer.enabled = false;
            GameObject V47GrandVisibleGround = GameObject.CreatePrimitive(PrimitiveType.Plane);
            V47GrandVisibleGround.name = "MultiMap Battlefield Visual Ground • " + V47Id;
            // At −0.035 the visible plane sits just above the hidden cube's top face at −0.05,
            // which keeps the two surfaces from fighting over the same depth.
            V47GrandVisibleGround.transform.position = V47Center + new Vector3(0f, -0.035f, 0f);
            // A Unity plane primitive measures 10 by 10 units at scale 1, so dividing by 10
            // matches the cube's width: 1024 becomes a scale of 102.4.
            V47GrandVisibleGround.transform.localScale = new Vector3(V47Half / 10f, 1f, V47Half / 10f);
            // The collider is removed so that only the hidden cube answers physics and raycasts on
            // this ground.
            Collider V47GrandCollider = V47GrandVisibleGround.GetComponent<Collider>(); if (V47GrandCollider != null) Destroy(V47GrandCollider);
            Renderer V47GrandVisibleRenderer = V47GrandVisibleGround.GetComponent<Renderer>(); if (V47GrandVisibleRenderer != null)
            {
                Texture V47GrandTexture = Resources.Load<Texture>("RTS/Ground/RtsGround"); if (V47GrandTexture == null) V47GrandTexture = Resources.Load<Texture>("RtsGround");
                // Shader fallback runs URP Lit, then Standard, then the plane's existing shader,
                // so the ground still draws under either pipeline.
                Shader V47GrandShader = Shader.Find("Universal Render Pipeline/Lit"); if (V47GrandShader == null) V47GrandShader = Shader.Find("Standard"); if (V47GrandShader == null && V47GrandVisibleRenderer.sharedMaterial != null) V47GrandShader = V47GrandVisibleRenderer.sharedMaterial.shader;
                // Renderer.material hands back a per-renderer material instance, which is used
                // only when no shader could be found at all.
                Material V47GrandMaterial = V47GrandShader != null ? new Material(V47GrandShader) : V47GrandVisibleRenderer.material;
                if (V47GrandTexture != null)
                {
                    // The wrap mode is set on the loaded texture asset itself, so it changes every
                    // other material that shares that texture.
                    V47GrandTexture.wrapMode = TextureWrapMode.Repeat;
                    // _BaseMap is the URP texture slot, and mainTexture covers the Standard
                    // shader, so either pipeline picks up the texture.
                    if (V47GrandMaterial.HasProperty("_BaseMap")) V47GrandMaterial.SetTexture("_BaseMap", V47GrandTexture);
                    V47GrandMaterial.mainTexture = V47GrandTexture;
                    // Tiling scales with field width but never drops below 4 repeats: 1024/96
                    // gives about 10.7, and any width under 384 clamps to 4.
                    float V47GrandTile = Mathf.Max(4f, V47Half / 96f);
                    V47GrandMaterial.mainTextureScale = new Vector2(V47GrandTile, V47GrandTile);
                }
                // With a texture the tint is white, so the texture shows unchanged. Without one,
                // the flat green tint stands in for it in both the URP and Standard color slots.
                Color V47GrandTint = new Color(0.34f, 0.43f, 0.16f, 1f); if (V47GrandMaterial.HasProperty("_BaseColor")) V47GrandMaterial.SetColor("_BaseColor", V47GrandTexture != null ? Color.white : V47GrandTint); V47GrandMaterial.color = V47GrandTexture != null ? Color.white : V47GrandTint; V47GrandVisibleRenderer.sharedMaterial = V47GrandMaterial;
                V47GrandVisibleRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; V47GrandVisibleRenderer.receiveShadows = false;
            }
            Debug.Log("[RealMultiMap V61] " + V47Id + " runtime physical battlefield=" + V47Half.ToString("0") + "x" + V47Half.ToString("0") + " around " + V47Center);
        }
        /// <summary>
        /// Scatters resource nodes around the active region center, or around the player capital
        /// when no passage controller exists.
        /// </summary>
        private void CreateMultiMapLocalResourceClusters()
        {
            Vector3 V47Center = RtsMultiMapPassageController.Instance != null ? RtsMultiMapPassageController.Instance.ActiveCenter : ThreeKingdomsMapController.PlayerCapitalCenter;
            // Only the two exact capital ids get the wide layout, so "capital_slot_" regions fall
            // back to the small one, unlike the battlefield check above.
            bool V47MultiMap = RtsMultiMapPassageController.Instance != null && (RtsMultiMapPassageController.Instance.ActiveRegionId == "capital_player" || RtsMultiMapPassageController.Instance.ActiveRegionId == "capital_enemy");
            // The wide layout has 18 offsets reaching out to about 160 units. The small layout has
            // 9 offsets within about 14 units.
            Vector3[] V47Offsets = V47MultiMap ? new[] { new Vector3(-35f,0f,-28f), new Vector3(38f,0f,-24f), new Vector3(0f,0f,44f), new Vector3(-72f,0f,18f), new Vector3(76f,0f,22f), new Vector3(-48f,0f,72f), new Vector3(54f,0f,78f), new Vector3(-108f,0f,-62f), new Vector3(112f,0f,-58f), new Vector3(-132f,0f,48f), new Vector3(136f,0f,52f), new Vector3(-82f,0f,126f), new Vector3(86f,0f,132f), new Vector3(-154f,0f,-126f), new Vector3(158f,0f,-118f), new Vector3(-24f,0f,-148f), new Vector3(28f,0f,154f), new Vector3(148f,0f,8f) } : new[] { new Vector3(-13f,0f,-9f), new Vector3(13f,0f,-8f), new Vector3(2f,0f,14f), new Vector3(-14f,0f,5f), new Vector3(14f,0f,5f), new Vector3(-8f,0f,14f), new Vector3(-14f,0f,-1f), new Vector3(14f,0f,-1f), new Vector3(8f,0f,14f) };
            for (int V47I = 0; V47I < V47Offsets.Length; V47I++)
            {
                // The index modulo 3 is cast to the enum, so types repeat in a cycle of three
                // along the offset list.
                ResourceType V47Type = (ResourceType)(V47I % 3);
                // Multiplication and modulo bind before addition. In the wide layout i=5 gives
                // 2200+1*350=2550. In the small layout the amount follows i%3 just like the type,
                // so each type always gets the same amount there: 900, 1100 or 1300.
                int V47Amount = V47MultiMap ? 2200 + V47I % 4 * 350 : 900 + V47I % 3 * 200;
                PrimitiveType V47Shape = V47Type == ResourceType.Wood ? PrimitiveType.Cylinder : V47Type == ResourceType.Food ? PrimitiveType.Sphere : PrimitiveType.Cube;
                Vector3 V47Scale = V47Type == ResourceType.Wood ? new Vector3(2.6f,1.7f,2.6f) : V47Type == ResourceType.Food ? new Vector3(2.6f,1.5f,2.6f) : new Vector3(2.8f,2f,2.8f);
                Color V47Color = V47Type == ResourceType.Wood ? new Color(0.13f,0.39f,0.12f) : V47Type == ResourceType.Food ? new Color(0.64f,0.25f,0.38f) : new Color(0.88f,0.62f,0.10f);
                // The vertical lift differs per type, so each primitive shape rests near ground
                // level at its own scale.
                float V47Y = V47Type == ResourceType.Gold ? 1.00f : V47Type == ResourceType.Wood ? 1.45f : 0.80f;
                Vector3 V47Position = V47Center + V47Offsets[V47I] + Vector3.up * V47Y;
                // The node name carries a 1-based index, so the nodes stay distinguishable in the
                // hierarchy.
                CreateResourceNode(V47Type, "MultiMap V46.2 • " + V47Type + " " + (V47I + 1), V47Position, V47Shape, V47Scale, V47Amount, V47Color);
            }
            Debug.Log("[MultiMap Economy V46.2] resource field created around " + V47Center + " • nodes=" + V47Offsets.Length + " • capital=" + V47MultiMap);
        }
        /// <summary>
        /// The player outskirts extend toward +x and the enemy outskirts toward −x.
        /// </summary>
        private void CreateCapitalOutskirts()
        {
            CreateCapitalOutskirt(RtsTeam.Player, ThreeKingdomsMapController.PlayerCapitalCenter,true);
            CreateCapitalOutskirt(RtsTeam.Enemy, ThreeKingdomsMapController.EnemyCapitalCenter,false);
        }
        private void CreateCapitalOutskirt(RtsTeam team, Vector3 capital, bool towardEast)
        {
            float direction=towardEast?1f:-1f;
            string side=team==RtsTeam.Player?"Player":"Enemy";
            // The gate distance grows with world size but is at least 13. A WorldSide of 400 gives
            // 30, and anything under about 173 clamps to 13.
            float offset=Mathf.Max(13f,ThreeKingdomsMapController.WorldSide*0.075f);
            Vector3 gate=capital+new Vector3(direction*offset,0f,0f);
            Vector3 roadStart=gate+new Vector3(direction*10f,0f,0f);
            // The hamlet sits 18 beyond the gate toward −z, and the waystation sits 20 beyond it
            // toward +z. Both are mirrored by direction, so the enemy copy faces west.
            Vector3 hamlet=gate+new Vector3(direction*18f,0f,-8f);
            Vector3 waystation=gate+new Vector3(direction*20f,0f,8f);
            CreateCapitalRoad(side+" • Quan Đạo Ngoại Thành",roadStart+new Vector3(direction*5f,0.055f,0f),new Vector3(22f,0.08f,2.8f));
            CreateOutskirtSign(side+" • Thành Môn Ngoại Quách",gate+new Vector3(direction*5f,0.05f,-4.7f),new Vector3(7f,0.06f,2.2f));
            CreateCapitalFacility(team,RtsBuildingType.House,hamlet,new Vector3(3.0f,2.0f,3.0f),side+" • Lý Ấp Dân Cư");
            CreateCapitalFacility(team,RtsBuildingType.House,hamlet+new Vector3(0f,0f,5f),new Vector3(2.8f,1.9f,2.8f),side+" • Nông Hộ");
            CreateCapitalFacility(team,RtsBuildingType.Market,waystation,new Vector3(3.4f,2.1f,3.2f),side+" • Dịch Trạm Quan Đạo");
            // The two watch towers flank the road 8 units past the gate, at +7 and −7 on z.
            CreateCapitalFacility(team,RtsBuildingType.WatchTower,gate+new Vector3(direction*8f,0f,7f),new Vector3(2.2f,3.8f,2.2f),side+" • Hầu Đài Bắc");
            CreateCapitalFacility(team,RtsBuildingType.WatchTower,gate+new Vector3(direction*8f,0f,-7f),new Vector3(2.2f,3.8f,2.2f),side+" • Hầu Đài Nam");
            // Outskirt nodes hold smaller fixed amounts than the multi-map fields. The y in each
            // offset lifts its shape above the ground.
            ResourceNode outFood=CreateResourceNode(ResourceType.Food,side+" • Ngoại Thành Điền Trang",hamlet+new Vector3(direction*5f,0.8f,-1f),PrimitiveType.Sphere,new Vector3(2.6f,1.5f,2.6f),760,new Color(0.64f,0.25f,0.38f));
            ResourceNode outWood=CreateResourceNode(ResourceType.Wood,side+" • Ngoại Thành Lâm Trường",waystation+new Vector3(direction*5f,1.45f,1f),PrimitiveType.Cylinder,new Vector3(2.5f,1.55f,2.5f),920,new Color(0.13f,0.39f,0.12f));
            ResourceNode outGold=CreateResourceNode(ResourceType.Gold,side+" • Ngoại Thành Tiểu Khoáng",roadStart+new Vector3(direction*11f,1f,-11f),PrimitiveType.Cube,new Vector3(2.8f,1.9f,2.8f),620,new Color(0.88f,0.62f,0.10f));
            // Each created node is tagged with the outskirt marker component, and any null result
            // is skipped.
            if(outFood!=null)outFood.gameObject.AddComponent<RtsCanonicalCapitalOutskirtResourceV148>();if(outWood!=null)outWood.gameObject.AddComponent<RtsCanonicalCapitalOutskirtResourceV148>();if(outGold!=null)outGold.gameObject.AddComponent<RtsCanonicalCapitalOutskirtResourceV148>();
        }
        /// <summary>
        /// Flat, collider-free disc that marks the outer gate area on the ground.
        /// </summary>
        private static void CreateOutskirtSign(string name,Vector3 position,Vector3 scale)
        {
            GameObject sign=GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            sign.name=name;
            sign.transform.position=position;
            sign.transform.localScale=scale;
            Renderer renderer=sign.GetComponent<Renderer>();
            // Renderer.material gives this sign its own material instance, so the color change
            // does not touch the shared default material.
            if(renderer!=null)renderer.material.color=new Color(0.36f,0.27f,0.17f,0.65f);
            Collider collider=sign.GetComponent<Collider>();
            if(collider!=null)Object.Destroy(collider);
        }
        /// <summary>
        /// Builds the walled-town buildings for both capitals, with the main gate on +x for the
        /// player and −x for the enemy.
        /// </summary>
        private void CreateCapitalInteriorDistricts()
        {
            CreateCapitalInteriorDistrict(RtsTeam.Player,ThreeKingdomsMapController.PlayerCapitalCenter,true);
            CreateCapitalInteriorDistrict(RtsTeam.Enemy,ThreeKingdomsMapController.EnemyCapitalCenter,false);
        }
        private void CreateCapitalInteriorDistrict(RtsTeam team, Vector3 center, bool gateEast)
        {
            string side=team==RtsTeam.Player?"Player":"Enemy";
            float gateDirection=gateEast?1f:-1f;
            // The avenue is 17 long and centered 8.5 toward the gate, so it runs from the capital
            // center out to 17 units.
            CreateCapitalRoad(side+" • Chu Tước Đại Đạo",center+new Vector3(gateDirection*8.5f,0.055f,0f),new Vector3(17f,0.08f,7.5f));
            // Buildings form a mirrored grid around the center. Offsets with −gateDirection land
            // on the side away from the gate, and each offset is pushed outward by
            // ExpandCapitalOffsetV74.
            CreateCapitalFacility(team,RtsBuildingType.RecruitmentHall,center+ExpandCapitalOffsetV74(new Vector3(-gateDirection*8f,0f,9f)),new Vector3(4.4f,2.6f,4.0f),side+" • Chiêu Hiền Quán");
            CreateCapitalFacility(team,RtsBuildingType.Barracks,center+ExpandCapitalOffsetV74(new Vector3(gateDirection*8f,0f,9f)),new Vector3(4.8f,2.4f,4.0f),side+" • Bộ Binh Doanh");
            CreateCapitalFacility(team,RtsBuildingType.Stable,center+ExpandCapitalOffsetV74(new Vector3(gateDirection*8f,0f,-9f)),new Vector3(4.8f,2.3f,4.0f),side+" • Kỵ Binh Doanh");
            CreateCapitalFacility(team,RtsBuildingType.Granary,center+ExpandCapitalOffsetV74(new Vector3(-gateDirection*8f,0f,-9f)),new Vector3(4.2f,2.5f,3.8f),side+" • Thái Thương Kho Lương");
            CreateCapitalFacility(team,RtsBuildingType.Market,center+ExpandCapitalOffsetV74(new Vector3(-gateDirection*13f,0f,3.4f)),new Vector3(3.3f,2.0f,3f),side+" • Đông Tây Thị");
            CreateCapitalFacility(team,RtsBuildingType.HouseholdOffice,center+ExpandCapitalOffsetV74(new Vector3(-gateDirection*13f,0f,-3.4f)),new Vector3(3.2f,2.1f,3f),side+" • Hộ Tào");
            // The x offset is zero, so only z expands: 13.5 becomes 21.5.
            CreateCapitalFacility(team,RtsBuildingType.Armory,center+ExpandCapitalOffsetV74(new Vector3(0f,0f,13.5f)),new Vector3(3.2f,2.2f,2.6f),side+" • Vũ Khố");
            CreateCapitalFacility(team,RtsBuildingType.Temple,center+ExpandCapitalOffsetV74(new Vector3(0f,0f,-13.5f)),new Vector3(3.2f,2.2f,2.6f),side+" • Học Phủ");
            CreateCapitalFacility(team,RtsBuildingType.House,center+ExpandCapitalOffsetV74(new Vector3(-gateDirection*13f,0f,11.5f)),new Vector3(2.8f,1.9f,2.8f),side+" • Dân Cư Bắc");
            CreateCapitalFacility(team,RtsBuildingType.House,center+ExpandCapitalOffsetV74(new Vector3(-gateDirection*13f,0f,-11.5f)),new Vector3(2.8f,1.9f,2.8f),side+" • Dân Cư Nam");
            // The training ground is not passed through the expansion, so it stays at its raw
            // offset of 12 toward the gate and 11 toward −z.
            CreateCapitalRoad(side+" • Giáo Trường",center+new Vector3(gateDirection*12f,0.06f,-11f),new Vector3(6.5f,0.08f,5.5f));
        }
        /// <summary>
        /// Pushes every axis whose value lies outside ±0.01 a further 8 units away from zero and
        /// keeps its sign. For example, (−8,0,9) becomes (−16,0,17) and (0,0,−13.5) becomes
        /// (0,0,−21.5); y is never changed.
        /// </summary>
        private static Vector3 ExpandCapitalOffsetV74(Vector3 offset)
        {
            if(Mathf.Abs(offset.x)>0.01f)offset.x+=Mathf.Sign(offset.x)*8f;
            if(Mathf.Abs(offset.z)>0.01f)offset.z+=Mathf.Sign(offset.z)*8f;
            return offset;
        }
        /// <summary>
        /// Treats position as a ground point and raises the unit-sized cube by half its height, so
        /// the building's base rests on that point.
        /// </summary>
        private RtsBuilding CreateCapitalFacility(RtsTeam team,RtsBuildingType type,Vector3 position,Vector3 scale,string name)
        {
            GameObject facility=GameObject.CreatePrimitive(PrimitiveType.Cube);
            facility.name=name;
            facility.transform.position=position+Vector3.up*(scale.y*0.5f);
            facility.transform.localScale=scale;
            Renderer renderer=facility.GetComponent<Renderer>();
            if(renderer!=null)renderer.material.color=GetBuildingColor(type,team);
            RtsBuilding building=facility.AddComponent<RtsBuilding>();
            // Only player buildings receive the economy reference; enemy buildings get null. The
            // sprite visual is attached after Initialize.
            building.Initialize(type,team,team==RtsTeam.Player?economy:null,this,false);BuildingWorldSpriteVisual.TryAttach(facility,type,team);
            return building;
        }
        /// <summary>
        /// Flat road slab with no collider, so units walk over it as if it were ground.
        /// </summary>
        private static void CreateCapitalRoad(string name,Vector3 position,Vector3 scale)
        {
            GameObject road=GameObject.CreatePrimitive(PrimitiveType.Cube);
            road.name=name;
            road.transform.position=position;
            road.transform.localScale=scale;
            Renderer renderer=road.GetComponent<Renderer>();
            if(renderer!=null)renderer.material.color=new Color(0.46f,0.35f,0.23f);
            Collider collider=road.GetComponent<Collider>();
            if(collider!=null)Object.Destroy(collider);
        }
        /// <summary>
        /// Lays a rotated causeway slab from a gate point, wallHalf+2 out on the team's side, to
        /// the exit point, and flanks it with two ramparts.
        /// </summary>
        private static void CreateCapitalCauseway(string name,Vector3 capital,Vector3 exit,RtsTeam team,float wallHalf)
        {
            Vector3 gate=capital+new Vector3(team==RtsTeam.Player?wallHalf+2f:-(wallHalf+2f),0f,0f);
            // The height difference is zeroed, so the slab and its heading stay horizontal even
            // when the exit sits at a different height.
            Vector3 delta=exit-gate;delta.y=0f;
            // The length is at least 5, so a very short gap still gets a visible slab.
            float length=Mathf.Max(5f,delta.magnitude);
            GameObject road=GameObject.CreatePrimitive(PrimitiveType.Cube);
            road.name=name+" • Thành Môn Quan Đạo";
            road.transform.position=(gate+exit)*0.5f+new Vector3(0f,0.06f,0f);
            road.transform.rotation=Quaternion.LookRotation(delta.normalized,Vector3.up);
            road.transform.localScale=new Vector3(5.2f,0.10f,length);
            Renderer renderer=road.GetComponent<Renderer>();
            if(renderer!=null)renderer.material.color=new Color(0.43f,0.32f,0.20f);
            Collider collider=road.GetComponent<Collider>();
            if(collider!=null)Object.Destroy(collider);
            // The cross product of up and the road direction gives a horizontal perpendicular; for
            // a road heading +z it points to +x.
            Vector3 side=Vector3.Cross(Vector3.up,delta.normalized);
            for(int sign=-1;sign<=1;sign+=2)
            {
                GameObject rampart=GameObject.CreatePrimitive(PrimitiveType.Cube);
                rampart.name=name+" • Ngoại Thành Đê "+(sign<0?"Bắc":"Nam");
                // Each rampart sits 7.3 to one side of the road's midpoint and is raised 0.45,
                // half its 0.9 height. It runs 4 units longer than the road.
                rampart.transform.position=(gate+exit)*0.5f+side*sign*7.3f+Vector3.up*0.45f;
                rampart.transform.rotation=road.transform.rotation;
                rampart.transform.localScale=new Vector3(8.5f,0.9f,length+4f);
                Renderer w=rampart.GetComponent<Renderer>();if(w!=null)w.material.color=new Color(0.30f,0.34f,0.23f);
                Collider c=rampart.GetComponent<Collider>();if(c!=null)Object.Destroy(c);
            }
        }
        /// <summary>
        /// Unlike CreateCapitalFacility, this uses position as the cube's center with no
        /// half-height lift, applies a yaw rotation, and attaches no sprite visual.
        /// </summary>
        private RtsBuilding CreateFortressBuilding(RtsTeam team, RtsBuildingType type, Vector3 position, Vector3 scale, float yaw, string name)
        {
            GameObject facility=GameObject.CreatePrimitive(PrimitiveType.Cube);
            facility.name=name;
            facility.transform.position=position;
            facility.transform.localScale=scale;
            facility.transform.rotation=Quaternion.Euler(0f,yaw,0f);
            Renderer renderer=facility.GetComponent<Renderer>();
            if(renderer!=null)renderer.material.color=GetBuildingColor(type,team);
            RtsBuilding building=facility.AddComponent<RtsBuilding>();
            building.Initialize(type,team,team==RtsTeam.Player?economy:null,this,false);
            return building;
        }
        /// <summary>
        /// Colored ground slab for a fortress yard, raised 0.025 above the center and without a
        /// collider.
        /// </summary>
        private static void CreateFortressCourtyard(string name,Vector3 center,Vector3 scale,Color color)
        {
            GameObject yard=GameObject.CreatePrimitive(PrimitiveType.Cube);yard.name=name;yard.transform.position=center+new Vector3(0f,0.025f,0f);yard.transform.localScale=scale;Renderer r=yard.GetComponent<Renderer>();if(r!=null)r.material.color=color;Collider c=yard.GetComponent<Collider>();if(c!=null)Object.Destroy(c);
        }
        /// <summary>
        /// Amounts come from the "standard_fortress" rule, with fixed fallbacks when no rule is
        /// found. The enemy offsets are the player offsets negated, so both layouts are
        /// point-mirrored about their capitals.
        /// </summary>
        private void CreateFortressResources()
        {
            FortressStartRuleDataRecord rule=ThreeKingdomsGameData.GetFortressStartRule("standard_fortress");
            int foodAmount=rule!=null?rule.internalFood:420;
            int woodAmount=rule!=null?rule.internalWood:480;
            int goldAmount=rule!=null?rule.internalGold:300;
            Vector3 playerCenter=ThreeKingdomsMapController.PlayerCapitalCenter;
            CreateResourceNode(ResourceType.Food,"Player Fortress Granary Fields",playerCenter+new Vector3(-1.8f,0.8f,6.2f),PrimitiveType.Sphere,new Vector3(1.7f,1.15f,1.7f),foodAmount,new Color(0.62f,0.20f,0.38f));
            CreateResourceNode(ResourceType.Wood,"Player Fortress Timber Yard",playerCenter+new Vector3(1.8f,1.2f,-6.2f),PrimitiveType.Cylinder,new Vector3(1.7f,1.2f,1.7f),woodAmount,new Color(0.15f,0.38f,0.12f));
            CreateResourceNode(ResourceType.Gold,"Player Fortress Treasury Mine",playerCenter+new Vector3(-5.5f,0.9f,0f),PrimitiveType.Cube,new Vector3(1.9f,1.5f,1.9f),goldAmount,new Color(0.9f,0.65f,0.08f));
            Vector3 enemyCenter=ThreeKingdomsMapController.EnemyCapitalCenter;
            CreateResourceNode(ResourceType.Food,"Enemy Fortress Granary Fields",enemyCenter+new Vector3(1.8f,0.8f,-6.2f),PrimitiveType.Sphere,new Vector3(1.7f,1.15f,1.7f),foodAmount,new Color(0.62f,0.20f,0.38f));
            CreateResourceNode(ResourceType.Wood,"Enemy Fortress Timber Yard",enemyCenter+new Vector3(-1.8f,1.2f,6.2f),PrimitiveType.Cylinder,new Vector3(1.7f,1.2f,1.7f),woodAmount,new Color(0.15f,0.38f,0.12f));
            CreateResourceNode(ResourceType.Gold,"Enemy Fortress Treasury Mine",enemyCenter+new Vector3(5.5f,0.9f,0f),PrimitiveType.Cube,new Vector3(1.9f,1.5f,1.9f),goldAmount,new Color(0.9f,0.65f,0.08f));
        }
        /// <summary>
        /// Contested nodes sit at fixed world coordinates around the origin, not relative to either
        /// capital, and share the "standard_fortress" rule for their amounts.
        /// </summary>
        private void CreateContestedResourceFields()
        {
            FortressStartRuleDataRecord rule=ThreeKingdomsGameData.GetFortressStartRule("standard_fortress");
            int foodAmount=rule!=null?rule.contestedFood:1700;
            int woodAmount=rule!=null?rule.contestedWood:1900;
            int goldAmount=rule!=null?rule.contestedGold:1500;
            CreateResourceNode(ResourceType.Food,"CONTESTED • Central Farmland",new Vector3(-10f,0.8f,-8f),PrimitiveType.Sphere,new Vector3(3.2f,1.8f,3.2f),foodAmount,new Color(0.66f,0.24f,0.42f));
            CreateResourceNode(ResourceType.Wood,"CONTESTED • Imperial Timber",new Vector3(12f,1.5f,8f),PrimitiveType.Cylinder,new Vector3(3.0f,1.9f,3.0f),woodAmount,new Color(0.13f,0.42f,0.12f));
            CreateResourceNode(ResourceType.Gold,"CONTESTED • Central Iron-Gold Mine",new Vector3(0f,1.2f,22f),PrimitiveType.Cube,new Vector3(4f,2.5f,4f),goldAmount,new Color(0.95f,0.68f,0.08f));
            CreateContestedMarker("Trung Nguyên • Vùng Tranh Chấp",new Vector3(0f,0.04f,0f));
        }
        /// <summary>
        /// Thin, collider-free disc 8 units wide that marks the contested center on the ground.
        /// </summary>
        private static void CreateContestedMarker(string name,Vector3 position)
        {
            GameObject marker=GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            marker.name=name;
            marker.transform.position=position;
            marker.transform.localScale=new Vector3(8f,0.025f,8f);
            Renderer renderer=marker.GetComponent<Renderer>();
            if(renderer!=null)renderer.material.color=new Color(0.45f,0.31f,0.16f,0.55f);
            Collider collider=marker.GetComponent<Collider>();
            if(collider!=null)Object.Destroy(collider);
        }
        /// <summary>
        /// The 14×8×14 cube is raised by 4, half its height, so its base sits at the enemy capital
        /// center. It is initialized with no economy and true as its last argument.
        /// </summary>
        private RtsBuilding CreateEnemyStronghold()
        {
            GameObject stronghold=GameObject.CreatePrimitive(PrimitiveType.Cube);
            stronghold.name="Enemy Stronghold";
            stronghold.transform.position=ThreeKingdomsMapController.EnemyCapitalCenter+Vector3.up*4f;
            stronghold.transform.localScale=new Vector3(14f,8f,14f);
            stronghold.GetComponent<Renderer>().material.color=new Color(0.42f,0.08f,0.06f);
            RtsBuilding building=stronghold.AddComponent<RtsBuilding>();
            building.Initialize(RtsBuildingType.Stronghold,RtsTeam.Enemy,null,this,true);
            return building;
        }
        /// <summary>
        /// Removes any existing runtime NavMesh first, even when the rebuild is then skipped, so
        /// the old region's mesh never lingers.
        /// </summary>
        public void RebuildNavigationForRegion()
        {
            if(navMeshInstance.valid)navMeshInstance.Remove();
            // In multi-map mode, a configured sector NavMesh takes over navigation, so this path
            // only logs and leaves the mesh building to it.
            if(RtsMatchSetup.IsMultiMapMode&&RtsGrandBattleSectorNavMeshV59.Instance!=null&&RtsGrandBattleSectorNavMeshV59.Instance.Configured)
            {
                // The null-conditional access logs an empty region id when no passage controller
                // exists, instead of throwing.
                Debug.Log("[Nav V116] legacy V46 rebuild skipped • chunk authority="+(RtsMultiMapPassageController.Instance?.ActiveRegionId)+" • chunks="+RtsGrandBattleSectorNavMeshV59.Instance.LoadedSectorCount);
                return;
            }
            // Otherwise the whole runtime NavMesh is built again for the current scene.
            BuildRuntimeNavMesh();
        }
    }
}

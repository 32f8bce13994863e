/*
 * Holds the chosen map size preset in static state, derives world size, camera limits and capital
 * positions from it, and reads or saves it through PlayerPrefs. A legacy IMGUI panel, toggled with
 * F9, lets the player switch presets, but it draws only when a PlayerPrefs flag is nonzero and the
 * gameplay UI gate is visible. ThreeKingdomsTerrainBuilder places rivers, bridges, mountains,
 * passes and forests with positions scaled to a given side length around the origin.
 * ThreeKingdomsSpriteTheme maps building types to themed resource keys and falls back to
 * WorldSpriteLibrary when a themed sprite does not load.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class ThreeKingdomsMapController : MonoBehaviour
    {
        public static ThreeKingdomsMapController Instance { get; private set; }
        public static RtsMapSizePreset SelectedPreset { get; private set; } = RtsMapSizePreset.Large4x;
        /// <summary>
        /// Large4x gives 320, Standard 160, and any other preset 96; 320 squared is four times 160
        /// squared, matching the x4 area.
        /// </summary>
        public static float WorldSide { get { return SelectedPreset == RtsMapSizePreset.Large4x ? 320f : SelectedPreset == RtsMapSizePreset.Standard ? 160f : 96f; } }
        /// <summary>
        /// At 320 this is 150.4, just inside the half-side of 160.
        /// </summary>
        public static float CameraHalfLimit { get { return WorldSide * 0.47f; } }
        public static Vector3 WorldCenter { get { return Vector3.zero; } }
        /// <summary>
        /// Capitals sit on the diagonal at 0.34 of the side; at 320 the offset is 108.8, so the
        /// player is at (-108.8, 0, -108.8) and the enemy is mirrored.
        /// </summary>
        public static Vector3 PlayerCapitalCenter { get { float off = WorldSide * 0.34f; return new Vector3(-off,0,-off); } }
        public static Vector3 EnemyCapitalCenter { get { float off = WorldSide * 0.34f; return new Vector3(off,0,off); } }
        /// <summary>
        /// The exit offset is at least 18: at 96 the 0.09 factor gives 8.64, so 18 is used; at 320
        /// it gives 28.8. The enemy exit goes the opposite way along x.
        /// </summary>
        public static Vector3 PlayerCapitalExit { get { return PlayerCapitalCenter + new Vector3(Mathf.Max(18f, WorldSide*0.09f),0,0); } }
        public static Vector3 EnemyCapitalExit { get { return EnemyCapitalCenter - new Vector3(Mathf.Max(18f, WorldSide*0.09f),0,0); } }

        private void Awake() { Instance = this; }
        /// <summary>
        /// Flips the flag that OnGUI checks; the panel starts shown.
        /// </summary>
        private void Update() { if (Input.GetKeyDown(KeyCode.F9)) panel = !panel; }

        public static void ApplySavedPreset()
        {
            // Falls back to Large4x when the key is absent; the clamp makes any stored value below
            // 0 or above 2 become 0 or 2 before the cast.
            SelectedPreset = (RtsMapSizePreset)Mathf.Clamp(PlayerPrefs.GetInt("RTS.MapSizePreset", (int)RtsMapSizePreset.Large4x), 0, 2);
        }
        /// <summary>
        /// With persist false the preset changes only in memory for the current session.
        /// </summary>
        public static void SetPreset(RtsMapSizePreset preset, bool persist = true)
        {
            SelectedPreset = preset;
            if (persist)
            {
                PlayerPrefs.SetInt("RTS.MapSizePreset", (int)preset);
                PlayerPrefs.Save();
            }
        }
        private void Choose(RtsMapSizePreset preset)
        {
            SetPreset(preset);
            // Logs the new size and notes that it takes full effect only when a new match starts.
            GameEventLog.Instance?.Add("Kích thước map: " + Label(preset) + " • áp dụng đầy đủ khi vào trận mới.");
        }
        /// <summary>
        /// Any preset other than Standard or Small gets the x4 label.
        /// </summary>
        public static string Label(RtsMapSizePreset p) { return p == RtsMapSizePreset.Standard ? "MAP CHUẨN" : p == RtsMapSizePreset.Small ? "MAP NHỎ" : "ĐẠI BẢN ĐỒ x4"; }
        private bool panel = true;
        private void OnGUI()
        {
            // The flag defaults to 0, so the panel stays hidden unless the flag has been set to a
            // nonzero value.
            if (PlayerPrefs.GetInt("RTS.LegacyMapControllerEnabled", 0) == 0) return;
            if (!RtsGameplayUiGate.Visible) return;
            if (!panel) return;
            // Anchored 245 px from the right edge with a width of 225, which leaves a 20 px
            // margin.
            Rect r = new Rect(Screen.width - 245, 90, 225, 166); GUI.Box(r, "BẢN ĐỒ TAM QUỐC • F9");
            GUI.Label(new Rect(r.x+12,r.y+28,200,20), "Hiện tại: " + Label(SelectedPreset));
            if (GUI.Button(new Rect(r.x+12,r.y+54,61,32), "NHỎ")) Choose(RtsMapSizePreset.Small);
            if (GUI.Button(new Rect(r.x+81,r.y+54,61,32), "CHUẨN")) Choose(RtsMapSizePreset.Standard);
            if (GUI.Button(new Rect(r.x+150,r.y+54,61,32), "x4")) Choose(RtsMapSizePreset.Large4x);
            GUI.Label(new Rect(r.x+12,r.y+92,200,58), "Nhỏ 96×96 • Chuẩn 160×160\nx4 = diện tích gấp 4 map chuẩn\nNúi/sông thay đổi theo quy mô.");
        }
    }

    public static class ThreeKingdomsTerrainBuilder
    {
        public static void Build(float side)
        {
            Transform root = new GameObject("Tam Quốc • Sơn Hà").transform;
            float half = side * 0.5f;
            // River widths have floors of 7 and 4; at side 96 the main river would be 4.32 wide,
            // so it is 7.
            CreateRiver(root, "Đại Giang", new Vector3(0,0.035f,side*0.08f), new Vector3(side*0.94f,0.035f,Mathf.Max(7f,side*0.045f)), 8f);
            CreateRiver(root, "Chi Lưu Tây", new Vector3(-side*0.19f,0.04f,-side*0.12f), new Vector3(side*0.36f,0.03f,Mathf.Max(4f,side*0.025f)), -34f);
            // Bridges sit on the main river's z line, and their depth is the river width plus 3,
            // with a floor of 9; at 96 the river is 7 and the bridge is 9.
            CreateBridge(root, new Vector3(-side*0.03f,0.1f,side*0.08f), new Vector3(9,0.16f,Mathf.Max(9f,side*0.045f+3f)), 0f);
            CreateBridge(root, new Vector3(side*0.27f,0.1f,side*0.08f), new Vector3(9,0.16f,Mathf.Max(9f,side*0.045f+3f)), 0f);
            CreateMountainChain(root, "Tây Sơn", new Vector3(-half*0.72f,0,0), side*0.28f, 9, 11f);
            CreateMountainChain(root, "Bắc Lĩnh", new Vector3(side*0.08f,0,half*0.72f), side*0.32f, 10, 37f);
            // Of the three presets, only the 320 side reaches 200, so only the largest map gets
            // this third chain.
            if (side >= 200) CreateMountainChain(root, "Đông Nam Sơn Mạch", new Vector3(half*0.65f,0,-half*0.58f), side*0.24f, 8, -22f);
            CreatePass(root, "Hổ Lao Quan", new Vector3(-side*0.12f,0.2f,side*0.29f));
            // This pass is placed at the same x and z as the second bridge.
            CreatePass(root, "Hán Thủy Độ", new Vector3(side*0.27f,0.2f,side*0.08f));
            CreateForestGrove(root, "Tây Lâm", new Vector3(-side*0.22f,0,-side*0.02f), side*0.09f, 14);
            CreateForestGrove(root, "Đông Lâm", new Vector3(side*0.22f,0,side*0.02f), side*0.09f, 14);
        }
        private static void CreateRiver(Transform root, string name, Vector3 pos, Vector3 scale, float yaw)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube); g.name = name; g.transform.SetParent(root); g.transform.position = pos; g.transform.localScale = scale; g.transform.rotation = Quaternion.Euler(0,yaw,0);
            // Rivers lose their collider, but bridges and passes keep the default cube collider.
            Collider c = g.GetComponent<Collider>(); if (c != null) Object.Destroy(c); g.GetComponent<Renderer>().material.color = new Color(0.08f,0.34f,0.55f,0.92f);
        }
        private static void CreateBridge(Transform root, Vector3 pos, Vector3 scale, float yaw)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube); g.name="Cầu Gỗ"; g.transform.SetParent(root); g.transform.position=pos; g.transform.localScale=scale; g.transform.rotation=Quaternion.Euler(0,yaw,0); g.GetComponent<Renderer>().material.color=new Color(0.36f,0.2f,0.09f);
        }
        private static void CreateMountainChain(Transform root, string name, Vector3 center, float length, int count, float yaw)
        {
            Transform parent = new GameObject(name).transform; parent.SetParent(root);
            Vector3 dir = Quaternion.Euler(0,yaw,0)*Vector3.right;
            for (int i=0;i<count;i++)
            {
                // Spaces t evenly from -0.5 to 0.5, so the chain is centred on its center and
                // spans its full length; a single peak sits at the centre.
                float t = count<=1?0:i/(float)(count-1)-0.5f;
                Vector3 pos = center + dir*(t*length);
                // Heights cycle through 5.5, 7.2 and 8.9. A unit sphere scaled to 0.68h tall has a
                // half-height of 0.34h, so the lift puts its base on the ground.
                float h = 5.5f + (i%3)*1.7f;
                GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere); g.name = name + " " + (i+1); g.transform.SetParent(parent); g.transform.position = pos + new Vector3(0,h*0.34f,0); g.transform.localScale = new Vector3(h,h*0.68f,h); g.GetComponent<Renderer>().material.color = new Color(0.30f,0.34f,0.25f);
            }
        }
        private static void CreateForestGrove(Transform root, string name, Vector3 center, float radius, int count)
        {
            Transform parent = new GameObject(name).transform; parent.SetParent(root);
            for (int i=0;i<count;i++)
            {
                // Successive trees turn by about 2.4 radians, which spreads them around the
                // centre. The radius fraction cycles through seven steps from 0.25 to 1.0 of the
                // grove radius.
                float a = i*2.399963f; float r = radius*(0.25f+0.75f*(i%7/6f));
                Vector3 pos = center + new Vector3(Mathf.Cos(a)*r,0,Mathf.Sin(a)*r);
                // Sprite keys cycle Tree1 to Tree6, and sizes step from 4.8 to 6.45.
                EnvironmentSpriteVisual.Create("Tree" + ((i%6)+1), pos, 4.8f + (i%4)*0.55f, parent);
            }
        }
        private static void CreatePass(Transform root, string name, Vector3 pos)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube); g.name=name; g.transform.SetParent(root); g.transform.position=pos; g.transform.localScale=new Vector3(6,0.45f,4); g.GetComponent<Renderer>().material.color=new Color(0.44f,0.33f,0.2f);
        }
    }

    public static class ThreeKingdomsSpriteTheme
    {
        /// <summary>
        /// A building type without an entry uses its enum name in the fallback path.
        /// </summary>
        private static readonly Dictionary<RtsBuildingType,string> buildingKeys = new Dictionary<RtsBuildingType,string> {
            { RtsBuildingType.TownCenter, "capital_palace" }, { RtsBuildingType.Stronghold, "great_camp" },
            { RtsBuildingType.Barracks, "infantry_camp" }, { RtsBuildingType.Stable, "cavalry_camp" },
            { RtsBuildingType.Market, "market_street" }, { RtsBuildingType.Blacksmith, "forge" },
            { RtsBuildingType.Granary, "granary" }, { RtsBuildingType.LumberCamp, "timber_yard" },
            { RtsBuildingType.MiningCamp, "mine" }, { RtsBuildingType.Temple, "academy" },
            { RtsBuildingType.SiegeWorkshop, "siege_workshop" }, { RtsBuildingType.RecruitmentHall, "recruitment_hall" },
            { RtsBuildingType.HouseholdOffice, "household_office" }, { RtsBuildingType.Armory, "armory" },
            { RtsBuildingType.WatchTower, "watch_tower" }, { RtsBuildingType.Gate, "city_gate" },
            { RtsBuildingType.Wall, "city_wall" }, { RtsBuildingType.House, "civil_house" },
            { RtsBuildingType.Farm, "farm" }, { RtsBuildingType.Wonder, "imperial_wonder" }
        };
        public static Sprite LoadBuilding(RtsBuildingType type)
        {
            // The themed sprite is tried first; if it is not mapped or fails to load, the generic
            // path is built from the enum name.
            string key; if (buildingKeys.TryGetValue(type,out key)) { Sprite themed = Resources.Load<Sprite>("Sprites/ThreeKingdoms/Buildings/" + key); if (themed != null) return themed; }
            return WorldSpriteLibrary.Load("Sprites/Buildings/" + type.ToString(), 64f);
        }
        public static Sprite LoadEnvironment(string key)
        {
            Sprite themed = Resources.Load<Sprite>("Sprites/ThreeKingdoms/Environment/" + key);
            // Uses the same fallback order as LoadBuilding, but with the caller's key used for
            // both paths.
            return themed != null ? themed : WorldSpriteLibrary.Load("Sprites/Environment/" + key, 64f);
        }
        /// <summary>
        /// Returns the mapped key, or the enum name when the type has no entry.
        /// </summary>
        public static string BuildingAssetKey(RtsBuildingType type) { string k; return buildingKeys.TryGetValue(type,out k) ? k : type.ToString(); }
    }
}

/*
 * Maps each UiIconId to a texture or sprite under a Resources folder, and builds IMGUI content,
 * tints, overlays and a hover tooltip around those icons. Texture first checks a per-id cache;
 * otherwise it builds the path from the fixed root plus RelativePath, loads it through Resources
 * and stores the result. HasIcon, TryGetTexture, Content, ContentWithText and AuditAllIcons all go
 * through Texture, so any of them fills the cache. The cache and the Warned set are shared static
 * state, and ClearCache resets both. The drawing helpers change GUI.color (the tooltip also
 * changes GUI.depth and GUI.matrix) and restore the old values, so they belong inside an OnGUI
 * pass.
 */
using UnityEngine;

namespace RtsPrototype
{
    public static class RtsUiIconRegistry
    {
        /// <summary>
        /// Read in this class only by MergeContract, which embeds it in its summary string.
        /// </summary>
        public const string RegistryVersion = "V47";

        /// <summary>
        /// Prefix for every Resources path built here. SemanticPath, the audit log and
        /// MergeContract repeat it, so changing it moves all icon lookups at once.
        /// </summary>
        private const string Root = "UI/Icons/";

        /// <summary>
        /// A cached texture is returned only when the stored entry is non-null. Unity's overloaded
        /// null check also treats a destroyed texture as null, so such an entry falls through and
        /// is loaded again.
        /// </summary>
        public static Texture2D Texture(UiIconId id)
        {
            if (Textures.TryGetValue(id,out var cached) && cached!=null)
            {
                return cached;
            }

            // Example: AttackMove gives "UI/Icons/Commands/AttackMove", a path relative to a
            // Resources folder and without a file extension.
            string path=Root+RelativePath(id);

            var loaded=Resources.Load<Texture2D>(path);

            // Warned.Add returns false for an id already in the set, so each missing id warns once
            // until ClearCache. The set is shared with Sprite, so a warning from either method
            // silences the other for the same id.
            if (loaded==null && Warned.Add(id))
            {
                Debug.LogWarning($"[UI ICON] Missing: {id} @ {path}");
            }

            // A null result is stored too. Because the lookup above ignores null entries, a
            // missing icon is retried with a Resources.Load on every call, which also lets a
            // texture that appears later be picked up.
            Textures[id]=loaded;

            return loaded;
        }

        /// <summary>
        /// Goes through Texture, so even a pure existence check loads the asset and fills the
        /// cache.
        /// </summary>
        public static bool HasIcon(UiIconId id)
        {
            return Texture(id)!=null;
        }

        public static bool TryGetTexture(UiIconId id,out Texture2D texture)
        {
            texture=Texture(id);

            return texture!=null;
        }

        /// <summary>
        /// Counts every id requested so far, including those stored with a null texture, so it is
        /// not the number of icons actually found.
        /// </summary>
        public static int CachedIconCount => Textures.Count;

        /// <summary>
        /// Clearing Warned as well means missing icons warn again on their next request.
        /// </summary>
        public static void ClearCache()
        {
            Textures.Clear();
            Warned.Clear();
        }

        /// <summary>
        /// Requests each enum value in turn, which fills the cache and emits the one-time warning
        /// for each missing icon, then logs a summary and returns the missing count (zero when
        /// every icon loaded).
        /// </summary>
        public static int AuditAllIcons(bool logOk=false)
        {
            int missing=0;
            int total=0;

            foreach (UiIconId id in System.Enum.GetValues(typeof(UiIconId)))
            {
                total++;

                // Missing icons are already warned inside Texture; found ones are logged only when
                // logOk is true.
                if (Texture(id)==null)
                {
                    missing++;
                }
                else if (logOk)
                {
                    Debug.Log($"[UI ICON] OK: {id} @ {Root}{RelativePath(id)}");
                }
            }

            Debug.Log($"[UI ICON] Audit complete: total={total} missing={missing}");

            return missing;
        }

        /// <summary>
        /// Unlike Texture, this loads through Resources on every call with no cache, and it asks
        /// for a Sprite at the same path, so it returns null unless that asset can be loaded as a
        /// Sprite.
        /// </summary>
        public static Sprite Sprite(UiIconId id)
        {
            string path=Root+RelativePath(id);

            var loaded=Resources.Load<Sprite>(path);

            if (loaded==null && Warned.Add(id))
            {
                Debug.LogWarning($"[UI ICON] Missing: {id} @ {path}");
            }

            return loaded;
        }

        /// <summary>
        /// Returns image-only content when the texture loads and text-only content when it doesn't,
        /// so callers always get something to draw; the tooltip is kept in both cases.
        /// </summary>
        public static GUIContent Content(UiIconId id,string tooltip,string fallbackText="")
        {
            var texture=Texture(id);
            var safeTooltip=NormalizeTooltip(id,tooltip);
            // A blank fallback is replaced by the label derived from the enum name; for example,
            // HoldPosition shows "Hold Position" when its icon is missing.
            var safeFallbackText=string.IsNullOrWhiteSpace(fallbackText)
                ? FallbackLabel(id)
                : fallbackText;

            return texture!=null
                ? new GUIContent(texture,safeTooltip)
                : new GUIContent(safeFallbackText,safeTooltip);
        }

        /// <summary>
        /// Text is always shown here, and the texture is added beside it only when it loaded. Blank
        /// text and a blank tooltip both become the derived label.
        /// </summary>
        public static GUIContent ContentWithText(UiIconId id,string shortText,string tooltip)
        {
            var texture=Texture(id);
            var safeText=string.IsNullOrWhiteSpace(shortText)?FallbackLabel(id):shortText;
            var safeTooltip=NormalizeTooltip(id,tooltip);

            return texture!=null?new GUIContent(safeText,texture,safeTooltip):new GUIContent(safeText,safeTooltip);
        }

        /// <summary>
        /// A blank action becomes a fixed default label. A non-blank hotkey is trimmed and appended
        /// after a bullet separator; otherwise only the trimmed action is returned.
        /// </summary>
        public static string Tooltip(string action,string hotkey="")
        {
            var safeAction=string.IsNullOrWhiteSpace(action)?"Lệnh UI":action.Trim();

            if (!string.IsNullOrWhiteSpace(hotkey))
            {
                return $"{safeAction} • Phím tắt: {hotkey.Trim()}";
            }

            return safeAction;
        }

        /// <summary>
        /// Trims a given tooltip. A null, empty or whitespace tooltip becomes the spaced enum name,
        /// so every icon still has hover text.
        /// </summary>
        private static string NormalizeTooltip(UiIconId id,string tooltip)
        {
            if (!string.IsNullOrWhiteSpace(tooltip))
            {
                return tooltip.Trim();
            }

            return FallbackLabel(id);
        }

        /// <summary>
        /// Splits a PascalCase enum name into words by inserting a space before an uppercase letter
        /// that follows a lowercase letter or a digit. Example: "SelectSameType" becomes "Select
        /// Same Type". A run of capitals stays joined, because an uppercase letter after another
        /// uppercase letter gets no space.
        /// </summary>
        private static string FallbackLabel(UiIconId id)
        {
            var raw=id.ToString();
            // The extra capacity of 8 is only an initial size; the list grows if more spaces are
            // needed.
            var chars=new System.Collections.Generic.List<char>(raw.Length+8);

            for (int i=0;i<raw.Length;i++)
            {
                var c=raw[i];

                // The i>0 check keeps a space off the front and guards the raw[i-1] read.
                if (i>0 && char.IsUpper(c) && (char.IsLower(raw[i-1]) || char.IsDigit(raw[i-1])))
                {
                    chars.Add(' ');
                }

                chars.Add(c);
            }

            return new string(chars.ToArray());
        }

        /// <summary>
        /// Returns a multiplicative colour for drawing an icon in a given state. Any state without
        /// a case, Normal among them, gets white, which leaves the icon unchanged. Disabled,
        /// Cooldown and Unavailable also lower alpha below 1, so the icon fades as well as darkens.
        /// </summary>
        public static Color StateTint(RtsUiVisualState state)
        {
            switch (state)
            {
                case RtsUiVisualState.Hover:
                    return new Color(1.00f,0.98f,0.92f,1f);
                case RtsUiVisualState.Pressed:
                    return new Color(0.82f,0.82f,0.82f,1f);
                case RtsUiVisualState.Selected:
                    return new Color(1.00f,0.88f,0.48f,1f);
                case RtsUiVisualState.Disabled:
                    return new Color(0.52f,0.52f,0.52f,0.72f);
                case RtsUiVisualState.Cooldown:
                    return new Color(0.45f,0.55f,0.72f,0.72f);
                case RtsUiVisualState.Unavailable:
                    return new Color(0.42f,0.42f,0.42f,0.62f);
                case RtsUiVisualState.Warning:
                    return new Color(1.00f,0.72f,0.35f,1f);
                case RtsUiVisualState.Critical:
                    return new Color(1.00f,0.42f,0.38f,1f);
                default:
                    return Color.white;
            }
        }


        /// <summary>
        /// Returns the translucent fill that DrawStateOverlay puts over a control. The default is
        /// fully transparent, so an unlisted state adds nothing. Alphas stay between 0.08 and 0.25
        /// so the icon beneath remains visible.
        /// </summary>
        public static Color StateOverlayColor(RtsUiVisualState state)
        {
            switch (state)
            {
                case RtsUiVisualState.Hover:
                    return new Color(1.00f,0.92f,0.62f,0.08f);
                case RtsUiVisualState.Pressed:
                    return new Color(0.00f,0.00f,0.00f,0.14f);
                case RtsUiVisualState.Selected:
                    return new Color(1.00f,0.72f,0.18f,0.14f);
                case RtsUiVisualState.Disabled:
                    return new Color(0.00f,0.00f,0.00f,0.18f);
                case RtsUiVisualState.Cooldown:
                    return new Color(0.18f,0.38f,0.78f,0.18f);
                case RtsUiVisualState.Unavailable:
                    return new Color(0.00f,0.00f,0.00f,0.25f);
                case RtsUiVisualState.Warning:
                    return new Color(1.00f,0.45f,0.08f,0.16f);
                case RtsUiVisualState.Critical:
                    return new Color(1.00f,0.12f,0.08f,0.22f);
                default:
                    return new Color(0.00f,0.00f,0.00f,0.00f);
            }
        }

        /// <summary>
        /// Normal returns early and skips a draw that would be invisible under the transparent
        /// default anyway.
        /// </summary>
        public static void DrawStateOverlay(Rect rect,RtsUiVisualState state)
        {
            if (state==RtsUiVisualState.Normal)
            {
                return;
            }

            // GUI.color tints every later GUI draw, so it is saved and restored to keep the
            // overlay colour out of the caller's controls.
            var previous=GUI.color;
            GUI.color=StateOverlayColor(state);
            // Stretching the built-in white texture gives a solid block whose colour comes
            // entirely from GUI.color; the true argument turns on alpha blending.
            GUI.DrawTexture(rect,Texture2D.whiteTexture,ScaleMode.StretchToFill,true);
            GUI.color=previous;
        }

        /// <summary>
        /// Draws a frame texture chosen by the building flag, then, when selected, a 2-pixel border
        /// inside the rect in the Selected tint. The frame is loaded through Resources on every
        /// call rather than through the icon cache, and a missing frame is skipped without a
        /// warning.
        /// </summary>
        public static void DrawPortraitFrame(Rect rect,bool building,bool selected=false)
        {
            var frame=Resources.Load<Texture2D>(building?"UI/Frames/BuildingPortraitFrame":"UI/Frames/UnitPortraitFrame");
            if (frame!=null)
            {
                GUI.DrawTexture(rect,frame,ScaleMode.StretchToFill,true);
            }

            if (selected)
            {
                var prev=GUI.color;
                GUI.color=StateTint(RtsUiVisualState.Selected);
                // The four strips are top, bottom, left and right, each inside rect so the border
                // never extends past it; the corners are covered twice.
                GUI.DrawTexture(new Rect(rect.x,rect.y,rect.width,2f),Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(rect.x,rect.yMax-2f,rect.width,2f),Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(rect.x,rect.y,2f,rect.height),Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(rect.xMax-2f,rect.y,2f,rect.height),Texture2D.whiteTexture);
                GUI.color=prev;
            }
        }

        /// <summary>
        /// Returns the same path Texture and Sprite load from, without loading anything, so it
        /// suits logging or checking where assets are placed.
        /// </summary>
        public static string SemanticPath(UiIconId id)
        {
            return Root+RelativePath(id);
        }

        /// <summary>
        /// Produces one line of the form "UI_ICON_REGISTRY=V47; ROOT=UI/Icons/; IDS=n", where n is
        /// the number of enum values.
        /// </summary>
        public static string MergeContract()
        {
            return $"UI_ICON_REGISTRY={RegistryVersion}; ROOT={Root}; IDS={System.Enum.GetValues(typeof(UiIconId)).Length}";
        }

        /// <summary>
        /// Maps each id to a folder and asset name under Root. Any id without a case falls to the
        /// default and loads System/Information, so it shows that icon instead of being reported
        /// missing.
        /// </summary>
        private static string RelativePath(UiIconId id)
        {
            switch (id)
            {
                // Commands
                case UiIconId.Move: return "Commands/Move";
                case UiIconId.Attack: return "Commands/Attack";
                case UiIconId.AttackMove: return "Commands/AttackMove";
                case UiIconId.Stop: return "Commands/Stop";
                case UiIconId.HoldPosition: return "Commands/HoldPosition";
                case UiIconId.Patrol: return "Commands/Patrol";
                case UiIconId.Guard: return "Commands/Guard";
                case UiIconId.Follow: return "Commands/Follow";
                case UiIconId.SelectAll: return "Commands/SelectAll";
                case UiIconId.SelectSameType: return "Commands/SelectSameType";
                case UiIconId.Formation: return "Commands/Formation";
                case UiIconId.SpreadFormation: return "Commands/SpreadFormation";
                case UiIconId.Retreat: return "Commands/Retreat";
                case UiIconId.Return: return "Commands/Return";
                case UiIconId.Capture: return "Commands/Capture";
                case UiIconId.Occupy: return "Commands/Occupy";
                case UiIconId.Plunder: return "Commands/Plunder";
                case UiIconId.RallyPoint: return "Commands/RallyPoint";
                case UiIconId.Ability: return "Commands/Ability";
                case UiIconId.ControlGroupActive: return "Commands/ControlGroupActive";
                case UiIconId.ControlGroupEmpty: return "Commands/ControlGroupEmpty";

                // Units
                case UiIconId.Health: return "Units/Health";
                case UiIconId.Defense: return "Units/Defense";
                case UiIconId.Armor: return "Units/Armor";
                case UiIconId.Range: return "Units/Range";
                case UiIconId.Speed: return "Units/Speed";
                case UiIconId.Level: return "Units/Level";
                case UiIconId.Experience: return "Units/Experience";
                case UiIconId.Commander: return "Units/Commander";
                case UiIconId.Army: return "Units/Army";
                case UiIconId.Population: return "Units/Population";
                // From here through WorkerCount, each id points at an asset that another id also
                // uses, some in the Map, System and Resources folders, so these ids need no files
                // of their own.
                case UiIconId.AttackSpeed: return "Units/Speed";
                case UiIconId.Morale: return "Units/Commander";
                case UiIconId.Cargo: return "Units/LoadUnit";
                case UiIconId.Position: return "Map/PingMap";
                case UiIconId.Threat: return "System/Warning";
                case UiIconId.ResourceAmount: return "Resources/Stone";
                case UiIconId.WorkerCount: return "Units/Population";
                case UiIconId.LoadUnit: return "Units/LoadUnit";
                case UiIconId.UnloadUnit: return "Units/UnloadUnit";
                case UiIconId.Embark: return "Units/Embark";
                case UiIconId.Disembark: return "Units/Disembark";
                case UiIconId.Heal: return "Units/Heal";
                case UiIconId.Repair: return "Units/Repair";
                case UiIconId.Worker: return "Units/Worker";
                case UiIconId.Promote: return "Units/Promote";
                case UiIconId.Loyalty: return "Units/Loyalty";

                // Buildings
                case UiIconId.Build: return "Buildings/Build";
                case UiIconId.Demolish: return "Buildings/Demolish";
                case UiIconId.Upgrade: return "Buildings/Upgrade";
                case UiIconId.TrainUnit: return "Buildings/TrainUnit";
                case UiIconId.CancelTraining: return "Buildings/CancelTraining";
                case UiIconId.SetRallyPoint: return "Buildings/SetRallyPoint";
                case UiIconId.CaptureBuilding: return "Buildings/CaptureBuilding";
                case UiIconId.Garrison: return "Buildings/Garrison";
                case UiIconId.Recruit: return "Buildings/Recruit";

                case UiIconId.TownCenter: return "Buildings/TownCenter";
                case UiIconId.Barracks: return "Buildings/Barracks";
                case UiIconId.Stable: return "Buildings/Stable";
                case UiIconId.Market: return "Buildings/Market";
                case UiIconId.Farm: return "Buildings/Farm";
                case UiIconId.House: return "Buildings/House";
                case UiIconId.WatchTower: return "Buildings/WatchTower";
                case UiIconId.Blacksmith: return "Buildings/Blacksmith";
                case UiIconId.Stronghold: return "Buildings/Stronghold";
                case UiIconId.RecruitmentHall: return "Buildings/RecruitmentHall";
                case UiIconId.HouseholdOffice: return "Buildings/HouseholdOffice";
                case UiIconId.Granary: return "Buildings/Granary";
                case UiIconId.LumberCamp: return "Buildings/LumberCamp";
                case UiIconId.MiningCamp: return "Buildings/MiningCamp";
                case UiIconId.Temple: return "Buildings/Temple";
                case UiIconId.SiegeWorkshop: return "Buildings/SiegeWorkshop";
                case UiIconId.Gate: return "Buildings/Gate";
                case UiIconId.Wall: return "Buildings/Wall";
                case UiIconId.Wonder: return "Buildings/Wonder";
                case UiIconId.Armory: return "Buildings/Armory";
                case UiIconId.Cooperative: return "Buildings/Cooperative";
                case UiIconId.AgriculturalExtensionCenter: return "Buildings/AgriculturalExtensionCenter";
                case UiIconId.Harbor: return "Buildings/Harbor";

                // Resources
                case UiIconId.Gold: return "Resources/Gold";
                case UiIconId.Silver: return "Resources/Silver";
                case UiIconId.Iron: return "Resources/Iron";
                case UiIconId.Tin: return "Resources/Tin";
                case UiIconId.Stone: return "Resources/Stone";
                case UiIconId.Wood: return "Resources/Wood";
                case UiIconId.Food: return "Resources/Food";
                case UiIconId.Herbs: return "Resources/Herbs";
                case UiIconId.Resource: return "Resources/Resource";

                // Map
                case UiIconId.WorldMap: return "Map/WorldMap";
                case UiIconId.LocalMap: return "Map/LocalMap";
                case UiIconId.Capital: return "Map/Capital";
                case UiIconId.City: return "Map/City";
                case UiIconId.Camp: return "Map/Camp";
                case UiIconId.NeutralCamp: return "Map/NeutralCamp";
                case UiIconId.FriendlyCamp: return "Map/FriendlyCamp";
                case UiIconId.EnemyCamp: return "Map/EnemyCamp";
                case UiIconId.Passage: return "Map/Passage";
                case UiIconId.MountainPass: return "Map/MountainPass";
                case UiIconId.CentralRegion: return "Map/CentralRegion";
                case UiIconId.River: return "Map/River";
                case UiIconId.Sea: return "Map/Sea";
                case UiIconId.PlayerArmy: return "Map/PlayerArmy";
                case UiIconId.FriendlyArmy: return "Map/FriendlyArmy";
                case UiIconId.EnemyArmy: return "Map/EnemyArmy";
                case UiIconId.NeutralArmy: return "Map/NeutralArmy";
                case UiIconId.Objective: return "Map/Objective";
                case UiIconId.Captured: return "Map/Captured";
                case UiIconId.Contested: return "Map/Contested";
                case UiIconId.UnderAttack: return "Map/UnderAttack";
                case UiIconId.Map: return "Map/Map";
                case UiIconId.Minimap: return "Map/Minimap";
                case UiIconId.ZoomIn: return "Map/ZoomIn";
                case UiIconId.ZoomOut: return "Map/ZoomOut";
                case UiIconId.CenterCamera: return "Map/CenterCamera";
                case UiIconId.FollowUnit: return "Map/FollowUnit";
                case UiIconId.HomeCapital: return "Map/HomeCapital";
                case UiIconId.PingMap: return "Map/PingMap";
                case UiIconId.ObjectiveMarker: return "Map/ObjectiveMarker";
                case UiIconId.Explored: return "Map/Explored";

                // Naval
                case UiIconId.MoveBoat: return "Naval/MoveBoat";
                case UiIconId.FishingBoat: return "Naval/FishingBoat";
                case UiIconId.TouristBoat: return "Naval/TouristBoat";
                case UiIconId.TransportBoat: return "Naval/TransportBoat";
                case UiIconId.Warship: return "Naval/Warship";
                case UiIconId.LoadPassengers: return "Naval/LoadPassengers";
                case UiIconId.UnloadPassengers: return "Naval/UnloadPassengers";
                case UiIconId.Fishing: return "Naval/Fishing";
                case UiIconId.WaterRally: return "Naval/WaterRally";
                case UiIconId.ReturnToHarbor: return "Naval/ReturnToHarbor";

                // System
                case UiIconId.Settings: return "System/Settings";
                case UiIconId.Save: return "System/Save";
                case UiIconId.Load: return "System/Load";
                case UiIconId.MainMenu: return "System/MainMenu";
                case UiIconId.Resume: return "System/Resume";
                case UiIconId.Surrender: return "System/Surrender";
                case UiIconId.ExitGame: return "System/ExitGame";
                case UiIconId.Statistics: return "System/Statistics";
                case UiIconId.Help: return "System/Help";
                case UiIconId.Practice: return "System/Practice";
                case UiIconId.Credits: return "System/Credits";
                case UiIconId.Close: return "System/Close";
                case UiIconId.Back: return "System/Back";
                case UiIconId.Next: return "System/Next";
                case UiIconId.Previous: return "System/Previous";
                case UiIconId.Confirm: return "System/Confirm";
                case UiIconId.Cancel: return "System/Cancel";
                case UiIconId.Warning: return "System/Warning";
                case UiIconId.Information: return "System/Information";
                case UiIconId.Lock: return "System/Lock";
                case UiIconId.Unlock: return "System/Unlock";
                case UiIconId.Physics: return "System/Physics";
                case UiIconId.Mute: return "System/Mute";
                case UiIconId.Speaker: return "System/Speaker";
                case UiIconId.Refresh: return "System/Refresh";

                // States
                case UiIconId.Selected: return "Status/Selected";
                // The States group uses the Status folder, not a folder named after the group.
                case UiIconId.Disabled: return "Status/Disabled";
                case UiIconId.Cooldown: return "Status/Cooldown";
                case UiIconId.Unavailable: return "Status/Unavailable";
                case UiIconId.Friendly: return "Status/Friendly";
                case UiIconId.Enemy: return "Status/Enemy";
                case UiIconId.Neutral: return "Status/Neutral";
                case UiIconId.Critical: return "Status/Critical";
                case UiIconId.DiplomacyAlly: return "Status/DiplomacyAlly";
                case UiIconId.Missing: return "Status/Missing";
                // Reached for any id not listed above, including integer values cast to UiIconId
                // that match no declared member.
                default: return "System/Information";
            }
        }

        /// <summary>
        /// Per-id texture cache filled by Texture; an entry may hold null for an icon that failed
        /// to load. Static readonly fields are initialised before any static method runs, so
        /// placing them after the methods is harmless.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<UiIconId,Texture2D> Textures
            = new System.Collections.Generic.Dictionary<UiIconId,Texture2D>();

        /// <summary>
        /// Ids that have already logged a missing-icon warning; Texture and Sprite both check and
        /// add to it.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<UiIconId> Warned
            = new System.Collections.Generic.HashSet<UiIconId>();

        /// <summary>
        /// Draws the current GUI.tooltip as a box near the mouse. Because it only reads
        /// GUI.tooltip, it has to run after the controls that set tooltips in the same OnGUI. It
        /// acts only on Repaint events, so layout and input passes do nothing.
        /// </summary>
        public static void DrawHoverTooltip()
        {
            var e=Event.current;

            if (e==null || e.type!=EventType.Repaint || string.IsNullOrWhiteSpace(GUI.tooltip))
            {
                return;
            }

            string text=GUI.tooltip.Trim();
            var mouse=e.mousePosition;

            // Depth, colour and matrix are all changed below and restored in the finally block, so
            // an exception while drawing still leaves the caller's GUI state intact.
            int oldDepth=GUI.depth;
            var oldColor=GUI.color;
            var oldMatrix=GUI.matrix;

            try
            {
                GUI.depth=-999900;
                // Resetting the matrix drops any scaling or offset set by the caller, so the box
                // is laid out in screen pixels against Screen.width and Screen.height.
                GUI.matrix=Matrix4x4.identity;

                // A new style is built from the skin's box style on each repaint. Rich text is
                // off, so markup in tooltips shows literally.
                var style=new GUIStyle(GUI.skin.box)
                {
                    alignment=TextAnchor.MiddleLeft,
                    wordWrap=true,
                    fontSize=13,
                    richText=false,
                    padding=new RectOffset(10,10,7,7)
                };
                style.normal.textColor=new Color(1f,0.96f,0.82f,1f);

                var content=new GUIContent(text);
                // Width is the single-line text width plus 28, held between 240 and 560. Height is
                // the wrapped height at width minus 20, plus 8, held between 34 and 110, so long
                // text wraps and very long text is cut off. Example: text measuring 150 wide gives
                // 178, which rises to 240.
                float width=Mathf.Clamp(style.CalcSize(content).x+28f,240f,560f);
                float height=Mathf.Clamp(style.CalcHeight(content,width-20f)+8f,34f,110f);
                // The box starts 18 pixels right of and 22 below the cursor.
                var rect=new Rect(mouse.x+18f,mouse.y+22f,width,height);

                // Overflow on the right shifts the box left to keep an 8-pixel margin, while
                // overflow at the bottom flips it above the cursor. Example on a 1920x1080 screen
                // with the mouse at (1900, 1040) and a 300x50 box: x becomes 1920-300-8=1612, and
                // since 1062+50=1112 exceeds 1072, y becomes 1040-50-16=974.
                if (rect.xMax>Screen.width-8f) rect.x=Screen.width-rect.width-8f;
                if (rect.x<8f) rect.x=8f;
                if (rect.yMax>Screen.height-8f) rect.y=mouse.y-rect.height-16f;
                // The left and top clamps run last, so when the box is wider than the screen the
                // left margin wins over the right one.
                if (rect.y<8f) rect.y=8f;

                GUI.color=new Color(0.025f,0.020f,0.014f,0.985f);
                GUI.DrawTexture(rect,Texture2D.whiteTexture);

                GUI.color=new Color(0.95f,0.68f,0.20f,1f);
                // Draws a 4-pixel accent strip down the left edge; the label rect below starts 8
                // pixels in to clear it.
                GUI.DrawTexture(new Rect(rect.x,rect.y,4f,rect.height),Texture2D.whiteTexture);

                // Reset to white so the text colour set on the style is not tinted by the strip
                // colour.
                GUI.color=Color.white;
                GUI.Label(new Rect(rect.x+8f,rect.y+3f,rect.width-13f,rect.height-6f),content,style);
            }
            finally
            {
                GUI.matrix=oldMatrix;
                GUI.color=oldColor;
                GUI.depth=oldDepth;
            }
        }
    }
}

/*
 * Holds one match's settings as public static fields that any code can read or change, and stores
 * them in Unity PlayerPrefs through Load and Save. It also manages eight faction slots, each kept
 * as one position in three private parallel arrays: a faction, a city template id and a banner
 * color index. NormalizeFactionSlots removes duplicate templates and colors among the active
 * slots, and Load, Save, SetActiveFactionSlots and BalanceAiFactionsV4 all run it.
 * GetStrategicDirectionIndex works out each slot's direction by replaying earlier slots, so a
 * slot's result depends on the slots before it. Read-only properties turn the worker automation
 * fields and mode enums into permissions and labels.
 */
using UnityEngine;
using System.Text;

namespace RtsPrototype
{
    public static class RtsMatchSetup
    {
        public static RtsGameMode GameMode = RtsGameMode.SingleMap;
        public static RtsMapSizePreset MapPreset = RtsMapSizePreset.Large4x;
        /// <summary>
        /// Index into Colors. PlayerColor and Load clamp it, but a direct assignment is not
        /// checked.
        /// </summary>
        public static int PlayerColorIndex;
        public static int PopulationLimit = 100;
        public static int StartingAge = 1;
        public static int Food = 500;
        public static int Wood = 500;
        public static int Gold = 300;
        public static int Stone;
        public static int Iron;
        public static int Herbs;
        public static int StartingUnits = 12;
        public static int EnemyStartingUnits = 8;
        public static bool EnemyAiEnabled = true;
        public static bool AiEconomyEnabled = true;
        public static bool AiMilitaryEnabled = true;
        public static bool AiFormationEnabled = true;
        public static bool AiAutoBuildEnabled = true;
        public static bool RevealMap;
        public static float ResourceMultiplier = 1f;
        public static RtsVictoryMode VictoryMode = RtsVictoryMode.Conquest;
        public static bool JingzhouVictoryEnabled = true;
        public static RtsWorkerAutomationMode WorkerAutomation = RtsWorkerAutomationMode.Manual;
        public static bool WorkerAutoFindResources;
        public static bool WorkerAutoRepair;
        public static bool WorkerEmergencyEvacuation = true;
        public static bool WorkerAutoConstruction;
        public static bool WorkerReturnToLastResource = true;
        /// <summary>
        /// Count of leading slot positions that take part in the match. SetActiveFactionSlots,
        /// NormalizeFactionSlots and Load clamp it to 2..MaxFactionSlots, but a direct write stays
        /// unclamped until one of those runs.
        /// </summary>
        public static int ActiveFactionSlots = 2;
        public const int MaxFactionSlots = 8;
        /// <summary>
        /// These three arrays are parallel, indexed by slot 0..7. Slot 0 is the human player, as
        /// BalanceAiFactionsV4 assumes.
        /// </summary>
        private static readonly RtsFaction[] factionSlots = { RtsFaction.Wei, RtsFaction.Shu, RtsFaction.Wu, RtsFaction.HanCourt, RtsFaction.Jin, RtsFaction.LuBu, RtsFaction.DongZhuo, RtsFaction.YuanShao };
        private static readonly string[] cityTemplateSlots = { "xuchang", "chengdu", "jianye", "luoyang", "changan", "xiangyang", "hanzhong", "ye" };
        /// <summary>
        /// Default banners repeat 0 and 1 in slots 6 and 7. With all eight slots active,
        /// NormalizeFactionSlots moves slot 6 to color 6 and slot 7 to color 7, because 0..5 are
        /// already taken by that point.
        /// </summary>
        private static readonly int[] bannerColorSlots = { 0, 1, 2, 3, 4, 5, 0, 1 };

        /// <summary>
        /// Aligned index by index with Colors, so ColorNames[i] names Colors[i].
        /// </summary>
        public static readonly string[] ColorNames =
        {
            "Lam", "Đỏ", "Lục", "Vàng", "Tím", "Cam", "Ngọc", "Trắng"
        };

        /// <summary>
        /// Eight entries, one per possible slot. PlayerColorIndex and the banner slot values are
        /// indices into this array.
        /// </summary>
        public static readonly Color[] Colors =
        {
            new Color(0.12f, 0.46f, 0.92f),
            new Color(0.86f, 0.18f, 0.14f),
            new Color(0.18f, 0.68f, 0.28f),
            new Color(0.92f, 0.72f, 0.16f),
            new Color(0.55f, 0.28f, 0.82f),
            new Color(0.95f, 0.45f, 0.12f),
            new Color(0.10f, 0.78f, 0.72f),
            new Color(0.92f, 0.92f, 0.92f)
        };


        /// <summary>
        /// Clamping means an out-of-range index reads the nearest end instead of throwing, e.g. -1
        /// reads slot 0 and 12 reads slot 7.
        /// </summary>
        public static string GetCityTemplateSlot(int index) { return cityTemplateSlots[Mathf.Clamp(index, 0, cityTemplateSlots.Length - 1)]; }
        public static int GetBannerColorSlot(int index) { return bannerColorSlots[Mathf.Clamp(index, 0, bannerColorSlots.Length - 1)]; }
        /// <summary>
        /// Clamps twice: first the slot index, then the stored color index against Colors.
        /// </summary>
        public static Color GetBannerColor(int index) { return Colors[Mathf.Clamp(GetBannerColorSlot(index), 0, Colors.Length - 1)]; }
        /// <summary>
        /// Looks only at active slots and ignores case. exceptIndex lets a slot check the others
        /// without matching itself.
        /// </summary>
        public static bool IsCityTemplateUsed(string cityId, int exceptIndex = -1)
        {
            for (int i = 0; i < ActiveFactionSlots; i++) if (i != exceptIndex && string.Equals(cityTemplateSlots[i], cityId, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        /// <summary>
        /// Steps this slot's template through the catalog in the given direction, skipping ids held
        /// by other active slots. If every template is taken, the slot keeps its current id.
        /// </summary>
        public static void CycleCityTemplateSlot(int index, int direction)
        {
            index = Mathf.Clamp(index, 0, MaxFactionSlots - 1);
            var templates = RtsMapTemplateCatalogV4.All;
            if (templates == null || templates.Count == 0) return;
            int current = RtsMapTemplateCatalogV4.IndexOf(cityTemplateSlots[index]);
            int step = direction < 0 ? -1 : 1;
            // Offsets 1..Count visit each catalog entry once. The last candidate is the slot's own
            // template, which passes because exceptIndex excludes this slot.
            for (int offset = 1; offset <= templates.Count; offset++)
            {
                int candidate = (current + step * offset) % templates.Count;
                // C# % keeps the sign of the left operand, so a negative result is wrapped, e.g.
                // current 0, step -1, Count 10 gives -1, then 9.
                if (candidate < 0) candidate += templates.Count;
                if (!IsCityTemplateUsed(templates[candidate].id, index)) { cityTemplateSlots[index] = templates[candidate].id; return; }
            }
        }
        /// <summary>
        /// Same stepping as CycleCityTemplateSlot, but over Colors indices. Only active slots other
        /// than this one count as holders, so inactive slots may share a color.
        /// </summary>
        public static void CycleBannerColorSlot(int index, int direction)
        {
            index = Mathf.Clamp(index, 0, MaxFactionSlots - 1);
            int count = Colors.Length;
            int current = Mathf.Clamp(bannerColorSlots[index], 0, count - 1);
            for (int offset = 1; offset <= count; offset++)
            {
                // Adding count*4 keeps the sum non-negative before %, since offset never exceeds
                // count, e.g. current 0, direction -1, offset 1, count 8 gives (0-1+32)%8 = 7.
                int candidate = (current + (direction < 0 ? -offset : offset) + count * 4) % count;
                bool used = false;
                for (int i = 0; i < ActiveFactionSlots; i++) if (i != index && bannerColorSlots[i] == candidate) used = true;
                if (!used) { bannerColorSlots[index] = candidate; return; }
            }
        }
        /// <summary>
        /// Clamped like the other getters, so any index maps to one of the eight slots.
        /// </summary>
        public static RtsFaction GetFactionSlot(int index) { return factionSlots[Mathf.Clamp(index, 0, MaxFactionSlots - 1)]; }
        public static void SetFactionSlot(int index, RtsFaction value)
        {
            index = Mathf.Clamp(index, 0, MaxFactionSlots - 1);
            // No uniqueness check or normalization here. NormalizeFactionSlots does not touch
            // factions either, so repeated factions stay as set.
            factionSlots[index] = value;
        }

        // V115: các quốc gia vẫn được phép lặp lại trong một trận, giống bản Map Editor cũ.
        private static int PreferredDirectionForFactionV115(RtsFaction faction)
        {
            // Results lie in 0..7, the same range used by GetStrategicDirectionIndex and its
            // labels. Factions not listed map to 0.
            switch (faction)
            {
                case RtsFaction.YuanShao: return 1;
                case RtsFaction.Wei: return 1;
                case RtsFaction.HanCourt: return 0;
                case RtsFaction.Jin: return 0;
                case RtsFaction.LuBu: return 2;
                case RtsFaction.YuanShu: return 3;
                case RtsFaction.Wu: return 3;
                case RtsFaction.LiuBiao: return 4;
                case RtsFaction.MengHuo: return 5;
                case RtsFaction.Shu: return 5;
                case RtsFaction.LiuZhang: return 6;
                case RtsFaction.DongZhuo: return 7;
                default: return 0;
            }
        }

        /// <summary>
        /// Replays the assignment from slot 0 up to the requested slot. Each slot takes its
        /// template's directionIndex, or the nearest free direction if that one is already taken.
        /// At each distance the search tries +1 before -1 and wraps with &amp;7. Example: slots 0
        /// and 1 both prefer 2, so slot 0 gets 2 and slot 1 gets 3; a third slot preferring 2 finds
        /// 3 taken and gets 1.
        /// </summary>
        public static int GetStrategicDirectionIndex(int activeSlotIndex)
        {
            int count = Mathf.Clamp(ActiveFactionSlots, 2, MaxFactionSlots);
            // A request past the active range resolves as the last active slot.
            int slot = Mathf.Clamp(activeSlotIndex, 0, count - 1);
            bool[] used = new bool[MaxFactionSlots];
            for (int i = 0; i <= slot; i++)
            {
                // preferred is used directly as an index into used, so the catalog's
                // directionIndex must lie in 0..7.
                int preferred = RtsMapTemplateCatalogV4.Get(GetCityTemplateSlot(i)).directionIndex;
                int resolved = preferred;
                if (used[resolved])
                {
                    // Offsets 1..7 cover every other direction. At most seven earlier slots can
                    // hold directions, so a free one is found.
                    for (int offset = 1; offset < MaxFactionSlots; offset++)
                    {
                        int right = (preferred + offset) & 7;
                        int left = (preferred - offset + 8) & 7;
                        if (!used[right]) { resolved = right; break; }
                        if (!used[left]) { resolved = left; break; }
                    }
                }
                used[resolved] = true;
                if (i == slot) return resolved;
            }
            return slot & 7;
        }
        public static string GetStrategicDirectionLabel(int activeSlotIndex)
        {
            // Ordered to match direction indices 0..7, so the label at position n describes
            // direction n.
            string[] labels = { "BẮC", "ĐÔNG BẮC", "ĐÔNG", "ĐÔNG NAM", "NAM", "TÂY NAM", "TÂY", "TÂY BẮC" };
            return labels[GetStrategicDirectionIndex(activeSlotIndex)];
        }
        /// <summary>
        /// Checks active slots only. exceptIndex skips the slot being edited.
        /// </summary>
        public static bool IsFactionUsed(RtsFaction value, int exceptIndex = -1)
        {
            for (int i = 0; i < ActiveFactionSlots; i++) if (i != exceptIndex && factionSlots[i] == value) return true;
            return false;
        }
        /// <summary>
        /// Clamps first so both later steps walk the new count. BalanceAiFactionsV4 overwrites
        /// every AI slot's faction, so earlier manual faction picks for slots 1 and up are lost.
        /// </summary>
        public static void SetActiveFactionSlots(int count)
        {
            ActiveFactionSlots = Mathf.Clamp(count, 2, MaxFactionSlots);
            BalanceAiFactionsV4();
            NormalizeFactionSlots();
        }
        /// <summary>
        /// Unlike the template and color cyclers, this does not skip factions held by other slots.
        /// A faction missing from the selectable list restarts from position 0, so stepping forward
        /// then lands on values[1].
        /// </summary>
        public static void CycleFactionSlot(int index, int direction)
        {
            var values = FactionDataCatalogV63.Selectable();
            if (values == null || values.Length == 0) return;
            index = Mathf.Clamp(index, 0, MaxFactionSlots - 1);
            int current = System.Array.IndexOf(values, factionSlots[index]);
            if (current < 0) current = 0;
            int step = direction < 0 ? -1 : 1;
            // Adding Length before % keeps the result non-negative, e.g. Length 5, current 0,
            // direction -1 gives 4.
            int candidate = (current + step + values.Length) % values.Length;
            factionSlots[index] = values[candidate];
        }
        public static void NormalizeFactionSlots(int preferredIndex = -1)
        {
            ActiveFactionSlots = Mathf.Clamp(ActiveFactionSlots, 2, MaxFactionSlots);
            var cities = RtsMapTemplateCatalogV4.All;
            var usedTemplates = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var usedColors = new System.Collections.Generic.HashSet<int>();
            // Earlier slots win. A later slot that repeats an earlier template or color gets the
            // first unused template in catalog order, or the lowest unused color index. Slots past
            // ActiveFactionSlots are left untouched.
            for (int i = 0; i < ActiveFactionSlots; i++)
            {
                if (usedTemplates.Contains(cityTemplateSlots[i]))
                    foreach (var city in cities) { if (!usedTemplates.Contains(city.id)) { cityTemplateSlots[i] = city.id; break; } }
                usedTemplates.Add(cityTemplateSlots[i]);
                // Clamped before the duplicate test, so an out-of-range stored value is also
                // written back as a valid index.
                int color = Mathf.Clamp(bannerColorSlots[i], 0, Colors.Length - 1);
                if (usedColors.Contains(color))
                    for (int candidate = 0; candidate < Colors.Length; candidate++) { if (!usedColors.Contains(candidate)) { color = candidate; break; } }
                bannerColorSlots[i] = color;
                usedColors.Add(color);
            }
        }
        /// <summary>
        /// Greedy spread: each AI slot in turn takes the selectable faction with the fewest holders
        /// so far. Ties go to the earliest in list order, because the comparison is strictly
        /// less-than. Example with selectable [A,B,C] and the player on A: slot 1 gets B, slot 2
        /// gets C, and slot 3 gets A since all three then have count 1.
        /// </summary>
        public static void BalanceAiFactionsV4()
        {
            var selectable = FactionDataCatalogV63.Selectable();
            if (selectable == null || selectable.Length == 0) return;
            var counts = new System.Collections.Generic.Dictionary<RtsFaction, int>();
            foreach (RtsFaction faction in selectable) counts[faction] = 0;
            // The first slot is the human player, so its faction already counts as taken once.
            counts[factionSlots[0]] = 1;
            for (int index = 1; index < ActiveFactionSlots; index++)
            {
                RtsFaction best = selectable[0];
                // Starting at int.MaxValue ensures the first faction examined replaces the
                // selectable[0] placeholder.
                int bestCount = int.MaxValue;
                foreach (RtsFaction faction in selectable)
                {
                    int current; if (!counts.TryGetValue(faction, out current)) current = 0;
                    if (current < bestCount) { best = faction; bestCount = current; }
                }
                factionSlots[index] = best; counts[best] = bestCount + 1;
            }
            NormalizeFactionSlots();
        }

        public static Color PlayerColor
        {
            get { return Colors[Mathf.Clamp(PlayerColorIndex, 0, Colors.Length - 1)]; }
        }

        /// <summary>
        /// Every stored value is clamped or floored before use. Enum-backed values are clamped as
        /// ints before casting, so an out-of-range stored number becomes the nearest allowed value.
        /// </summary>
        public static void Load()
        {
            GameMode = (RtsGameMode)Mathf.Clamp(PlayerPrefs.GetInt("RTS.Match.GameMode", 0), 0, 2);
            MapPreset = (RtsMapSizePreset)Mathf.Clamp(PlayerPrefs.GetInt("RTS.Match.Map", 2), 0, 2);
            PlayerColorIndex = Mathf.Clamp(PlayerPrefs.GetInt("RTS.Match.Color", 0), 0, Colors.Length - 1);
            PopulationLimit = Mathf.Clamp(PlayerPrefs.GetInt("RTS.Match.PopLimit", 100), 20, 1000);
            StartingAge = Mathf.Clamp(PlayerPrefs.GetInt("RTS.Match.StartAge", 1), 1, 4);
            Food = Mathf.Max(0, PlayerPrefs.GetInt("RTS.Match.Food", 500));
            Wood = Mathf.Max(0, PlayerPrefs.GetInt("RTS.Match.Wood", 500));
            Gold = Mathf.Max(0, PlayerPrefs.GetInt("RTS.Match.Gold", 300));
            Stone = Mathf.Max(0, PlayerPrefs.GetInt("RTS.Match.Stone", 0));
            Iron = Mathf.Max(0, PlayerPrefs.GetInt("RTS.Match.Iron", 0));
            Herbs = Mathf.Max(0, PlayerPrefs.GetInt("RTS.Match.Herbs", 0));
            StartingUnits = Mathf.Clamp(PlayerPrefs.GetInt("RTS.Match.StartUnits", 12), 1, 40);
            EnemyStartingUnits = Mathf.Clamp(PlayerPrefs.GetInt("RTS.Match.EnemyUnits", 8), 0, 40);
            EnemyAiEnabled = PlayerPrefs.GetInt("RTS.Match.AI.Enabled", 1) != 0;
            AiEconomyEnabled = PlayerPrefs.GetInt("RTS.Match.AI.Economy", 1) != 0;
            AiMilitaryEnabled = PlayerPrefs.GetInt("RTS.Match.AI.Military", 1) != 0;
            AiFormationEnabled = PlayerPrefs.GetInt("RTS.Match.AI.Formation", 1) != 0;
            AiAutoBuildEnabled = PlayerPrefs.GetInt("RTS.Match.AI.AutoBuild", 1) != 0;
            RevealMap = PlayerPrefs.GetInt("RTS.Match.RevealMap", 0) != 0;
            ResourceMultiplier = Mathf.Clamp(PlayerPrefs.GetFloat("RTS.Match.ResourceMultiplier", 1f), .5f, 3f);
            VictoryMode = (RtsVictoryMode)Mathf.Clamp(PlayerPrefs.GetInt("RTS.Match.Victory", 0), 0, 3);
            // The default depends on GameMode read above, so that line must stay first. With no
            // stored key, this is on only in MultiMapSiege.
            JingzhouVictoryEnabled = PlayerPrefs.GetInt("RTS.Match.Victory.Jingzhou", GameMode == RtsGameMode.MultiMapSiege ? 1 : 0) != 0;
            WorkerAutomation = (RtsWorkerAutomationMode)Mathf.Clamp(PlayerPrefs.GetInt("RTS.Match.WorkerAutomation", 0), 0, 3);
            WorkerAutoFindResources = PlayerPrefs.GetInt("RTS.Match.WorkerAutoFind", 0) != 0;
            WorkerAutoRepair = PlayerPrefs.GetInt("RTS.Match.WorkerAutoRepair", 0) != 0;
            WorkerEmergencyEvacuation = PlayerPrefs.GetInt("RTS.Match.WorkerEvacuate", 1) != 0;
            WorkerAutoConstruction = PlayerPrefs.GetInt("RTS.Match.WorkerAutoConstruction", 0) != 0;
            WorkerReturnToLastResource = PlayerPrefs.GetInt("RTS.Match.WorkerReturn", 1) != 0;
            ActiveFactionSlots = Mathf.Clamp(PlayerPrefs.GetInt("RTS.Match.FactionSlots", 2), 2, MaxFactionSlots);
            // For each of the eight slots, the fallback faction cycles through the selectable list
            // by slot modulo its length, e.g. with 3 entries slots get positions 0,1,2,0,1,2,0,1.
            // A stored number not defined in RtsFaction falls back too. Template and color
            // fallbacks are the arrays' current contents, and template ids are not checked against
            // the catalog here.
            var defaults = FactionDataCatalogV63.Selectable(); for (int slot = 0; slot < MaxFactionSlots; slot++) { int fallback = defaults.Length > 0 ? (int)defaults[slot % defaults.Length] : 0; int value = PlayerPrefs.GetInt("RTS.Match.FactionSlot." + slot, fallback); factionSlots[slot] = (RtsFaction)(System.Enum.IsDefined(typeof(RtsFaction), value) ? value : fallback); cityTemplateSlots[slot] = PlayerPrefs.GetString("RTS.Match.CityTemplateSlot." + slot, cityTemplateSlots[slot]); bannerColorSlots[slot] = Mathf.Clamp(PlayerPrefs.GetInt("RTS.Match.BannerColorSlot." + slot, bannerColorSlots[slot]), 0, Colors.Length - 1); }
            // Removes duplicate templates and colors among the active slots that the stored values
            // may have produced.
            NormalizeFactionSlots();
        }

        public static void Save()
        {
            PlayerPrefs.SetInt("RTS.Match.GameMode", (int)GameMode);
            PlayerPrefs.SetInt("RTS.Match.Map", (int)MapPreset);
            // The map preset is written under a second key as well. Load reads only
            // "RTS.Match.Map".
            PlayerPrefs.SetInt("RTS.MapSizePreset", (int)MapPreset);
            PlayerPrefs.SetInt("RTS.Match.Color", PlayerColorIndex);
            PlayerPrefs.SetInt("RTS.Match.PopLimit", PopulationLimit);
            PlayerPrefs.SetInt("RTS.Match.StartAge", StartingAge);
            PlayerPrefs.SetInt("RTS.Match.Food", Food);
            PlayerPrefs.SetInt("RTS.Match.Wood", Wood);
            PlayerPrefs.SetInt("RTS.Match.Gold", Gold);
            PlayerPrefs.SetInt("RTS.Match.Stone", Stone);
            PlayerPrefs.SetInt("RTS.Match.Iron", Iron);
            PlayerPrefs.SetInt("RTS.Match.Herbs", Herbs);
            PlayerPrefs.SetInt("RTS.Match.StartUnits", StartingUnits);
            PlayerPrefs.SetInt("RTS.Match.EnemyUnits", EnemyStartingUnits);
            PlayerPrefs.SetInt("RTS.Match.AI.Enabled", EnemyAiEnabled ? 1 : 0);
            PlayerPrefs.SetInt("RTS.Match.AI.Economy", AiEconomyEnabled ? 1 : 0);
            PlayerPrefs.SetInt("RTS.Match.AI.Military", AiMilitaryEnabled ? 1 : 0);
            PlayerPrefs.SetInt("RTS.Match.AI.Formation", AiFormationEnabled ? 1 : 0);
            PlayerPrefs.SetInt("RTS.Match.AI.AutoBuild", AiAutoBuildEnabled ? 1 : 0);
            PlayerPrefs.SetInt("RTS.Match.RevealMap", RevealMap ? 1 : 0);
            PlayerPrefs.SetFloat("RTS.Match.ResourceMultiplier", ResourceMultiplier);
            PlayerPrefs.SetInt("RTS.Match.Victory", (int)VictoryMode);
            PlayerPrefs.SetInt("RTS.Match.Victory.Jingzhou", JingzhouVictoryEnabled ? 1 : 0);
            PlayerPrefs.SetInt("RTS.Match.WorkerAutomation", (int)WorkerAutomation);
            PlayerPrefs.SetInt("RTS.Match.WorkerAutoFind", WorkerAutoFindResources ? 1 : 0);
            PlayerPrefs.SetInt("RTS.Match.WorkerAutoRepair", WorkerAutoRepair ? 1 : 0);
            PlayerPrefs.SetInt("RTS.Match.WorkerEvacuate", WorkerEmergencyEvacuation ? 1 : 0);
            PlayerPrefs.SetInt("RTS.Match.WorkerAutoConstruction", WorkerAutoConstruction ? 1 : 0);
            PlayerPrefs.SetInt("RTS.Match.WorkerReturn", WorkerReturnToLastResource ? 1 : 0);
            // Normalizing before writing makes the stored count clamped and the stored active
            // slots free of duplicate templates and colors.
            NormalizeFactionSlots();
            PlayerPrefs.SetInt("RTS.Match.FactionSlots", ActiveFactionSlots);
            // All eight slots are written, inactive ones included, so their values survive a
            // smaller ActiveFactionSlots.
            for (int slot = 0; slot < MaxFactionSlots; slot++) { PlayerPrefs.SetInt("RTS.Match.FactionSlot." + slot, (int)factionSlots[slot]); PlayerPrefs.SetString("RTS.Match.CityTemplateSlot." + slot, cityTemplateSlots[slot]); PlayerPrefs.SetInt("RTS.Match.BannerColorSlot." + slot, bannerColorSlots[slot]); }
            // PlayerPrefs.Save writes the pending values to disk instead of waiting for the
            // application to quit.
            PlayerPrefs.Save();
        }

        public static bool WorkersMayChooseNewJobs
        {
            get
            {
                // Depends only on the mode. No toggle is consulted here.
                return WorkerAutomation == RtsWorkerAutomationMode.SmartEconomy ||
                    WorkerAutomation == RtsWorkerAutomationMode.FullAuto;
            }
        }

        public static bool WorkersMayAutoBuild
        {
            // Auto-building requires FullAuto. SmartEconomy with the toggle on still returns
            // false.
            get { return WorkerAutomation == RtsWorkerAutomationMode.FullAuto && WorkerAutoConstruction; }
        }

        public static bool WorkersMayAutoRepair
        {
            get
            {
                return (WorkerAutomation == RtsWorkerAutomationMode.SmartEconomy ||
                    WorkerAutomation == RtsWorkerAutomationMode.FullAuto) && WorkerAutoRepair;
            }
        }

        public static bool WorkersMayAutoEvacuate
        {
            get
            {
                // Any mode above Manual qualifies, including ContinueAssignedWork.
                return WorkerEmergencyEvacuation &&
                    WorkerAutomation != RtsWorkerAutomationMode.Manual;
            }
        }

        public static bool WorkersContinueResources
        {
            // Also true under ContinueAssignedWork when the toggle is on.
            get { return WorkerAutomation != RtsWorkerAutomationMode.Manual && WorkerReturnToLastResource; }
        }

        public static string WorkerAutomationLabel
        {
            get
            {
                // The default branch covers Manual and any value not listed.
                switch (WorkerAutomation)
                {
                    case RtsWorkerAutomationMode.ContinueAssignedWork: return "Chỉ tiếp tục việc đã giao";
                    case RtsWorkerAutomationMode.SmartEconomy: return "Kinh tế thông minh";
                    case RtsWorkerAutomationMode.FullAuto: return "Tự động toàn phần";
                    default: return "Thủ công - đứng yên khi hết việc";
                }
            }
        }

        /// <summary>
        /// Exactly one of these three is true for the three GameMode values named here.
        /// </summary>
        public static bool IsSingleMapMode { get { return GameMode == RtsGameMode.SingleMap; } }
        public static bool IsPracticeMode { get { return GameMode == RtsGameMode.Practice; } }
        public static bool IsMultiMapMode { get { return GameMode == RtsGameMode.MultiMapSiege; } }

        public static string GameModeLabel
        {
            get
            {
                // The default branch covers SingleMap.
                switch (GameMode)
                {
                    case RtsGameMode.Practice: return "Đánh Tập";
                    case RtsGameMode.MultiMapSiege: return "Multi-Map / Công Thành Chiến";
                    default: return "Đánh Map Thuần Túy";
                }
            }
        }

        /// <summary>
        /// Overwrites the user's choices in place. SingleMap changes nothing. Practice returns
        /// early, leaving population and Jingzhou settings alone. MultiMapSiege only raises the
        /// population limit, e.g. 60 becomes 100 while 200 stays, and leaves AiAutoBuildEnabled as
        /// it was.
        /// </summary>
        public static void ApplyGameModeDefaults()
        {
            if (GameMode == RtsGameMode.Practice)
            {
                EnemyAiEnabled = false;
                AiMilitaryEnabled = false;
                EnemyStartingUnits = 0;
                WorkerAutomation = RtsWorkerAutomationMode.Manual;
                RevealMap = true;
                return;
            }

            if (GameMode == RtsGameMode.MultiMapSiege)
            {
                EnemyAiEnabled = true;
                AiMilitaryEnabled = true;
                AiEconomyEnabled = true;
                AiFormationEnabled = true;
                JingzhouVictoryEnabled = true;
                PopulationLimit = Mathf.Max(PopulationLimit, 100);
            }
        }

        public static string VictoryLabel
        {
            get
            {
                // The Jingzhou label takes over only in MultiMapSiege. With the flag on in another
                // mode, the VictoryMode label is shown.
                if (IsMultiMapMode && JingzhouVictoryEnabled) return "Chiếm Kinh Châu • 8/8 doanh trại + đòn cuối";
                switch (VictoryMode)
                {
                    case RtsVictoryMode.DestroyEnemyBase: return "Phá hủy căn cứ địch";
                    case RtsVictoryMode.Wonder: return "Bảo vệ Kỳ Quan";
                    case RtsVictoryMode.SacredSites: return "Chiếm và giữ cứ điểm";
                    // The default branch covers Conquest and any value not listed.
                    default: return "Chinh phục toàn bộ";
                }
            }
        }
    }
}

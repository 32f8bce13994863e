/*
 * Groups the player's selected units under a hero into a corps keyed by hero code, keeps them
 * trailing that hero in a named formation, and applies formation-based combat modifiers to them.
 * AssignSelectedToHero fills a corps up to a capacity built from the corps rule, the hero's
 * Command and an office bonus. Update is throttled to every 0.75 s and runs UpdateCorps on each
 * corps, which prunes dead units, sorts the rest by role, applies specialty and doctrine modifiers
 * and moves unselected units to formation slots. F6 toggles an IMGUI panel where the player
 * assigns units and cycles formations, all reading the shared corps dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class HeroCorpsController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently awakened controller is the one other code reaches.
        /// </summary>
        public static HeroCorpsController Instance { get; private set; }
        /// <summary>
        /// The hero reference is a cache that can become null when the hero object is destroyed;
        /// UpdateCorps re-resolves it from heroCode.
        /// </summary>
        private sealed class Corps { public int id; public string heroCode; public RtsHero hero; public readonly List<RtsUnit> units = new(); public string formation = "chang_she"; }
        /// <summary>
        /// Hero codes match case-insensitively, so "ABC" and "abc" share one corps.
        /// </summary>
        private readonly Dictionary<string, Corps> corps = new(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Corps ids start at 1 and increase by one per newly created corps.
        /// </summary>
        private int nextId = 1;
        private Vector2 scroll;
        private bool open;
        private float nextFollow;
        private HeroController heroes;

        private void Awake() { Instance = this; heroes = FindAnyObjectByType<HeroController>(); }
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F6)) open = !open;
            if (Time.time < nextFollow) return;
            // Formation following and modifiers are refreshed at most once every 0.75 s, while the
            // F6 toggle above is still checked every frame.
            nextFollow = Time.time + 0.75f;
            // Iterates a copied array of the corps rather than the live dictionary.
            foreach (var c in corps.Values.ToArray()) UpdateCorps(c);
        }

        public bool AssignSelectedToHero(string heroCode)
        {
            if (string.IsNullOrWhiteSpace(heroCode)) return false;
            // Takes the first hero whose code matches, ignoring case; no team check is made here.
            var hero = FindObjectsByType<RtsHero>().FirstOrDefault(h => h != null && h.HeroCode.Equals(heroCode, System.StringComparison.OrdinalIgnoreCase));
            if (hero == null) { GameEventLog.Instance?.Add("Tướng chưa xuất trận."); return false; }
            // The corps is created even if no unit ends up being added, so a corps with zero units
            // can exist.
            var c = GetOrCreate(hero);
            // 1 quân chỉ thuộc 1 quân đoàn: gán lại sẽ tự rút khỏi tướng cũ.
            foreach (var other in corps.Values) other.units.RemoveAll(u => u == null || u.IsSelected);

            var rule = ThreeKingdomsGameData.GetHeroCorpsRule("standard_corps");
            int officeBonus = HeroOfficeController.Instance != null ? HeroOfficeController.Instance.GetAdditionalCorpsCapacity(hero.HeroCode) : 0;
            // Extra units come from integer division of Command; e.g. base 10, commandPerExtraUnit
            // 5, Command 80, office bonus 2 gives 10 + 16 + 2 = 28, then clamped between base and
            // max + 10. Max(1, …) avoids dividing by zero; with no rule the capacity is 20 plus
            // the office bonus.
            int capacity = rule != null ? Mathf.Clamp(rule.baseUnitCapacity + hero.Command / Mathf.Max(1, rule.commandPerExtraUnit) + officeBonus, rule.baseUnitCapacity, rule.maxUnitCapacity + 10) : 20 + officeBonus;
            int added = 0;
            foreach (var u in FindObjectsByType<RtsUnit>())
            {
                // Units already in the corps count toward capacity, so a full corps accepts
                // nothing new.
                if (c.units.Count >= capacity) break;
                // Skips dead, non-player and unselected units, hero units themselves, and units
                // already in this corps.
                if (u == null || !u.IsAlive || u.Team != RtsTeam.Player || !u.IsSelected || u.GetComponent<RtsHero>() != null || c.units.Contains(u)) continue;
                c.units.Add(u);
                added++;
            }
            GameEventLog.Instance?.Add(hero.HeroName + " nhận " + added + " quân vào Quân Đoàn " + c.id);
            // Returns true only when at least one unit was added.
            return added > 0;
        }

        public string GetFormation(string heroCode)
        {
            // Unknown or empty hero codes report the default "chang_she" formation.
            return !string.IsNullOrEmpty(heroCode) && corps.TryGetValue(heroCode, out var c) ? c.formation : "chang_she";
        }

        public bool SetFormation(string heroCode, string formation)
        {
            if (string.IsNullOrEmpty(heroCode) || !corps.TryGetValue(heroCode, out var c)) return false;
            // The string is not checked against known formations; unknown values fall through to
            // the default branches in FormationSlot, FormationLabel and ApplyFormationDoctrine.
            c.formation = formation ?? "chang_she";
            GameEventLog.Instance?.Add(c.hero.HeroName + " đổi trận: " + FormationLabel(c.formation));
            return true;
        }

        private Corps GetOrCreate(RtsHero hero)
        {
            // An existing corps gets its hero reference refreshed, so a respawned hero object
            // takes over its old units.
            if (corps.TryGetValue(hero.HeroCode, out var c)) { c.hero = hero; return c; }
            c = new Corps { id = nextId++, heroCode = hero.HeroCode, hero = hero };
            // SetCorps is called on the hero only when the corps is first created.
            corps[hero.HeroCode] = c; hero.SetCorps(c.id); return c;
        }

        private void UpdateCorps(Corps c)
        {
            // This fallback compares codes case-sensitively, unlike the dictionary lookup.
            if (c.hero == null) { c.hero = FindObjectsByType<RtsHero>().FirstOrDefault(h => h != null && h.HeroCode == c.heroCode); if (c.hero == null) return; }
            var heroUnit = c.hero.GetComponent<RtsUnit>();
            // While the hero unit is dead, its corps keeps its units but receives no following or
            // modifiers.
            if (heroUnit == null || !heroUnit.IsAlive) return;
            c.units.RemoveAll(u => u == null || !u.IsAlive);

            var rule = ThreeKingdomsGameData.GetHeroCorpsRule("standard_corps");
            float spacing = rule != null ? rule.followSpacing : 1.8f;
            // Bộ binh đi trước, kỵ binh rồi cung thủ theo sau, công thành và quân khác ở cuối.
            var ordered = c.units.OrderBy(u => FormationRank(u.Role)).ToList();
            // Slot index i counts every ordered unit, including selected ones that skip moving, so
            // their slots stay empty rather than being filled by others.
            for (int i = 0; i < ordered.Count; i++)
            {
                var u = ordered[i];
                if (u == null) continue;
                // Specialty and doctrine modifiers are reapplied every tick, even to units the
                // player is steering directly.
                HeroTroopSpecialtyController.Instance?.Apply(c.hero, u);
                ApplyFormationDoctrine(c, u);
                if (u.IsSelected) continue; // người chơi vừa chỉ huy trực tiếp
                var local = FormationSlot(c.formation, i, ordered.Count, spacing);
                // Slot offsets are in the hero's local space, so the formation turns with the hero
                // and negative z places units behind it.
                var target = c.hero.transform.TransformPoint(local);
                target.y = 0f;
                // A move is issued only when the unit is more than 3 units from its slot (9 is 3
                // squared), so small drift does not trigger constant re-pathing.
                if ((u.transform.position - target).sqrMagnitude > 9f) u.TacticalMoveTo(target);
            }
        }

        /// <summary>
        /// Lower ranks are placed earlier in the order and thus in slots nearer the hero; unlisted
        /// roles rank last.
        /// </summary>
        private static int FormationRank(RtsUnitRole role)
        {
            switch (role)
            {
                case RtsUnitRole.Swordsman: case RtsUnitRole.Pikeman: case RtsUnitRole.RoyalGuard: case RtsUnitRole.IronJuggernaut: case RtsUnitRole.FemaleSwordsman: case RtsUnitRole.FemalePikeman: return 0;
                case RtsUnitRole.Cavalry: case RtsUnitRole.SteppeLancer: return 1;
                case RtsUnitRole.Archer: case RtsUnitRole.Crossbowman: case RtsUnitRole.LongbowRanger: case RtsUnitRole.FemaleArcher: return 2;
                case RtsUnitRole.Siege: return 3;
                default: return 4;
            }
        }

        /// <summary>
        /// Returns the local offset of slot i for spacing s. In "feng_shi", row r holds indices r²
        /// to (r+1)²−1; e.g. i = 5 gives row 2, rowStart 4, x = (5 − 4 − 1)s = 0, z = −3 × 0.88s.
        /// </summary>
        private static Vector3 FormationSlot(string formation, int i, int count, float s)
        {
            var f = (formation ?? "chang_she").ToLowerInvariant();
            if (f == "feng_shi")
            {
                int row = Mathf.FloorToInt(Mathf.Sqrt(i));
                int rowStart = row * row;
                return new Vector3((i - rowStart - row * 0.5f) * s, 0f, -(row + 1) * s * .88f);
            }
            if (f == "he_yi")
            {
                // Even indices go left and odd right, two per rank; i = 3 gives side 1, rank 2, x
                // = 1.64s, z = −1.1s.
                int side = i % 2 == 0 ? -1 : 1; int rank = i / 2 + 1;
                return new Vector3(side * rank * s * .82f, 0f, -rank * s * .55f);
            }
            if (f == "yan_xing")
            {
                // i = 3 gives side 1, rank 1, x = 2 × 0.72s = 1.44s, z = −1.56s.
                int side = i % 2 == 0 ? -1 : 1; int rank = i / 2;
                return new Vector3(side * (rank + 1) * s * .72f, 0f, -(rank + 1) * s * .78f);
            }
            if (f == "yu_lin")
            {
                // Column count follows the square root of the corps size, clamped to 3–6; count 10
                // gives 4 columns, and i = 5 lands in row 1, column 1.
                int cols = Mathf.Clamp(Mathf.CeilToInt(Mathf.Sqrt(Mathf.Max(1, count))), 3, 6); int row = i / cols; int col = i % cols;
                // Odd rows shift right by 0.45s; for i = 5 with 4 columns x = (1 − 1.5) × 0.78s +
                // 0.45s = 0.06s.
                float stagger = row % 2 == 0 ? 0f : s * .45f;
                return new Vector3((col - (cols - 1) * .5f) * s * .78f + stagger, 0f, -(row + 1) * s * .82f);
            }
            // Default formation: two columns at ±0.36s, with a new rank every two units.
            int side0 = i % 2, rank0 = i / 2;
            return new Vector3((side0 - .5f) * s * .72f, 0f, -(rank0 + 1) * s * .88f);
        }

        private static string FormationLabel(string f)
        {
            switch ((f ?? "").ToLowerInvariant())
            {
                case "feng_shi": return "PHONG THỈ";
                case "he_yi": return "HẠC DỰC";
                case "yan_xing": return "NHẠN HÀNH";
                case "yu_lin": return "NGƯ LÂN";
                // Any unrecognised or null formation shows the default label.
                default: return "TRƯỜNG XÀ";
            }
        }

        private void ApplyFormationDoctrine(Corps c, RtsUnit u)
        {
            if (c == null || c.hero == null || u == null) return;
            // Mỗi trận có hệ số sát thương/xung kích/tốc độ khác nhau; Thống soái cao phát huy thêm.
            float cmd01 = Mathf.Clamp01(c.hero.Command / 100f);
            var f = (c.formation ?? "chang_she").ToLowerInvariant();
            float damage = 1f, impact = 0f, speed = 1f;
            switch (f)
            {
                case "feng_shi":
                    damage = 1.08f + .06f * cmd01;
                    impact = .25f;
                    speed = 1.04f;
                    break;
                case "he_yi":
                    damage = (u.Role == RtsUnitRole.Cavalry || u.Role == RtsUnitRole.SteppeLancer) ? 1.12f : 1.05f;
                    impact = .35f;
                    speed = 1.05f;
                    break;
                case "yan_xing":
                    damage = (u.Role == RtsUnitRole.Archer || u.Role == RtsUnitRole.FemaleArcher || u.Role == RtsUnitRole.Crossbowman || u.Role == RtsUnitRole.LongbowRanger) ? 1.13f : 1.03f;
                    impact = .2f;
                    speed = 1.02f;
                    break;
                case "yu_lin":
                    damage = 1.03f;
                    impact = 1.8f + 1.2f * cmd01;
                    speed = .91f;
                    break;
                default:
                    damage = 1.02f;
                    impact = .65f;
                    speed = 1.08f;
                    break;
            }

            // Finds the nearest hero on another team, searching all heroes once per unit per tick.
            var enemyHero = FindObjectsByType<RtsHero>()
                .Where(h => h != null && h.GetComponent<RtsUnit>() != null && h.GetComponent<RtsUnit>().Team != u.Team)
                .OrderBy(h => (h.transform.position - u.transform.position).sqrMagnitude)
                .FirstOrDefault();
            if (enemyHero != null && FormationCounterController.Instance != null)
            {
                // An enemy hero with no corps here counts as using "chang_she".
                string enemyForm = GetFormation(enemyHero.HeroCode);
                damage *= FormationCounterController.Instance.CounterMultiplier(f, enemyForm);
            }
            if (HeroOfficeController.Instance != null) damage *= HeroOfficeController.Instance.GetArmyDamageMultiplier(c.hero.HeroCode);
            u.ApplyArmyCommand(1.4f, damage, impact, speed);
        }

        private void CycleFormation(Corps c)
        {
            var f = (c.formation ?? "chang_she").ToLowerInvariant();
            // Cycles chang_she, feng_shi, he_yi, yan_xing, yu_lin and back; any unknown value
            // resets to chang_she.
            c.formation = f == "chang_she" ? "feng_shi" : f == "feng_shi" ? "he_yi" : f == "he_yi" ? "yan_xing" : f == "yan_xing" ? "yu_lin" : "chang_she";
            GameEventLog.Instance?.Add(c.hero.HeroName + " bày trận: " + FormationLabel(c.formation));
        }

        private string ClassLabel(RtsHero h)
        {
            if (h == null) return "";
            switch ((h.CharacterClass ?? "").ToLowerInvariant())
            {
                case "hao_kiet": return "Hào Kiệt";
                case "phuong_si": return "Phương Sĩ";
                case "quan_su": return "Quân Sư";
                case "am_sat": return "Ám Sát";
                // Unknown or empty classes show the default class label.
                default: return "Võ Tướng";
            }
        }

        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible)
                return;

            // The panel draws only when the gameplay UI gate is open and F6 has toggled it on.
            if (!open) return;
            // Height is capped at 610 px and at the screen height minus 140.
            var r = new Rect(20, 110, 390, Mathf.Min(610, Screen.height - 140));
            GUI.Box(r, "QUÂN ĐOÀN TƯỚNG • F6");
            if (GUI.Button(new Rect(r.xMax - 31f, r.y + 3f, 24f, 21f), RtsUiIconRegistry.Content(UiIconId.Close, "Đóng quân đoàn", "X"))) { open = false; return; }
            var heroes = FindObjectsByType<RtsHero>().Where(h => h != null).OrderBy(h => h.HeroName).ToArray();
            var viewport = new Rect(r.x + 10, r.y + 30, r.width - 20, r.height - 40);
            // Each hero takes a 100 px row plus 20 px padding; the content is never shorter than
            // the viewport.
            var content = new Rect(0, 0, viewport.width - 18, Mathf.Max(viewport.height - 5f, heroes.Length * 100 + 20));
            scroll = GUI.BeginScrollView(viewport, scroll, content);
            // The finally block ensures EndScrollView always pairs with BeginScrollView, even when
            // a button handler returns or throws.
            try
            {
                float y = 4;
                foreach (var h in heroes)
                {
                    corps.TryGetValue(h.HeroCode, out var c);
                    GUI.Box(new Rect(4, y, content.width - 8, 92), "");
                    GUI.Label(new Rect(12, y + 5, 210, 20), h.HeroName + " • " + ClassLabel(h));
                    GUI.Label(new Rect(12, y + 27, 210, 18), "Quân đoàn: " + (c == null ? "chưa lập" : ("#" + c.id + " • " + c.units.Count + " quân")));
                    GUI.Label(new Rect(12, y + 47, 210, 18), "Trận: " + (c == null ? "—" : FormationLabel(c.formation)));
                    // Average morale of non-null units; a missing or empty corps shows 100%.
                    float morale = c == null || c.units.Count == 0 ? 1f : c.units.Where(u => u != null).Select(u => u.Morale01).DefaultIfEmpty(1f).Average();
                    GUI.Label(new Rect(12, y + 64, 210, 18), "Sĩ khí: " + Mathf.RoundToInt(morale * 100f) + "%");
                    // Counter advice appears only for heroes with a corps and Intelligence of at
                    // least 82.
                    if (c != null && h.Intelligence >= 82 && FormationCounterController.Instance != null)
                    {
                        var enemyHero = FindObjectsByType<RtsHero>()
                            .Where(x => x != null && x.GetComponent<RtsUnit>() != null && x.GetComponent<RtsUnit>().Team != h.GetComponent<RtsUnit>().Team)
                            .OrderBy(x => (x.transform.position - h.transform.position).sqrMagnitude)
                            .FirstOrDefault();
                        if (enemyHero != null) GUI.Label(new Rect(12, y + 79, 250, 18), FormationCounterController.Instance.Advice(h, GetFormation(enemyHero.HeroCode)));
                    }
                    // Available for every listed hero; it assigns whatever units are selected at
                    // click time.
                    if (GUI.Button(new Rect(content.width - 142, y + 8, 126, 30), RtsUiIconRegistry.ContentWithText(UiIconId.Army, "GÁN QUÂN", "Gán quân đang chọn cho võ tướng"))) AssignSelectedToHero(h.HeroCode);
                    // Cycling is offered only once the hero has a corps.
                    if (c != null && GUI.Button(new Rect(content.width - 142, y + 44, 126, 27), RtsUiIconRegistry.ContentWithText(UiIconId.Formation, "ĐỔI TRẬN", "Đổi trận hình quân đoàn"))) CycleFormation(c);
                    y += 100;
                }
            }
            finally { GUI.EndScrollView(); }

        }
    }
}

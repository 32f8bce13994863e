/*
 * Lets a team cast area stratagems and draws the player's stratagem panel. Execute checks the
 * team's cooldown and picks a caster with FindBestCaster. It then sizes the radius from the
 * caster's Intelligence and the strength from StrategemPower, and passes timed modifiers to living
 * units inside the radius: enemy units for the hostile types, own units for the supportive ones.
 * Feint and LureEnemy also open a per-team deception window that IsFormationDeceptionActive
 * reports. A cast that succeeds records its label, starts the team's cooldown and logs the event.
 * Panel buttons call Execute for the player at the map's world center, and ChooseForAI maps an AI
 * mode to a type.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class StrategemController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object, so
        /// destroying an older copy never clears a newer one.
        /// </summary>
        public static StrategemController Instance { get; private set; }
        public string LastPlayerStrategem { get; private set; } = "—";
        public string LastEnemyStrategem { get; private set; } = "—";

        /// <summary>
        /// Absolute Time.time values before which the team may not cast; zero at start, so the
        /// first cast is never blocked.
        /// </summary>
        private float playerCooldown;
        private float enemyCooldown;
        /// <summary>
        /// Absolute end times of each team's deception window.
        /// </summary>
        private float playerFormationDeceptionUntil;
        private float enemyFormationDeceptionUntil;

        public bool IsFormationDeceptionActive(RtsTeam team)
        {
            return Time.time < (team == RtsTeam.Player ? playerFormationDeceptionUntil : enemyFormationDeceptionUntil);
        }

        private void ActivateFormationDeception(RtsTeam team, float seconds)
        {
            // Windows last at least 0.5 s and only ever extend: with a window ending at t=30, an
            // 11 s cast at t=20 gives 31, but a 5 s cast gives 25 and leaves 30.
            float end = Time.time + Mathf.Max(0.5f, seconds);
            if (team == RtsTeam.Player)
                playerFormationDeceptionUntil = Mathf.Max(playerFormationDeceptionUntil, end);
            else
                enemyFormationDeceptionUntil = Mathf.Max(enemyFormationDeceptionUntil, end);
        }

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        public bool Execute(RtsTeam team, StrategemType type, Vector3 center)
        {
            // Both early exits return before any state changes, so a blocked cast costs no
            // cooldown.
            if (team == RtsTeam.Player && Time.time < playerCooldown) return false;
            if (team == RtsTeam.Enemy && Time.time < enemyCooldown) return false;

            var hero = FindBestCaster(team);
            // Only the player is told that no caster exists, and no cooldown starts.
            if (hero == null)
            {
                if (team == RtsTeam.Player) GameEventLog.Instance?.Add("Cần tướng đang xuất trận để thi triển kế sách.");
                return false;
            }
            // Power falls back to 1 without the attribute controller. Mathf.Lerp clamps its t to
            // 0..1, but the last, additive argument below is power times a constant and is not
            // clamped.
            float power = HeroAttributeController.Instance != null
                ? HeroAttributeController.Instance.StrategemPower(hero)
                : 1f;
            // Radius scales by 0.25% per Intelligence point away from 70: Reinforce with
            // Intelligence 90 gives 18 × 1.05 = 18.9, and another type with Intelligence 30 gives
            // 14 × 0.9 = 12.6.
            float radius = (type == StrategemType.Reinforce ? 18f : 14f) * (1f + (hero.Intelligence - 70) * 0.0025f);

            // The deception window opens even when no unit lies inside the radius.
            if (type == StrategemType.Feint) ActivateFormationDeception(team, 14f);
            else if (type == StrategemType.LureEnemy) ActivateFormationDeception(team, 11f);

            // Every cast scans all units and uses full 3D distance from center.
            foreach (var u in Object.FindObjectsByType<RtsUnit>())
            {
                if (u == null || !u.IsAlive || Vector3.Distance(u.transform.position, center) > radius) continue;
                bool friendly = u.Team == team;
                // FireAttack, Feint, CutSupply and LureEnemy touch only units of other teams;
                // Ambush, HoldFast and Reinforce touch only units of the casting team. For
                // example, FireAttack at power 0.5 passes 10, 0.91, 0.94 and -0.05.
                switch (type)
                {
                    case StrategemType.FireAttack:
                        if (!friendly) u.ApplyStratagem(10f, Mathf.Lerp(1f, 0.82f, power), Mathf.Lerp(1f, 0.88f, power), -0.10f * power);
                        break;
                    case StrategemType.Ambush:
                        if (friendly) u.ApplyStratagem(12f, Mathf.Lerp(1f, 1.20f, power), Mathf.Lerp(1f, 1.08f, power), 0.10f * power);
                        break;
                    case StrategemType.Feint:
                        if (!friendly) u.ApplyStratagem(8f, Mathf.Lerp(1f, 0.92f, power), Mathf.Lerp(1f, 0.78f, power), -0.06f * power);
                        break;
                    case StrategemType.CutSupply:
                        if (!friendly) u.ApplyStratagem(14f, Mathf.Lerp(1f, 0.84f, power), Mathf.Lerp(1f, 0.86f, power), -0.16f * power);
                        break;
                    case StrategemType.HoldFast:
                        if (friendly) u.ApplyStratagem(16f, Mathf.Lerp(1f, 1.05f, power),
                            Mathf.Lerp(1f, 0.82f, power), 0.18f * power);
                        break;
                    case StrategemType.LureEnemy:
                        if (!friendly) u.ApplyStratagem(10f, Mathf.Lerp(1f, 0.90f, power), Mathf.Lerp(1f, 0.92f, power), -0.08f * power);
                        break;
                    case StrategemType.Reinforce:
                        if (friendly) u.ApplyStratagem(15f, Mathf.Lerp(1f, 1.10f, power), Mathf.Lerp(1f, 1.10f, power), 0.16f * power);
                        break;
                }
            }

            string label = Label(type);
            // The cooldown starts only after a successful cast: 28 s for the player, 24 s for the
            // enemy.
            if (team == RtsTeam.Player) { LastPlayerStrategem = label; playerCooldown = Time.time + 28f; }
            else { LastEnemyStrategem = label; enemyCooldown = Time.time + 24f; }
            GameEventLog.Instance?.Add((team == RtsTeam.Player ? "QUÂN SƯ: " : "MƯU KẾ ĐỊCH: ") + hero.HeroName + " thi triển " + label);
            return true;
        }

        /// <summary>
        /// Score is Intelligence × 1.15 + Politics × 0.45 + Command × 0.25 plus a class bonus.
        /// Intelligence 90, Politics 80 and Command 60 give 154.5, or 189.5 with the quan_su tag.
        /// The comparison is strict, so the first hero found wins a tie. Returns null when the team
        /// has no living hero.
        /// </summary>
        private RtsHero FindBestCaster(RtsTeam team)
        {
            RtsHero best = null;
            float bestScore = -1f;
            foreach (var h in Object.FindObjectsByType<RtsHero>())
            {
                var u = h != null ? h.GetComponent<RtsUnit>() : null;
                if (h == null || u == null || !u.IsAlive || u.Team != team) continue;
                // Contains is case-sensitive, and quan_su is tested first, so a class holding both
                // tags gets 35.
                float classBonus = (h.CharacterClass ?? "").Contains("quan_su") ? 35f : (h.CharacterClass ?? "").Contains("phuong_si") ? 28f : 0f;
                float score = h.Intelligence * 1.15f + h.Politics * 0.45f + h.Command * 0.25f + classBonus;
                if (score > bestScore) { bestScore = score; best = h; }
            }
            return best;
        }

        /// <summary>
        /// Modes not listed fall through to Reinforce.
        /// </summary>
        public StrategemType ChooseForAI(StrategicAIMode mode)
        {
            switch (mode)
            {
                case StrategicAIMode.DefendCapital: return StrategemType.HoldFast;
                case StrategicAIMode.RaidSupply: return StrategemType.CutSupply;
                case StrategicAIMode.SecurePass: return StrategemType.Ambush;
                case StrategicAIMode.SeizeCounty: return StrategemType.Feint;
                case StrategicAIMode.AssaultCapital: return StrategemType.FireAttack;
                default: return StrategemType.Reinforce;
            }
        }

        /// <summary>
        /// Tên tiếng Việt của từng tín hiệu chỉ huy.
        /// </summary>
        public static string Label(StrategemType type) => type switch
        {
            StrategemType.FireAttack => "Hỏa Công",
            StrategemType.Ambush => "Phục Binh",
            StrategemType.Feint => "Nghi Binh",
            StrategemType.CutSupply => "Đoạn Lương",
            StrategemType.HoldFast => "Cố Thủ",
            StrategemType.LureEnemy => "Dụ Địch",
            _ => "Tăng Viện"
        };

        private static UiIconId Icon(StrategemType type) => type switch
        {
            StrategemType.FireAttack => UiIconId.Attack,
            StrategemType.Ambush => UiIconId.AttackMove,
            StrategemType.Feint => UiIconId.Neutral,
            StrategemType.CutSupply => UiIconId.Food,
            StrategemType.HoldFast => UiIconId.Defense,
            StrategemType.LureEnemy => UiIconId.Follow,
            _ => UiIconId.Army
        };

        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            // The panel draws only when the gameplay UI gate and the strategem window are both
            // visible.
            if (!RtsUiWindowManager.IsVisible("strategem", false)) return;
            var panel = RtsUiWindowManager.GetRect("strategem",
                new Rect(74f, Screen.height - 250f, 260f, 220f), 240f, 200f);
            GUI.Box(panel, "QUÂN SƯ • KẾ SÁCH");
            if (GUI.Button(new Rect(panel.xMax - 30f, panel.y + 4f, 24f, 22f),
                RtsUiIconRegistry.Content(UiIconId.Close, "Đóng mưu lược", "X")))
            {
                RtsUiWindowManager.SetVisible("strategem", false);
                return;
            }
            GUI.Label(new Rect(panel.x + 12f, panel.y + 30f, panel.width - 24f, 20f), "Kế gần nhất: " + LastPlayerStrategem);
            float y = panel.y + 55f;
            // Buttons show no cooldown; a click during cooldown just makes Execute return false
            // with no message.
            foreach (var st in new[] { StrategemType.FireAttack, StrategemType.Ambush, StrategemType.Feint, StrategemType.CutSupply, StrategemType.HoldFast, StrategemType.LureEnemy, StrategemType.Reinforce })
            {
                if (GUI.Button(new Rect(panel.x + 12f, y, panel.width - 24f, 24f),
                    RtsUiIconRegistry.ContentWithText(Icon(st), Label(st), "Thi triển kế sách " + Label(st))))
                    Execute(RtsTeam.Player, st, ThreeKingdomsMapController.WorldCenter);
                y += 26f;
                // With the default 220 px height, rows start at +55 and the limit is +192, so the
                // loop stops after six buttons and Reinforce appears only once the panel is at
                // least 239 px tall.
                if (y > panel.yMax - 28f) break;
            }
            panel = RtsUiWindowManager.HandleWindow("strategem", panel, 28f, 240f, 200f);
        }
    }
}

/*
 * Every six seconds, checks whether the player and an ally are jointly at war against a current
 * target. When the estimated combined contribution is high enough, it opens a loot claim for that
 * ally. Only the first pending claim is drawn, and only while the nation strategy window is
 * visible. The player's choice of fair split, keeping the city or yielding pays out resources,
 * changes the ally relation and clears the claim's pending flag, so the next pending claim shows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class CoalitionWarSettlementController : MonoBehaviour
    {
        public static CoalitionWarSettlementController Instance { get; private set; }
        private sealed class Claim
        {
            public string ally = "", allyName = "", target = "";
            public float playerContribution, allyContribution;
            public int goldPool, foodPool;
            public bool pending;
            public float createdAt;
        }
        /// <summary>
        /// One claim per ally code. A resolved claim stays here with pending false and is
        /// overwritten the next time detection passes for that ally.
        /// </summary>
        private readonly Dictionary<string, Claim> claims = new Dictionary<string, Claim>(StringComparer.OrdinalIgnoreCase);
        private PlayerEconomy economy;
        /// <summary>
        /// Starts at 0, so detection runs on the first Update.
        /// </summary>
        private float nextTick;
        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }
        private void Update()
        {
            // Keeps looking until an economy is found. Detection still runs without one, but
            // payouts then skip the resources.
            if (economy == null) economy = FindAnyObjectByType<PlayerEconomy>();
            if (Time.time < nextTick) return;
            nextTick = Time.time + 6f;
            DetectCoalitionSettlement();
        }
        private void DetectCoalitionSettlement()
        {
            FactionDiplomacyController d = FactionDiplomacyController.Instance;
            if (d == null) return;
            string target = d.CurrentWarTargetCode();
            foreach (string ally in new[] { "wei", "shu", "wu" })
            {
                // Skips when there is no joint commitment or no war target, or when the ally is
                // itself the target.
                if (!d.HasJointWarCommitment(ally) || string.IsNullOrEmpty(target) || ally == target) continue;
                if (claims.ContainsKey(ally) && claims[ally].pending) continue;
                float playerContribution = EstimatePlayerContribution();
                float allyContribution = AlliedReinforcementController.Instance != null ? AlliedReinforcementController.Instance.GetContribution(ally) : 0f;
                // Example: 10 live player units (8) plus 2 active heroes (6) gives 14, and an ally
                // contribution of 5 makes 19, which passes the threshold of 18. The pools are then
                // gold 60 + round(26.6) = 87 and food 90 + 38 = 128.
                if (playerContribution + allyContribution < 18f) continue;
                claims[ally] = new Claim
                {
                    ally = ally, allyName = ally.ToUpperInvariant(), target = target,
                    playerContribution = playerContribution, allyContribution = allyContribution,
                    goldPool = 60 + Mathf.RoundToInt((playerContribution + allyContribution) * 1.4f),
                    foodPool = 90 + Mathf.RoundToInt((playerContribution + allyContribution) * 2f),
                    pending = true, createdAt = Time.time
                };
                GameEventLog.Instance?.Add("CHIẾN LỢI PHẨM: liên quân " + ally.ToUpperInvariant() + " yêu cầu phân chia thành quả chiến dịch.");
            }
        }
        private float EstimatePlayerContribution()
        {
            int units = 0;
            foreach (var u in UnityEngine.Object.FindObjectsByType<RtsUnit>())
                if (u != null && u.IsAlive && u.Team == RtsTeam.Player) units++;
            int heroes = 0;
            // Counts every active RtsHero, with no team check.
            foreach (var h in UnityEngine.Object.FindObjectsByType<RtsHero>())
                if (h != null && h.gameObject.activeInHierarchy) heroes++;
            // Clamped to 0–100, so large armies stop raising the pools.
            return Mathf.Clamp(units * 0.8f + heroes * 3f, 0f, 100f);
        }
        private void FairSplit(Claim c)
        {
            // The floor of 1 avoids dividing by zero when both contributions are 0.
            float total = Mathf.Max(1f, c.playerContribution + c.allyContribution);
            // The player gets between 30% and 75%. For the claim above, 14/19 ≈ 0.737 gives 64
            // gold and 94 food.
            float playerShare = Mathf.Clamp(c.playerContribution / total, 0.30f, 0.75f);
            int gold = Mathf.RoundToInt(c.goldPool * playerShare);
            int food = Mathf.RoundToInt(c.foodPool * playerShare);
            if (economy != null) { economy.Add(ResourceType.Food, food); economy.Add(ResourceType.Gold, gold); }
            FactionDiplomacyController.Instance?.AdjustRelation(c.ally, 7f, "Chia chiến lợi phẩm công bằng");
            c.pending = false;
            GameEventLog.Instance?.Add("PHÂN CHIA: Player nhận " + food + " lương + " + gold + " vàng; quan hệ đồng minh +7.");
        }
        private void ClaimCity(Claim c)
        {
            // Pays the whole pool to the player at the cost of a −18 relation.
            if (economy != null) { economy.Add(ResourceType.Food, c.foodPool); economy.Add(ResourceType.Gold, c.goldPool); }
            FactionDiplomacyController.Instance?.AdjustRelation(c.ally, -18f, "Tranh quyền sở hữu thành và chiến lợi phẩm");
            c.pending = false;
            GameEventLog.Instance?.Add("TRANH THÀNH: Player giữ toàn bộ chiến lợi phẩm; " + c.allyName + " bất mãn mạnh.");
        }
        private void YieldToAlly(Claim c)
        {
            // Yielding pays only 22% of the gold and no food: 87 × 0.22 rounds to 19. In exchange
            // the relation rises by 16.
            int gold = Mathf.RoundToInt(c.goldPool * 0.22f);
            economy?.Add(ResourceType.Gold, gold);
            FactionDiplomacyController.Instance?.AdjustRelation(c.ally, 16f, "Nhường quyền ưu tiên sau chiến dịch");
            c.pending = false;
            GameEventLog.Instance?.Add("NHƯỜNG THÀNH: đồng minh được ưu tiên; Player nhận " + gold + " vàng, quan hệ +16.");
        }
        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            Claim c = null;
            // Dictionary order decides which pending claim is shown first.
            foreach (var item in claims.Values)
                if (item.pending) { c = item; break; }
            if (c == null || !RtsUiWindowManager.IsVisible("nation_strategy", true)) return;
            Rect r = new Rect(Screen.width * 0.5f - 230f, 90f, 460f, 190f);
            GUI.Box(r, "HỘI NGHỊ SAU CHIẾN DỊCH");
            GUI.Label(new Rect(r.x + 15f, r.y + 30f, 430f, 20f), "Liên quân: PLAYER + " + c.allyName + " • Địch: " + c.target.ToUpperInvariant());
            GUI.Label(new Rect(r.x + 15f, r.y + 54f, 430f, 20f), "Đóng góp: Player " + Mathf.RoundToInt(c.playerContribution) + " • Đồng minh " + Mathf.RoundToInt(c.allyContribution));
            GUI.Label(new Rect(r.x + 15f, r.y + 78f, 430f, 20f), "Chiến lợi phẩm: " + c.foodPool + " Lương • " + c.goldPool + " Vàng");
            // The three buttons each resolve the same claim. Only the one clicked runs, because
            // the frame returns a single click.
            if (GUI.Button(new Rect(r.x + 15f, r.y + 112f, 135f, 42f), RtsUiIconRegistry.ContentWithText(UiIconId.Confirm, "CHIA CÔNG BẰNG", "Chia chiến lợi phẩm theo đóng góp"))) FairSplit(c);
            if (GUI.Button(new Rect(r.x + 162f, r.y + 112f, 135f, 42f), RtsUiIconRegistry.ContentWithText(UiIconId.CaptureBuilding, "GIỮ THÀNH", "Nhận quyền kiểm soát thành"))) ClaimCity(c);
            if (GUI.Button(new Rect(r.x + 309f, r.y + 112f, 135f, 42f), RtsUiIconRegistry.ContentWithText(UiIconId.Friendly, "NHƯỜNG ĐỒNG MINH", "Nhường quyền lợi cho đồng minh"))) YieldToAlly(c);
            GUI.Label(new Rect(r.x + 15f, r.y + 160f, 430f, 18f), "Quyết định ảnh hưởng trực tiếp quan hệ ngoại giao.");
        }
    }
}

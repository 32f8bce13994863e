/*
 * Runs a standing army for each of the three factions, kept as an `Army` record keyed by faction
 * name. `Update` recreates missing armies every 8 seconds and ticks each army every frame. A tick
 * refills troops on a timer at a cost in capital food and depot stock, and picks a campaign every
 * 7 seconds. It then either marches the army's root object along a route to capture a strategic
 * node or capital, or returns it home to recover supply and morale. Public methods let other
 * controllers read army size or position, and adjust morale, supply or a timed damage bonus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    // Core institution: each faction has a persistent professional army with local supply, morale,
    // garrison returns and campaign objectives.
    public sealed class StandingFactionArmyController : MonoBehaviour
    {
        public static StandingFactionArmyController Instance { get; private set; }
        /// <summary>
        /// The most recently awakened instance becomes the shared instance; `OnDestroy` clears it
        /// only if it still points at this component, so destroying an older duplicate does not
        /// wipe a newer one.
        /// </summary>
        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }
        /// <summary>
        /// Starts at zero, so the first `Update` creates the armies at once.
        /// </summary>
        float nextBootstrap;
        Vector2 scroll;

        void Update()
        {
            if (Time.time >= nextBootstrap)
            {
                nextBootstrap = Time.time + 8f;
                EnsureArmies();
            }

            // Iterates over a copied array because `TickArmy` can remove entries from `armies`,
            // and changing a `Dictionary` during `foreach` over it throws.
            foreach (var a in armies.Values.ToArray())
                TickArmy(a);
        }

        void EnsureArmies()
        {
            // Only factions with no entry get an army, so an army removed after its root is
            // destroyed or its troops die is rebuilt on the next 8-second pass.
            foreach (var faction in new[] { "wei", "shu", "wu" })
            {
                if (armies.ContainsKey(faction)) continue;
                CreateArmy(faction);
            }
        }

        void CreateArmy(string faction)
        {
            // Uses the capital's exit point when a capital controller exists and falls back to the
            // fixed map position from `FactionHome` otherwise.
            var home = FactionCapitalController.Instance
                ? FactionCapitalController.Instance.GetCapitalExit(faction)
                : FactionHome(faction);

            var a = new Army
            {
                faction = faction,
                commander = FactionVisualRegistry.CommanderFor(faction),
                root = new GameObject("Standing Army " + faction.ToUpperInvariant()),
                home = home,
                objective = home,
                nextRecruit = Time.time + 10f
            };
            a.root.transform.position = home;
            a.root.AddComponent<FactionIdentity>().SetFaction(faction);
            a.banner = CreateBanner(a.root.transform, faction);
            armies[faction] = a;
            // Goes through the same cost checks as later refills, so a faction short on food or
            // depot stock starts with fewer than 8 troops.
            RecruitTo(a, 8);
            GameEventLog.Instance?.Add("QUÂN CHÍNH QUY " + FactionVisualRegistry.ShortName(faction) + " đã đóng quân tại căn cứ.");
        }

        /// <summary>
        /// Positions are fractions of the world side length; with a side of 1000, wei sits at
        /// centre plus (-300, 0, 280). Any other name, including "player", falls back to the map
        /// centre.
        /// </summary>
        Vector3 FactionHome(string faction)
        {
            float side = ThreeKingdomsMapController.WorldSide;
            Vector3 c = ThreeKingdomsMapController.WorldCenter;
            switch (faction)
            {
                case "wei": return c + new Vector3(-side * .30f, 0, side * .28f);
                case "shu": return c + new Vector3(-side * .30f, 0, -side * .27f);
                case "wu": return c + new Vector3(side * .31f, 0, -side * .20f);
                default: return c;
            }
        }

        /// <summary>
        /// Adds troops until the army reaches a cap derived from `desired`, stopping early when
        /// stocks run short. Troops above the cap are never removed.
        /// </summary>
        void RecruitTo(Army a, int desired)
        {
            if (a == null || a.root == null) return;
            // Destroyed troops compare equal to null in Unity, so they are dropped before counting
            // toward the cap.
            a.troops.RemoveAll(x => x == null);
            int cap = desired;
            if (FactionCohesionController.Instance != null)
                cap = Mathf.Max(3, Mathf.RoundToInt(desired * FactionCohesionController.Instance.RecruitmentMultiplier(a.faction)));
            if (CapitalDepotIndustryController.Instance != null)
                cap = Mathf.Max(2, Mathf.RoundToInt(cap * CapitalDepotIndustryController.Instance.RecruitmentMultiplier(a.faction)));
            while (a.troops.Count < cap)
            {
                // Capital infrastructure gates regeneration. All three stocks are checked before
                // any is spent, so a short one costs nothing.
                if ((FactionCapitalController.Instance != null && FactionCapitalController.Instance.GetFood(a.faction) < 18f) ||
                    (CapitalDepotIndustryController.Instance != null && (CapitalDepotIndustryController.Instance.Stock(a.faction, CapitalDepotType.Granary) < 4f ||
                                                                         CapitalDepotIndustryController.Instance.Stock(a.faction, CapitalDepotType.Arsenal) < 2f))) break;
                // Each soldier costs 18 food, 4 granary and 2 arsenal; the check above runs once
                // per soldier, so recruitment stops at the first one that cannot be paid for in
                // full.
                FactionCapitalController.Instance?.SpendRecruitFood(a.faction, 18f);
                CapitalDepotIndustryController.Instance?.Consume(a.faction, CapitalDepotType.Granary, 4f);
                CapitalDepotIndustryController.Instance?.Consume(a.faction, CapitalDepotType.Arsenal, 2f);
                int index = a.troops.Count;
                var q = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                q.name = FactionVisualRegistry.ShortName(a.faction) + " Chính Quy " + (index + 1);
                q.transform.SetParent(a.root.transform);
                // Lays troops out in rows of four, 1.25 apart across and 1.5 apart in depth. Index
                // 5 gives x = (1 − 1.5) × 1.25 = −0.625 and z = 1.5. Parenting to the root makes
                // the block move with it.
                q.transform.position = a.root.transform.position + new Vector3((index % 4 - 1.5f) * 1.25f, 0, (index / 4) * 1.5f);
                q.transform.localScale = new Vector3(.65f, .88f, .65f);
                var rend = q.GetComponent<Renderer>();
                if (rend != null) rend.material.color = FactionVisualRegistry.ColorFor(a.faction);
                var col = q.GetComponent<Collider>();
                // Trigger colliders get no physical collision response, so the capsules do not
                // push against each other or the ground.
                if (col != null) col.isTrigger = true;
                var agent = q.AddComponent<FactionBattleAgent>();
                float staffBonus = FactionCohesionController.Instance != null
                    ? FactionCohesionController.Instance.OfficerCommandMultiplier(a.faction)
                    : 1f;
                if (ArmyCommandStaffController.Instance != null)
                    staffBonus *= ArmyCommandStaffController.Instance.CommandMultiplier(a.faction);
                if (GovernmentOfficeCompoundController.Instance != null)
                    staffBonus *= GovernmentOfficeCompoundController.Instance.MilitaryAdministrationMultiplier(a.faction);
                // The hero aura is sampled at the new soldier's spawn position.
                float heroAura = BattlefieldHeroVisualController.Instance != null
                    ? BattlefieldHeroVisualController.Instance.CommandAura(a.faction, q.transform.position)
                    : 1f;
                float temporaryBonus = a.battleBonusUntil > Time.time ? a.temporaryBattleMultiplier : 1f;
                agent.SearchRadius = 20;
                // Damage is fixed when the soldier is created. Later changes to staff, aura or
                // temporary multipliers affect only troops recruited afterwards.
                agent.Damage = 7.5f * staffBonus * heroAura * temporaryBonus;
                agent.MoveSpeed = 3.2f;
                a.troops.Add(q);
            }
        }

        void TickArmy(Army a)
        {
            // A root destroyed elsewhere drops the record; `EnsureArmies` can then rebuild it.
            if (a.root == null)
            {
                armies.Remove(a.faction);
                return;
            }
            // A collapsed faction's army neither moves nor recruits. Its morale and supply decay,
            // and once every troop is gone the defeat is reported and the army is destroyed.
            if (FactionCollapseRestorationController.Instance != null && FactionCollapseRestorationController.Instance.IsDestroyed(a.faction))
            {
                a.morale = Mathf.Max(0, a.morale - Time.deltaTime * 0.35f);
                a.supply = Mathf.Max(0, a.supply - Time.deltaTime * 0.25f);
                a.troops.RemoveAll(x => x == null);
                if (a.troops.Count == 0)
                {
                    ArmyCommandStaffController.Instance?.ResolveDefeat(a.faction, 0.85f);
                    UnityEngine.Object.Destroy(a.root);
                    armies.Remove(a.faction);
                }
                return;
            }
            a.troops.RemoveAll(x => x == null);
            // Resets the multiplier once the bonus window ends, so a later call to
            // `ApplyTemporaryBattleBonus` starts from 1 rather than an expired value.
            if (a.battleBonusUntil <= Time.time) a.temporaryBattleMultiplier = 1f;

            if (Time.time >= a.nextRecruit)
            {
                a.nextRecruit = Time.time + 25f;
                // The timer advances even when recruitment is skipped, so an army on campaign with
                // supply at 50 or below waits a full 25 seconds for its next chance.
                if (!a.campaigning || a.supply > 50) RecruitTo(a, 8);
            }

            if (Time.time >= a.nextThink)
            {
                a.nextThink = Time.time + 7f;
                // `nextThink` starts at zero, so the first tick already tries to choose a
                // campaign; `ChooseCampaign` returns at once while the army is campaigning.
                ChooseCampaign(a);
            }

            if (a.campaigning)
            {
                float efficiency = FactionTerritorySupplyController.Instance != null
                    ? FactionTerritorySupplyController.Instance.SupplyEfficiency(a.faction, a.root.transform.position)
                    : 1f;
                if (FactionCollapseRestorationController.Instance != null)
                    efficiency *= FactionCollapseRestorationController.Instance.SupplyMultiplier(a.faction);
                // Efficiency is floored at 0.25 here, capping the drain at 0.4 per second. An
                // efficiency of 0.5 gives 0.2 per second and 1 gives 0.1.
                float drain = 0.10f / Mathf.Max(0.25f, efficiency);
                a.supply = Mathf.Max(0, a.supply - Time.deltaTime * drain);
                if (a.supply < 28) a.morale = Mathf.Max(0, a.morale - Time.deltaTime * (0.18f / efficiency));
                if (FactionCollapseRestorationController.Instance != null)
                    a.morale = Mathf.Min(a.morale, 100f * FactionCollapseRestorationController.Instance.ArmyMoraleMultiplier(a.faction));
                // Follows the route waypoints in order and heads straight for the objective once
                // the route is empty or used up.
                Vector3 nextWaypoint = a.route.Count > 0 && a.routeIndex < a.route.Count
                    ? a.route[a.routeIndex]
                    : a.objective;
                // `MoveRoot` stops about 2 units short, which is inside both the 5-unit waypoint
                // radius and the 8-unit arrival radius below.
                MoveRoot(a, nextWaypoint, 2.15f);
                if (a.route.Count > 0 && a.routeIndex < a.route.Count &&
                    Vector3.Distance(a.root.transform.position, nextWaypoint) < 5f)
                    a.routeIndex++;
                if ((a.route.Count == 0 || a.routeIndex >= a.route.Count) && Vector3.Distance(a.root.transform.position, a.objective) < 8f)
                {
                    string capitalOwner;
                    // A hostile capital at the objective must be assaulted before any node capture
                    // is tried.
                    if (GrandCapitalSiegeController.Instance != null &&
                        GrandCapitalSiegeController.Instance.IsCapitalPosition(a.objective, out capitalOwner) &&
                        capitalOwner != a.faction && FactionCombatRules.AreHostile(a.faction, capitalOwner))
                    {
                        if (!GrandCapitalSiegeController.Instance.ConductAssault(a.faction, capitalOwner, a.troops.Count))
                        {
                            a.supply = Mathf.Max(0, a.supply - 7f);
                            a.morale = Mathf.Max(8f, a.morale - 5f);
                            // Returning keeps the army on campaign at the objective, so the
                            // assault is retried on a later frame with the penalties applied again
                            // each time. This early exit also skips the withdrawal check further
                            // down.
                            return;
                        }
                        // On a successful assault the capital's ownership key moves to the
                        // attacker, and the code falls through to also try capturing the nearest
                        // node.
                        StrategicFactionOwnershipController.Instance?.SetOwner("capital_" + capitalOwner, a.faction);
                    }
                    if (!string.IsNullOrEmpty(a.targetFaction) && FactionSiegeCaptureBridge.Instance != null)
                    {
                        if (StrategicNodeSovereigntyController.Instance != null)
                        {
                            // Only a node within 12 units of the objective can be captured; with
                            // none, the campaign still ends below.
                            var node = StrategicNodeSovereigntyController.Instance.FindNearest(a.objective, 12f);
                            if (node != null)
                            {
                                string oldOwner = node.owner;
                                // A missing siege or garrison controller counts as success. With 9
                                // troops the garrison takes max(2, 9 / 2) = 4 damage.
                                bool sieged = SiegeEngineController.Instance == null ||
                                    SiegeEngineController.Instance.ConductSiege(a.faction, node.code,
                                        a.troops.Count);
                                bool breachedWalls = false;
                                if (sieged)
                                    breachedWalls = StrategicGarrisonController.Instance == null ||
                                        StrategicGarrisonController.Instance.DamageGarrison(node.code,
                                            Mathf.Max(2, a.troops.Count / 2));
                                if (sieged && breachedWalls)
                                {
                                    // Neutral nodes change owner directly, while enemy-held nodes
                                    // go through the capture bridge with their previous owner.
                                    if (oldOwner == "neutral")
                                        StrategicFactionOwnershipController.Instance?.SetOwner(node.code, a.faction);
                                    else
                                        FactionSiegeCaptureBridge.Instance.RegisterCapture(node.code, a.faction, oldOwner);
                                    SiegeEngineController.Instance?.Recover(a.faction, 12f);
                                }
                                else
                                {
                                    // A siege whose walls held costs 4 morale and 5 supply, while
                                    // a failed siege costs 2 and 3. Morale never drops below 10
                                    // from this.
                                    a.morale = Mathf.Max(10f, a.morale - (sieged ? 4f : 2f));
                                    a.supply = Mathf.Max(0f, a.supply - (sieged ? 5f : 3f));
                                }
                            }
                        }
                        else
                        {
                            // Without node sovereignty, the capture is recorded against the
                            // settlement nearest the objective and credited as taken from
                            // `targetFaction`.
                            string siteName = NearestStrategicSiteName(a.objective);
                            if (!string.IsNullOrEmpty(siteName))
                                FactionSiegeCaptureBridge.Instance.RegisterCapture(siteName, a.faction, a.targetFaction);
                        }
                    }
                    // Arrival ends the campaign whatever the siege result, and the army heads
                    // home.
                    a.objective = a.home;
                    a.targetFaction = "";
                    a.campaigning = false;
                    GameEventLog.Instance?.Add(FactionVisualRegistry.ShortName(a.faction) + " kết thúc chiến dịch và hồi quân.");
                }

                // Checked every campaigning frame after movement; supply under 10 or morale under
                // 20 sends the army home. This can also run just after the arrival branch, which
                // can log a second message on the same frame.
                if (a.supply < 10 || a.morale < 20)
                {
                    a.objective = a.home;
                    a.targetFaction = "";
                    a.campaigning = false;
                    GameEventLog.Instance?.Add(FactionVisualRegistry.ShortName(a.faction) + " rút về căn cứ vì hậu cần/sĩ khí.");
                }
            }
            else
            {
                MoveRoot(a, a.home, 2.4f);
                if (Vector3.Distance(a.root.transform.position, a.home) < 6f)
                {
                    // Recovery happens only within 6 units of home; refilling supply from 0 to 100
                    // at 0.55 per second takes about 182 seconds.
                    a.supply = Mathf.Min(100, a.supply + Time.deltaTime * 0.55f);
                    a.morale = Mathf.Min(100, a.morale + Time.deltaTime * 0.35f);
                    SiegeEngineController.Instance?.Recover(a.faction, Time.deltaTime * 0.8f);
                }
            }
        }

        void ChooseCampaign(Army a)
        {
            // An army needs at least 5 troops, 60 supply and 55 morale to launch a campaign.
            if (a.campaigning || a.troops.Count < 5 || a.supply < 60 || a.morale < 55) return;
            string enemy = ChooseHostileFaction(a.faction);
            if (string.IsNullOrEmpty(enemy)) return;
            // If no node is found, the army marches on the enemy's fixed home position; for
            // "player" that is the map centre.
            Vector3 objective = FactionHome(enemy);
            if (StrategicNodeSovereigntyController.Instance != null)
            {
                var frontline = FactionFrontlineController.Instance != null
                    ? FactionFrontlineController.Instance.BestFrontlineTarget(a.faction, a.root.transform.position)
                    : null;
                // A frontline target takes priority; otherwise the nearest node that is neutral or
                // hostile is chosen. The chosen node need not belong to `enemy`.
                var target = frontline ?? StrategicNodeSovereigntyController.Instance.Nodes
                    .Where(n => n != null && n.owner != a.faction &&
                           (n.owner == "neutral" || FactionCombatRules.AreHostile(a.faction, n.owner)))
                    .OrderBy(n => Vector3.Distance(a.root.transform.position, n.position))
                    .FirstOrDefault();
                if (target != null) objective = target.position;
            }
            else
            {
                var ctl = StrategicSettlementController.Instance;
                if (ctl != null && ctl.Sites.Count > 0)
                {
                    // This branch picks the nearest settlement without checking who owns it.
                    var target = ctl.Sites.Where(s => s != null).OrderBy(s => Vector3.Distance(a.root.transform.position, s.transform.position)).FirstOrDefault();
                    if (target != null) objective = target.transform.position;
                }
            }
            a.targetFaction = enemy;
            a.objective = objective;
            a.campaigning = true;
            // The route is cleared and the index reset before rebuilding, so the march starts from
            // the first new waypoint; without a route controller it goes straight to the
            // objective.
            a.route.Clear();
            a.routeIndex = 0;
            if (FactionCampaignRouteController.Instance != null)
                a.route.AddRange(FactionCampaignRouteController.Instance.BuildRoute(a.faction, a.root.transform.position, objective));
            GameEventLog.Instance?.Add("XUẤT QUÂN: " + FactionVisualRegistry.ShortName(a.faction) + " phát động chiến dịch chống " + FactionVisualRegistry.ShortName(enemy) + ".");
        }

        /// <summary>
        /// Picks uniformly at random among the other two factions and the player, keeping only
        /// those hostile to `faction`. Returns an empty string when none qualify, which cancels the
        /// campaign.
        /// </summary>
        string ChooseHostileFaction(string faction)
        {
            var candidates = new List<string>();
            foreach (var x in new[] { "wei", "shu", "wu" })
                if (x != faction && FactionCombatRules.AreHostile(faction, x)) candidates.Add(x);
            if (FactionCombatRules.AreHostile(faction, "player")) candidates.Add("player");
            if (candidates.Count == 0) return "";
            return candidates[UnityEngine.Random.Range(0, candidates.Count)];
        }

        /// <summary>
        /// Moves only the root on the ground plane, ignoring height difference, and stops once
        /// within 2 units (squared distance 4). Child troops and the banner follow it.
        /// </summary>
        static void MoveRoot(Army a, Vector3 target, float speed)
        {
            Vector3 direction = target - a.root.transform.position;
            direction.y = 0;
            if (direction.sqrMagnitude > 4f)
                a.root.transform.position += direction.normalized * speed * Time.deltaTime;
        }

        /// <summary>
        /// The cloth is parented to the pole, so it inherits the pole's non-uniform scale on top of
        /// its own local scale.
        /// </summary>
        static GameObject CreateBanner(Transform parent, string faction)
        {
            var pole = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            pole.name = FactionVisualRegistry.ShortName(faction) + " Quân Kỳ";
            pole.transform.SetParent(parent);
            pole.transform.localPosition = new Vector3(0, 1.7f, -3f);
            pole.transform.localScale = new Vector3(.08f, 1.7f, .08f);
            var poleCollider = pole.GetComponent<Collider>(); if (poleCollider != null) poleCollider.isTrigger = true;
            var cloth = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cloth.transform.SetParent(pole.transform);
            cloth.transform.localPosition = new Vector3(.9f, .55f, 0);
            cloth.transform.localScale = new Vector3(1.7f, .65f, .08f);
            var rend = cloth.GetComponent<Renderer>(); if (rend != null) rend.material.color = FactionVisualRegistry.ColorFor(faction);
            var col = cloth.GetComponent<Collider>(); if (col != null) col.isTrigger = true;
            return pole;
        }

        /// <summary>
        /// Returns an empty string when no settlements exist, which the caller treats as nothing to
        /// capture.
        /// </summary>
        static string NearestStrategicSiteName(Vector3 p)
        {
            var ctl = StrategicSettlementController.Instance;
            if (ctl == null || ctl.Sites.Count == 0) return "";
            var site = ctl.Sites.Where(x => x != null)
                .OrderBy(x => Vector3.Distance(x.transform.position, p)).FirstOrDefault();
            return site == null ? "" : site.SiteName;
        }

        public int ArmySize(string faction)
        {
            // Unknown factions report 0.
            return armies.TryGetValue(faction, out var a) ? a.troops.Count : 0;
        }

        /// <summary>
        /// Case-insensitive keys, so "WEI" and "wei" find the same army.
        /// </summary>
        readonly Dictionary<string, Army> armies = new Dictionary<string, Army>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keeps the larger multiplier and the later expiry. Take a bonus of 1.5 until t=20, then a
        /// call at t=10 with 1.2 for 30 seconds: the result is 1.5 until t=40. Only troops
        /// recruited before expiry get it, because damage is set at spawn.
        /// </summary>
        public void ApplyTemporaryBattleBonus(string faction, float multiplier, float duration)
        {
            Army army; if (!armies.TryGetValue(faction, out army)) return;
            army.temporaryBattleMultiplier = Mathf.Max(army.temporaryBattleMultiplier, multiplier);
            army.battleBonusUntil = Mathf.Max(army.battleBonusUntil, Time.time + duration);
        }

        public void DrainSupply(string faction, float amount)
        {
            // Supply is clamped to 0–100; calls for factions with no army are ignored, as in the
            // two morale methods below.
            Army army; if (armies.TryGetValue(faction, out army)) army.supply = Mathf.Clamp(army.supply - amount, 0f, 100f);
        }

        public void RestoreMorale(string faction, float amount)
        {
            Army army; if (armies.TryGetValue(faction, out army)) army.morale = Mathf.Clamp(army.morale + amount, 0f, 100f);
        }

        public void ReduceMorale(string faction, float amount)
        {
            Army army; if (armies.TryGetValue(faction, out army)) army.morale = Mathf.Clamp(army.morale - amount, 0f, 100f);
        }

        /// <summary>
        /// Falls back to the capital centre, or the map centre without a capital controller, when
        /// the faction has no live army.
        /// </summary>
        public Vector3 GetArmyPosition(string faction)
        {
            Army army;
            if (armies.TryGetValue(faction, out army) && army.root != null) return army.root.transform.position;
            return FactionCapitalController.Instance != null
                ? FactionCapitalController.Instance.GetCapitalCenter(faction)
                : ThreeKingdomsMapController.WorldCenter;
        }

        void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            // Draws nothing until at least one army exists and the nation strategy window is open.
            if (!RtsUiWindowManager.IsVisible("nation_strategy", true) || armies.Count == 0) return;
            var r = new Rect(Screen.width - 370, 90, 350, 160);
            GUI.Box(r, "QUÂN CHÍNH QUY • TAM QUỐC");
            float y = r.y + 28;
            // Each faction takes 40 pixels, so the three rows fit the 160-pixel box starting 28
            // below its top.
            foreach (var f in new[] { "wei", "shu", "wu" })
            {
                if (!armies.TryGetValue(f, out var a)) continue;
                string state = a.campaigning ? "Xuất quân → " + FactionVisualRegistry.ShortName(a.targetFaction) : "Đóng quân";
                GUI.Label(new Rect(r.x + 12, y, 325, 20),
                    FactionVisualRegistry.ShortName(f) + " • " + a.commander + " • " + a.troops.Count + " quân • " + state);
                GUI.Label(new Rect(r.x + 12, y + 18, 325, 18), "Lương " + Mathf.RoundToInt(a.supply) + " • Sĩ khí " + Mathf.RoundToInt(a.morale));
                y += 40;
            }
        }

        /// <summary>
        /// Supply and morale run from 0 to 100 and start full. `route` and `routeIndex` track the
        /// march and are reset whenever a campaign is chosen.
        /// </summary>
        sealed class Army
        {
            public GameObject root, banner;
            public readonly List<GameObject> troops = new List<GameObject>();
            public Vector3 home, objective;
            public string faction = "", commander = "", targetFaction = "";
            public float supply = 100, morale = 100, nextRecruit, nextThink;
            public float temporaryBattleMultiplier = 1f, battleBonusUntil;
            public bool campaigning;
            public readonly List<Vector3> route = new List<Vector3>();
            public int routeIndex;
        }
    }
}

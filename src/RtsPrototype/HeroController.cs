/*
 * Manages the player's named heroes: which ones are recruited, which are on the map, how they
 * level up, the passive auras and timed ability they give nearby allied units, and the two IMGUI
 * panels that drive all of this. Per-hero state is kept in two case-insensitive dictionaries keyed
 * by hero code. `progress` holds recruitment, experience, level and skill level. `deployedHeroes`
 * maps each code to its live `RtsHero`. `Initialize` must run before spawning, because spawning
 * needs the bootstrap and faction. Recruiting, deploying, leveling and ability use all change
 * `activeHero`/`activeHeroData`. `Update` reapplies auras every frame and handles the pending
 * respawn timer. Save and load go through `CaptureProgression`/`RestoreProgression` and
 * `RestoreTimers`/`RestoreHero`.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class HeroController : MonoBehaviour
    {
        private RtsBootstrap bootstrap;
        private FactionController faction;
        private PlayerEconomy economy;
        private RtsHero activeHero;
        private HeroDataRecord activeHeroData;
        /// <summary>
        /// Absolute `Time.time` at which the ability can fire again; `AbilityCooldownRemaining`
        /// derives the countdown from it.
        /// </summary>
        private float abilityReadyAt;
        /// <summary>
        /// Absolute `Time.time` at which the active hero respawns; -1 means no respawn is pending,
        /// and `Update` only acts on positive values.
        /// </summary>
        private float respawnAt = -1f;
        /// <summary>
        /// Mirrors the "hero_roster" window visibility; `OnGUI` forces it true whenever the window
        /// manager reports that window visible.
        /// </summary>
        private bool rosterOpen;
        private Vector2 rosterScroll;

        public static HeroController Instance { get; private set; }
        public RtsHero ActiveHero => activeHero;
        /// <summary>
        /// Counts only non-null entries, so heroes whose Unity objects were destroyed but not yet
        /// pruned by `Update` don't occupy a deployment slot.
        /// </summary>
        public int DeployedHeroCount => deployedHeroes.Values.Count(h => h != null);
        /// <summary>
        /// Uses the "army_hero_limit" rule when present, else 15, always clamped to 1..15; a rule
        /// value of 40 still yields 15, and 0 yields 1.
        /// </summary>
        public int MaxDeployedHeroes => Mathf.Clamp(ThreeKingdomsGameData.GetHeroDeploymentRule("army_hero_limit")?.maxDeployedHeroes ?? 15, 1, 15);
        /// <summary>
        /// A hero counts as deployed only if its entry exists, is non-null and its `RtsUnit`
        /// reports alive; a missing `RtsUnit` counts as not deployed.
        /// </summary>
        public bool IsHeroDeployed(string code)
        {
            return !string.IsNullOrWhiteSpace(code) && deployedHeroes.TryGetValue(code, out RtsHero hero) && hero != null && hero.GetComponent<RtsUnit>()?.IsAlive == true;
        }
        /// <summary>
        /// Calling `GetProgress` here creates a progress entry for any known code even when only
        /// querying.
        /// </summary>
        public bool IsHeroRecruited(string code)
        {
            HeroDataRecord row = ThreeKingdomsGameData.GetHeroByCode(code);
            return row != null && GetProgress(row).recruited;
        }
        /// <summary>
        /// Returns an empty array rather than null when no faction controller is set, so callers
        /// can iterate without checks.
        /// </summary>
        public HeroDataRecord[] FactionHeroes => faction != null ? ThreeKingdomsGameData.GetHeroes(faction.CurrentFaction) : System.Array.Empty<HeroDataRecord>();
        public float AbilityCooldownRemaining => Mathf.Max(0f, abilityReadyAt - Time.time);
        public float RespawnRemaining => respawnAt >= 0f ? Mathf.Max(0f, respawnAt - Time.time) : 0f;
        public bool HasRecruitmentHall => RecruitmentHall != null;
        /// <summary>
        /// Picks the player's alive, fully built hall with the highest upgrade level. Each access
        /// rescans the scene, and the properties below call it repeatedly.
        /// </summary>
        public RtsBuilding RecruitmentHall => FindObjectsByType<RtsBuilding>().Where(b => b.Team == RtsTeam.Player && b.Type == RtsBuildingType.RecruitmentHall && b.IsAlive && !b.IsUnderConstruction).OrderByDescending(b => b.UpgradeLevel).FirstOrDefault();
        /// <summary>
        /// -1 signals "no usable hall"; `HallCanInvite` relies on this so that even tier-0 heroes
        /// cannot be invited without a hall.
        /// </summary>
        public int RecruitmentHallLevel => RecruitmentHall != null ? RecruitmentHall.UpgradeLevel : -1;
        /// <summary>
        /// Eight percent per hall level, capped at 24%: level 2 gives 0.16, and level 3 or higher
        /// gives 0.24.
        /// </summary>
        public float RecruitmentDiscount => RecruitmentHallLevel >= 0 ? Mathf.Clamp(RecruitmentHallLevel * 0.08f, 0f, 0.24f) : 0f;
        /// <summary>
        /// Maps free-text rarity to a 0..3 tier by substring match, checked from highest to lowest.
        /// "SSR" also contains "sr", but the earlier check returns 3 first. A bare "r" must match
        /// exactly to avoid catching other words. Unrecognized text falls to 0.
        /// </summary>
        private int HeroRarityTier(string rarity)
        {
            if (string.IsNullOrWhiteSpace(rarity)) return 0;
            string value = rarity.Trim().ToLowerInvariant();
            if (value.Contains("legend") || value.Contains("ssr") || value.Contains("truyền")) return 3;
            if (value.Contains("epic") || value.Contains("sr") || value.Contains("sử thi")) return 2;
            if (value.Contains("rare") || value.Contains("hiếm") || value == "r") return 1;
            return 0;
        }
        /// <summary>
        /// A hero can be invited when its rarity tier is no higher than the hall level; a tier-2
        /// hero needs a hall at level 2 or more.
        /// </summary>
        private bool HallCanInvite(HeroDataRecord hero)
        {
            return hero != null && HeroRarityTier(hero.rarity) <= RecruitmentHallLevel;
        }
        /// <summary>
        /// Negative costs are treated as 0 and the discounted value rounds up: cost 500 at hall
        /// level 2 gives ceil(500 × 0.84) = 420.
        /// </summary>
        private int EffectiveRecruitCost(HeroDataRecord hero)
        {
            return hero != null ? Mathf.CeilToInt(Mathf.Max(0, hero.recruitCost) * (1f - RecruitmentDiscount)) : 0;
        }
        /// <summary>
        /// Opens and closes the roster only while a finished hall exists; otherwise it logs a
        /// message and leaves the flag unchanged.
        /// </summary>
        public void ToggleRecruitmentRosterFromHall()
        {
            if (!HasRecruitmentHall)
            {
                GameEventLog.Instance?.Add("Cần xây xong Chiêu Hiền Quán để chiêu mộ Võ tướng.");
                return;
            }

            rosterOpen = !rosterOpen;
            RtsUiWindowManager.SetVisible("hero_roster", rosterOpen);
        }
        /// <summary>
        /// Falls back to 45 seconds when no hero data is active or the data gives a non-positive
        /// respawn time.
        /// </summary>
        private float RespawnDelay => activeHeroData != null && activeHeroData.respawnSeconds > 0f ? activeHeroData.respawnSeconds : 45f;
        /// <summary>
        /// Looks up the skill row for the active hero's current skill level; null when no hero is
        /// active or the table has no such row.
        /// </summary>
        private HeroSkillLevelRecord SkillRow => activeHeroData != null ? ThreeKingdomsGameData.GetHeroSkillLevel(activeHeroData.skillId, GetProgress(activeHeroData).skillLevel) : null;
        /// <summary>
        /// Base cooldown (35 s when unset) scaled by the skill row's multiplier; a 0.8 multiplier
        /// turns 35 s into 28 s.
        /// </summary>
        private float AbilityCooldown => (activeHeroData != null && activeHeroData.skillCooldownSeconds > 0f ? activeHeroData.skillCooldownSeconds : 35f) * (SkillRow?.cooldownMultiplier ?? 1f);
        private float AuraRadius => activeHeroData != null && activeHeroData.auraRadius > 0f ? activeHeroData.auraRadius : 9f;
        /// <summary>
        /// The last instance to wake becomes the static `Instance`.
        /// </summary>
        private void Awake() { Instance = this; }

        /// <summary>
        /// `PlayerEconomy` is looked up once here; if none exists at this point, `Recruit` and
        /// `UpgradeSkill` keep failing with their not-enough-gold messages.
        /// </summary>
        public void Initialize(RtsBootstrap owner, FactionController factionController)
        {
            bootstrap = owner; faction = factionController; economy = FindAnyObjectByType<PlayerEconomy>();
        }

        /// <summary>
        /// Marks the faction's first hero as recruited before spawning, because
        /// `SpawnHeroNearTownCenter` refuses heroes that are not recruited.
        /// </summary>
        public void SpawnInitialHero()
        {
            EnsureDefaultRecruit();
            if (bootstrap != null && faction != null) SpawnHeroNearTownCenter();
        }

        /// <summary>
        /// Lazily creates a progress entry the first time a hero is seen: not recruited, level at
        /// least 1 (baseLevel or 1), skill level 1. Returns null only for a null row.
        /// </summary>
        private HeroProgress GetProgress(HeroDataRecord row)
        {
            if (row == null) return null;
            if (!progress.TryGetValue(row.code, out HeroProgress value))
            {
                value = new HeroProgress { code = row.code, level = Mathf.Max(1, row.baseLevel), skillLevel = 1 };
                progress[row.code] = value;
            }
            return value;
        }

        /// <summary>
        /// Guarantees the faction's first listed hero is always recruited, and selects it only if
        /// nothing is selected yet. An earlier selection, including one restored from a save, is
        /// kept.
        /// </summary>
        private void EnsureDefaultRecruit()
        {
            if (faction == null) return;
            HeroDataRecord[] heroes = ThreeKingdomsGameData.GetHeroes(faction.CurrentFaction);
            if (heroes.Length == 0) return;
            if (string.IsNullOrEmpty(selectedHeroCode)) selectedHeroCode = heroes[0].code;
            GetProgress(heroes[0]).recruited = true;
        }

        private HeroDataRecord SelectedData()
        {
            HeroDataRecord row = ThreeKingdomsGameData.GetHeroByCode(selectedHeroCode);
            // Unknown or empty selected codes fall back to whatever `GetHero` returns for the
            // current faction (Wei when there is no faction controller).
            return row ?? ThreeKingdomsGameData.GetHero(faction != null ? faction.CurrentFaction : RtsFaction.Wei);
        }

        private void Update()
        {
            // Respawn only happens when no hero is active and a positive respawn time has passed;
            // the timer is cleared before spawning so it fires once.
            if (activeHero == null && respawnAt > 0f && Time.time >= respawnAt) { respawnAt = -1f; SpawnHeroNearTownCenter(); }
            // Iterates a copy because destroyed heroes are removed from the dictionary during the
            // loop.
            foreach (KeyValuePair<string, RtsHero> item in deployedHeroes.ToArray())
            {
                RtsHero hero = item.Value;
                if (hero == null) { deployedHeroes.Remove(item.Key); continue; }
                RtsUnit heroUnit = hero.GetComponent<RtsUnit>();
                if (heroUnit == null || !heroUnit.IsAlive) continue;
                // Stats scale with Command: Command 80 gives aura 1.04 + 0.04 = 1.08 and attack
                // 0.8 + 0.8 = 1.6. The effect is reapplied every frame to each living player unit
                // within `AuraRadius`, excluding the hero itself.
                float aura = 1.04f + hero.Command / 2000f;
                // AuraRadius is read from the active hero's data, so every deployed hero uses the
                // active hero's radius, not its own.
                float attack = 0.8f + hero.Command / 100f;
                foreach (RtsUnit ally in FindObjectsByType<RtsUnit>())
                    if (ally != heroUnit && ally.Team == RtsTeam.Player && ally.IsAlive && (ally.transform.position - heroUnit.transform.position).sqrMagnitude <= AuraRadius * AuraRadius)
                        ally.ApplyHeroAura(0.75f, aura, attack);
                HeroDataRecord row = ThreeKingdomsGameData.GetHeroByCode(hero.HeroCode);
                ApplyCharacterClassAura(hero, heroUnit, row);
            }
            // Shift+F1 is the keyboard path to the ability; the ability's own guards handle
            // cooldown and a dead hero.
            if (Input.GetKeyDown(KeyCode.F1) && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
                ActivateHeroAbility();
        }

        /// <summary>
        /// Adds a class-specific effect on top of the base aura. A null class is treated as
        /// "vo_tuong", which matches none of the branches, so that class and any other unlisted
        /// class add nothing. Unlike the base aura, these loops include the hero's own unit.
        /// </summary>
        private void ApplyCharacterClassAura(RtsHero fieldHero, RtsUnit heroUnit, HeroDataRecord data)
        {
            if (data == null) return;
            string characterClass = (data.characterClass ?? "vo_tuong").ToLowerInvariant();
            float radius = AuraRadius;
            if (characterClass == "hao_kiet")
            {
                foreach (RtsUnit ally in FindObjectsByType<RtsUnit>())
                    if (ally != null && ally.IsAlive && ally.Team == RtsTeam.Player &&
                        (ally.transform.position - heroUnit.transform.position).sqrMagnitude <= radius * radius)
                        ally.ApplyBattleCry(0.75f, 1.04f);
                return;
            }
            if (characterClass == "quan_su")
            {
                foreach (RtsUnit ally in FindObjectsByType<RtsUnit>())
                    if (ally != null && ally.IsAlive && ally.Team == RtsTeam.Player &&
                        (ally.transform.position - heroUnit.transform.position).sqrMagnitude <= radius * radius)
                        ally.ApplyHeroGuard(0.75f, 1.5f + fieldHero.Intelligence * 0.01f);
                return;
            }
            if (characterClass == "phuong_si")
            {
                foreach (RtsUnit ally in FindObjectsByType<RtsUnit>())
                    if (ally != null && ally.IsAlive && ally.Team == RtsTeam.Player &&
                        (ally.transform.position - heroUnit.transform.position).sqrMagnitude <= radius * radius)
                        ally.ApplyHeroAura(0.75f, 1.02f, 1f + fieldHero.Intelligence / 12000f);
            }
        }

        /// <summary>
        /// Experience only goes to the active hero, and non-positive amounts are ignored. The level
        /// is recomputed from total experience, pushed to the live component, and logged only when
        /// it rises.
        /// </summary>
        public void AwardActiveHeroExperience(int amount)
        {
            if (activeHeroData == null || amount <= 0) return;
            HeroProgress value = GetProgress(activeHeroData);
            value.experience += amount;
            int old = value.level;
            value.level = ResolveLevel(activeHeroData, value.experience);
            if (activeHero != null) activeHero.SetProgress(value.experience, value.skillLevel, value.level);
            if (value.level > old) GameEventLog.Instance?.Add(activeHeroData.name + " thăng cấp " + value.level + "!");
        }

        /// <summary>
        /// Walks the level curve from baseLevel upward and keeps the last level whose cumulative
        /// experience is reached. It stops at the first missing row. With rows at 0, 100 and 250,
        /// 180 exp resolves to level 2. The result is clamped to 1..maxLevel.
        /// </summary>
        private static int ResolveLevel(HeroDataRecord hero, int exp)
        {
            int level = Mathf.Max(1, hero.baseLevel);
            for (int i = hero.baseLevel; i <= hero.maxLevel; i++)
            {
                HeroLevelCurveRecord row = ThreeKingdomsGameData.GetHeroLevel(hero.id, i);
                if (row == null || exp < row.cumulativeExp) break;
                level = i;
            }
            return Mathf.Clamp(level, 1, hero.maxLevel);
        }

        /// <summary>
        /// Checks run in this order: a finished hall, a known hero of the current faction, already
        /// recruited (which just reselects the hero at no cost), the rarity gate, then payment. A
        /// wrong-faction or unknown code returns false without logging.
        /// </summary>
        public bool Recruit(string code)
        {
            if (!HasRecruitmentHall)
            {
                GameEventLog.Instance?.Add("Cần Chiêu Hiền Quán hoàn thành trước khi chiêu mộ tướng.");
                return false;
            }
            HeroDataRecord row = ThreeKingdomsGameData.GetHeroByCode(code);
            if (row == null || faction == null || row.factionId != (int)faction.CurrentFaction) return false;
            HeroProgress value = GetProgress(row);
            if (value.recruited) { selectedHeroCode = row.code; return true; }
            if (!HallCanInvite(row))
            {
                GameEventLog.Instance?.Add("Cần nâng cấp Chiêu Hiền Quán để mời " + row.name + " [" + row.rarity + "]");
                return false;
            }
            // Payment goes through the third `TrySpend` slot at the discounted price; progress is
            // only marked recruited after the spend succeeds.
            if (economy == null || !economy.TrySpend(0, 0, EffectiveRecruitCost(row))) { GameEventLog.Instance?.Add("Không đủ Vàng để chiêu mộ " + row.name); return false; }
            value.recruited = true; selectedHeroCode = row.code; GameEventLog.Instance?.Add("Đã chiêu mộ " + row.name);
            return true;
        }

        /// <summary>
        /// Requires a recruited hero. If the hero is already on the map, it becomes active without
        /// spawning anything. Otherwise the cap is checked, the hero is selected, and
        /// `SpawnHeroNearTownCenter` spawns it.
        /// </summary>
        public bool Deploy(string code)
        {
            HeroDataRecord row = ThreeKingdomsGameData.GetHeroByCode(code);
            if (row == null || !GetProgress(row).recruited) return false;
            if (deployedHeroes.TryGetValue(code, out RtsHero existing) && existing != null)
            {
                activeHero = existing;
                activeHeroData = row;
                selectedHeroCode = row.code;
                return true;
            }
            if (DeployedHeroCount >= MaxDeployedHeroes)
            {
                GameEventLog.Instance?.Add("Quân đội đã đủ " + MaxDeployedHeroes + " tướng xuất trận.");
                return false;
            }
            selectedHeroCode = row.code; SpawnHeroNearTownCenter();
            // Spawning can stop silently (cap, materialization gate, null unit), so success is
            // judged by whether the dictionary now holds the hero.
            if (!deployedHeroes.TryGetValue(row.code, out RtsHero spawned) || spawned == null) return false;
            // Clears any pending respawn so `Update` doesn't later spawn the selected hero on top
            // of this deployment.
            respawnAt = -1f;
            return true;
        }
        /// <summary>
        /// Makes a living deployed hero active, selects only its unit, and moves the camera to it;
        /// returns false for absent or dead heroes.
        /// </summary>
        private bool FocusDeployedHero(string code)
        {
            if (!deployedHeroes.TryGetValue(code, out RtsHero hero) || hero == null) return false;
            RtsUnit unit = hero.GetComponent<RtsUnit>();
            if (unit == null || !unit.IsAlive) return false;
            activeHero = hero; activeHeroData = ThreeKingdomsGameData.GetHeroByCode(code); selectedHeroCode = code;
            FindAnyObjectByType<RtsSelectionController>()?.SelectOnly(new[] { unit });
            FindAnyObjectByType<RtsCameraController>()?.FocusWorldPoint(unit.transform.position);
            return true;
        }
        /// <summary>
        /// Deploys recruited, undeployed heroes in faction-list order until the cap is reached or a
        /// null entry is met, then logs the count. Each `Deploy` changes the selection and active
        /// hero, so the last one deployed ends up active.
        /// </summary>
        private int DeployAllRecruitedHeroes()
        {
            int count = 0;
            foreach (HeroDataRecord row in FactionHeroes)
            {
                if (row == null || DeployedHeroCount >= MaxDeployedHeroes) break;
                if (IsHeroRecruited(row.code) && !IsHeroDeployed(row.code) && Deploy(row.code)) count++;
            }
            GameEventLog.Instance?.Add(count <= 0
                ? "Không còn tướng đã chiêu mộ đang chờ triệu hồi."
                : "Đã triệu hồi đồng loạt " + count + " tướng • " + DeployedHeroCount + "/" + MaxDeployedHeroes);
            return count;
        }

        /// <summary>
        /// Skill level is capped at 5. The next level's row sets both the required hero level and
        /// the price; a missing row is reported as needing level 0. The level only increases after
        /// the payment succeeds.
        /// </summary>
        public bool UpgradeSkill()
        {
            if (activeHeroData == null) return false;
            HeroProgress value = GetProgress(activeHeroData);
            if (value.skillLevel >= 5) return false;
            HeroSkillLevelRecord next = ThreeKingdomsGameData.GetHeroSkillLevel(activeHeroData.skillId, value.skillLevel + 1);
            if (next == null || value.level < next.unlockHeroLevel) { GameEventLog.Instance?.Add("Cần Võ tướng Lv." + (next != null ? next.unlockHeroLevel : 0) + " để nâng kỹ năng"); return false; }
            if (economy == null || !economy.TrySpend(0, 0, next.upgradeGoldCost)) { GameEventLog.Instance?.Add("Không đủ Vàng nâng kỹ năng"); return false; }
            value.skillLevel++;
            if (activeHero != null) activeHero.SetProgress(value.experience, value.skillLevel, value.level);
            GameEventLog.Instance?.Add(activeHeroData.abilityName + " lên cấp " + value.skillLevel);
            return true;
        }

        /// <summary>
        /// Does nothing while on cooldown or when the active hero is missing or dead. Radius,
        /// duration and power come from the hero data, with defaults 12 and 10 and power 0, plus
        /// the skill row's bonuses and multiplier. The effect depends on the faction.
        /// </summary>
        public void ActivateHeroAbility()
        {
            if (activeHero == null || Time.time < abilityReadyAt) return;
            RtsUnit heroUnit = activeHero.GetComponent<RtsUnit>();
            if (heroUnit == null || !heroUnit.IsAlive) return;
            HeroSkillLevelRecord level = SkillRow;
            float activationRadius = (activeHeroData != null && activeHeroData.skillRadius > 0f ? activeHeroData.skillRadius : 12f) + (level != null ? level.radiusBonus : 0f);
            float duration = (activeHeroData != null && activeHeroData.skillDurationSeconds > 0f ? activeHeroData.skillDurationSeconds : 10f) + (level != null ? level.durationBonus : 0f);
            float power = (activeHeroData != null && activeHeroData.skillBaseValue > 0f ? activeHeroData.skillBaseValue : 0f) * (level != null ? level.powerMultiplier : 1f);
            // This local shadows the `faction` field; the field is reached through `this.faction`.
            RtsFaction faction = this.faction != null ? this.faction.CurrentFaction : RtsFaction.Wei;
            foreach (RtsUnit ally in FindObjectsByType<RtsUnit>())
            {
                if (ally.Team != RtsTeam.Player || !ally.IsAlive) continue;
                if ((ally.transform.position - heroUnit.transform.position).sqrMagnitude > activationRadius * activationRadius) continue;
                switch (faction)
                {
                    // With no base power, Command 80 gives a guard of 6 + 2 = 8.
                    case RtsFaction.Wei: ally.ApplyHeroGuard(duration, (power > 0f ? power : 6f) + activeHero.Command * 0.025f); break;
                    case RtsFaction.Shu:
                        // Heals a fraction of max health; with no base power and Intelligence 90,
                        // that is 0.2 + 0.09 = 29% of MaxHealth.
                        ally.AddHealth(ally.MaxHealth * ((power > 0f ? power : 0.2f) + activeHero.Intelligence / 1000f));
                        ally.ApplyBattleCry(duration, 1.08f); break;
                    case RtsFaction.Wu: ally.ApplyBattleCry(duration, (power > 0f ? power : 1.2f) + activeHero.Martial / 1000f); break;
                    default: ally.ApplyBattleCry(duration, power > 0f ? power : 1.2f); ally.ApplyHeroGuard(duration, 2f); break;
                }
            }
            // The cooldown starts only after a successful activation, so a dead hero or a missing
            // unit never consumes it.
            abilityReadyAt = Time.time + AbilityCooldown;
            GameEventLog.Instance?.Add(GetAbilityName(faction) + " được kích hoạt");
            FloatingCombatText.Show(heroUnit.transform.position + Vector3.up * 2f, GetAbilityName(faction), new Color(1f, 0.82f, 0.18f));
        }

        /// <summary>
        /// Any hero's death frees its deployment slot, but only the active hero's death schedules a
        /// respawn, using that hero's `RespawnDelay`.
        /// </summary>
        public void OnHeroDeath(RtsHero hero)
        {
            if (hero == null) return;
            string code = hero.HeroCode;
            deployedHeroes.Remove(code);
            if (hero == activeHero)
            {
                activeHero = null;
                respawnAt = Time.time + RespawnDelay;
            }
            GameEventLog.Instance?.Add(hero.HeroName + " tử trận.");
        }
        /// <summary>
        /// Reattaches hero behaviour to an existing unit, such as one recreated from a save. The
        /// unit is configured from the current selection and registered as deployed under that
        /// hero's code.
        /// </summary>
        public void RestoreHero(RtsUnit unit)
        {
            if (unit == null) return;
            RtsHero hero = unit.GetComponent<RtsHero>();
            if (hero == null) hero = unit.gameObject.AddComponent<RtsHero>();
            EnsureDefaultRecruit();
            ConfigureHero(hero, SelectedData());
            activeHero = hero;
            if (activeHeroData != null) deployedHeroes[activeHeroData.code] = hero;
            respawnAt = -1f;
        }
        /// <summary>
        /// Converts saved remaining durations back to absolute times; a respawn remainder of 0 or
        /// less means no pending respawn (-1).
        /// </summary>
        public void RestoreTimers(float abilityCooldownRemaining, float respawnRemaining)
        {
            abilityReadyAt = Time.time + Mathf.Max(0f, abilityCooldownRemaining);
            respawnAt = respawnRemaining > 0f ? Time.time + respawnRemaining : -1f;
        }

        /// <summary>
        /// Exports one row per progress entry, including heroes that were only looked at and never
        /// recruited.
        /// </summary>
        public List<SavedHeroProgression> CaptureProgression()
        {
            List<SavedHeroProgression> rows = new List<SavedHeroProgression>();
            foreach (HeroProgress value in progress.Values)
                rows.Add(new SavedHeroProgression { heroCode = value.code, recruited = value.recruited, experience = value.experience, level = value.level, skillLevel = value.skillLevel });
            return rows;
        }

        public string ActiveHeroCode => selectedHeroCode;
        /// <summary>
        /// Replaces all progress with the saved rows. Blank codes are skipped, experience is raised
        /// to at least 0, level to at least 1, and skill level is clamped to 1..5. The faction's
        /// first hero is then re-marked recruited.
        /// </summary>
        public void RestoreProgression(string activeCode, List<SavedHeroProgression> rows)
        {
            progress.Clear();
            if (rows != null)
                foreach (SavedHeroProgression row in rows)
                    if (row != null && !string.IsNullOrWhiteSpace(row.heroCode))
                        progress[row.heroCode] = new HeroProgress { code = row.heroCode, recruited = row.recruited, experience = Mathf.Max(0, row.experience), level = Mathf.Max(1, row.level), skillLevel = Mathf.Clamp(row.skillLevel, 1, 5) };
            selectedHeroCode = activeCode ?? string.Empty;
            EnsureDefaultRecruit();
        }

        /// <summary>
        /// Spawns the selected hero if it is recruited. An already deployed hero is just made
        /// active again, and the cap is enforced.
        /// </summary>
        private void SpawnHeroNearTownCenter()
        {
            HeroDataRecord row = SelectedData();
            if (row == null) return;
            if (!GetProgress(row).recruited) return;
            if (deployedHeroes.TryGetValue(row.code, out RtsHero existingHero) && existingHero != null)
            {
                activeHero = existingHero;
                activeHeroData = row;
                return;
            }
            if (DeployedHeroCount >= MaxDeployedHeroes)
            {
                GameEventLog.Instance?.Add("Đã đạt giới hạn " + MaxDeployedHeroes + " tướng.");
                return;
            }
            // Lays heroes out in a three-column grid from the deployed count: count 4 gives an x
            // offset of 1.25 and a z offset of 0, and count 0 gives a z offset of -1.25. The
            // multi-map base comes from the bootstrap's home spawn; otherwise it is the capital
            // center shifted 7.2 along x.
            Vector3 heroSpawn = RtsMatchSetup.IsMultiMapMode && bootstrap != null
                ? bootstrap.HomeArmySpawnV66(RtsTeam.Player) + new Vector3(DeployedHeroCount % 3 * 1.25f, 0f, (DeployedHeroCount / 3 - 1) * 1.25f)
                : ThreeKingdomsMapController.PlayerCapitalCenter + new Vector3(7.2f + DeployedHeroCount % 3 * 1.25f, 0f, (DeployedHeroCount / 3 - 1) * 1.25f);
            // When this gate refuses the position, nothing spawns and the progress data stays
            // untouched.
            if (!RtsCentralHeroMaterializationGateV5.CanMaterializeAt(heroSpawn))
            {
                GameEventLog.Instance?.Add("V5: Hero CENTRAL đang tạm ẩn; dữ liệu tướng vẫn được giữ nguyên.");
                return;
            }
            RtsUnit unit = bootstrap.SpawnHeroPlayerUnit(heroSpawn, FactionUniqueContent.GetUniqueRole(faction.CurrentFaction));
            if (unit == null) return;
            RtsHero hero = unit.gameObject.AddComponent<RtsHero>();
            ConfigureHero(hero, row);
            deployedHeroes[row.code] = hero;
            activeHero = hero;
            GameEventLog.Instance?.Add(hero.HeroName + " [" + ClassLabel(row.characterClass) + "] đã xuất trận • " + DeployedHeroCount + "/" + MaxDeployedHeroes);
        }

        /// <summary>
        /// Unknown or null class codes show the default label, matching the fallback used in
        /// `ApplyCharacterClassAura`.
        /// </summary>
        private static string ClassLabel(string code)
        {
            switch ((code ?? "").ToLowerInvariant())
            {
                case "hao_kiet": return "HÀO KIỆT";
                case "phuong_si": return "PHƯƠNG SĨ";
                case "quan_su": return "QUÂN SƯ";
                case "am_sat": return "ÁM SÁT";
                default: return "VÕ TƯỚNG";
            }
        }

        /// <summary>
        /// Sets `activeHeroData` before the null check, so a null row also clears it. The stats
        /// come from the data row and the level, experience and skill level from saved progress.
        /// </summary>
        private void ConfigureHero(RtsHero hero, HeroDataRecord row)
        {
            activeHeroData = row;
            if (row == null) return;
            HeroProgress value = GetProgress(row);
            hero.Initialize(this, row.name, row.martial, row.intelligence, row.command, value.level, row.maxLevel, row.code, row.title, value.experience, value.skillLevel);
        }

        private void OnGUI()
        {
            // Both panels are hidden until the gameplay UI is visible and a faction has been
            // confirmed.
            if (!RtsGameplayUiGate.Visible) return;
            if (faction == null || !faction.IsConfirmed) return;
            if (RtsUiWindowManager.IsVisible("hero", true))
            {
                // The default placement is a 320×164 box anchored near the bottom-right corner;
                // the window manager can override it.
                Rect rect = RtsUiWindowManager.GetRect("hero", new Rect(Screen.width - 332f, Screen.height - 178f, 320f, 164f));
                GUI.Box(rect, "TƯỚNG QUÂN • " + DeployedHeroCount + "/" + MaxDeployedHeroes);
                if (GUI.Button(new Rect(rect.xMax - 32f, rect.y + 3f, 25f, 21f), RtsUiIconRegistry.Content(UiIconId.Close, "Đóng bảng võ tướng", "X"))) RtsUiWindowManager.SetVisible("hero", false);
                if (activeHero != null)
                {
                    HeroProgress value = GetProgress(activeHeroData);
                    GUI.Label(new Rect(rect.x + 12f, rect.y + 24f, 296f, 22f), activeHero.HeroName + " • " + ClassLabel(activeHeroData?.characterClass) + " • " + ThreeKingdomsCatalog.GetFactionShortName(faction.CurrentFaction));
                    GUI.Label(new Rect(rect.x + 12f, rect.y + 46f, 296f, 20f), $"Lv.{activeHero.Level}  • Võ {activeHero.Martial} • Trí {activeHero.Intelligence} • Thống {activeHero.Command}");
                    HeroLevelCurveRecord curve = ThreeKingdomsGameData.GetHeroLevel(activeHeroData.id, activeHero.Level);
                    // The target shown is the current level's cumulative exp plus expToNext, which
                    // is the total needed for the next level.
                    GUI.Label(new Rect(rect.x + 12f, rect.y + 65f, 296f, 18f), $"EXP {value.experience}" + (curve != null ? $" / {curve.cumulativeExp + curve.expToNext}" : "") + $" • Skill Lv.{value.skillLevel}");
                    // Rounds up, so 3.2 seconds left shows as "4s".
                    string abilityStatus = AbilityCooldownRemaining > 0f ? Mathf.CeilToInt(AbilityCooldownRemaining) + "s" : "SẴN SÀNG";
                    if (GUI.Button(new Rect(rect.x + 12f, rect.y + 86f, 296f, 28f), RtsUiIconRegistry.ContentWithText(AbilityCooldownRemaining > 0f ? UiIconId.Cooldown : UiIconId.Ability, "SHIFT+F1 " + GetAbilityName(faction.CurrentFaction) + " • " + abilityStatus, AbilityCooldownRemaining > 0f ? "Kỹ năng đang hồi chiêu" : "Kích hoạt kỹ năng võ tướng")))
                        ActivateHeroAbility();
                    // The hall button is disabled without a finished hall; `GUI.enabled` is reset
                    // right after so later controls stay usable.
                    GUI.enabled = HasRecruitmentHall;
                    if (GUI.Button(new Rect(rect.x + 12f, rect.y + 118f, 143f, 28f), HasRecruitmentHall
                        ? RtsUiIconRegistry.ContentWithText(UiIconId.RecruitmentHall, "CHIÊU HIỀN QUÁN", "Mở danh sách chiêu mộ")
                        : RtsUiIconRegistry.ContentWithText(UiIconId.Lock, "CẦN CHIÊU HIỀN", "Cần Chiêu Hiền Quán")))
                        ToggleRecruitmentRosterFromHall();
                    GUI.enabled = true;
                    if (GUI.Button(new Rect(rect.x + 165f, rect.y + 118f, 143f, 28f), RtsUiIconRegistry.ContentWithText(UiIconId.Upgrade, "NÂNG SKILL", "Nâng cấp kỹ năng võ tướng"))) UpgradeSkill();
                    GUI.Label(new Rect(rect.x + 12f, rect.y + 146f, 296f, 18f), "Data v" + ThreeKingdomsGameData.ContentVersion);
                }
                else
                {
                    GUI.Label(new Rect(rect.x + 12f, rect.y + 42f, 296f, 24f), "Võ tướng đã tử trận");
                    GUI.Label(new Rect(rect.x + 12f, rect.y + 70f, 296f, 24f), "Trở lại sau: " + Mathf.CeilToInt(RespawnRemaining) + "s");
                    GUI.enabled = HasRecruitmentHall;
                    if (GUI.Button(new Rect(rect.x + 12f, rect.y + 105f, 296f, 28f), HasRecruitmentHall ? RtsUiIconRegistry.ContentWithText(UiIconId.RecruitmentHall, "CHIÊU HIỀN QUÁN", "Mở danh sách chiêu mộ") : RtsUiIconRegistry.ContentWithText(UiIconId.Unavailable, "CẦN CHIÊU HIỀN QUÁN", "Cần xây Chiêu Hiền Quán trước"))) ToggleRecruitmentRosterFromHall(); GUI.enabled = true;
                }
                RtsUiWindowManager.HandleWindow("hero", rect, 26f, 220f, 120f);
            }

            // Keeps the local flag in step when another component opens the roster through the
            // window manager.
            if (RtsUiWindowManager.IsVisible("hero_roster", false)) rosterOpen = true;
            if (rosterOpen) DrawRoster();
        }

        /// <summary>
        /// Closes itself and logs a message if the hall is lost while open. Each hero takes a
        /// 96-pixel row inside a scroll view tall enough for all rows. The action button invites
        /// and deploys, deploys, or focuses the hero, depending on its state.
        /// </summary>
        private void DrawRoster()
        {
            if (!HasRecruitmentHall)
            {
                rosterOpen = false;
                RtsUiWindowManager.SetVisible("hero_roster", false);
                GameEventLog.Instance?.Add("Chiêu Hiền Quán không còn hoạt động.");
                return;
            }

            HeroDataRecord[] heroes = ThreeKingdomsGameData.GetHeroes(faction.CurrentFaction);
            Rect window = RtsUiWindowManager.GetRect("hero_roster", new Rect(20f, 72f, 620f, Mathf.Min(Screen.height - 100f, 590f)));
            GUI.Box(window, GUIContent.none);
            GUI.Label(new Rect(window.x + 18f, window.y + 10f, 420f, 26f), "CHIÊU HIỀN QUÁN  •  " + faction.FactionName);
            GUI.Label(new Rect(window.x + 18f, window.y + 36f, 570f, 20f), "Danh vọng Lv." + RecruitmentHallLevel + "/3  •  Đang trên map: " + DeployedHeroCount + "/" + MaxDeployedHeroes + "  •  Giảm phí: " + Mathf.RoundToInt(RecruitmentDiscount * 100f) + "%");
            GUI.enabled = DeployedHeroCount < MaxDeployedHeroes;
            if (GUI.Button(new Rect(window.xMax - 218f, window.y + 7f, 168f, 25f), RtsUiIconRegistry.ContentWithText(UiIconId.Return, "TRIỆU HỒI TẤT CẢ", "Triệu hồi toàn bộ võ tướng đã tuyển"))) DeployAllRecruitedHeroes();
            GUI.enabled = true;
            if (GUI.Button(new Rect(window.xMax - 346f, window.y + 7f, 120f, 25f), RtsUiIconRegistry.ContentWithText(UiIconId.Commander, "QUÂN LỆNH", "Mở trung tâm quân lệnh của Chiêu Hiền Quán"))) HeroCommandCenterController.Instance?.TogglePanel(true);
            if (GUI.Button(new Rect(window.xMax - 42f, window.y + 7f, 32f, 25f), RtsUiIconRegistry.Content(UiIconId.Close, "Đóng danh sách võ tướng", "X"))) { rosterOpen = false; RtsUiWindowManager.SetVisible("hero_roster", false); return; }
            Rect viewport = new Rect(window.x + 12f, window.y + 65f, window.width - 24f, window.height - 77f);
            heroes = heroes ?? System.Array.Empty<HeroDataRecord>();
            Rect content = new Rect(0f, 0f, viewport.width - 20f, Mathf.Max(viewport.height - 4f, heroes.Length * 96));
            rosterScroll = GUI.BeginScrollView(viewport, rosterScroll, content);
            try
            {
                for (int i = 0; i < heroes.Length; i++)
                {
                    HeroDataRecord row = heroes[i];
                    if (row == null) continue;
                    HeroProgress value = GetProgress(row);
                    float y = i * 96;
                    // Recruited heroes stay available even if the hall level no longer covers
                    // their rarity.
                    bool available = HallCanInvite(row) || value.recruited;
                    Color previousColor = GUI.color;
                    GUI.color = available ? Color.white : new Color(0.62f, 0.62f, 0.62f, 1f);
                    GUI.Box(new Rect(0f, y, content.width - 8f, 88f), GUIContent.none);
                    GUI.color = previousColor;
                    GUI.Label(new Rect(12f, y + 8f, 355f, 21f), row.name + " — " + row.title + "   [" + row.rarity + "]");
                    GUI.Label(new Rect(12f, y + 31f, 360f, 19f), "Võ " + row.martial + "  •  Trí " + row.intelligence + "  •  Thống " + row.command + "  •  " + row.archetype);
                    if (value.recruited)
                        GUI.Label(new Rect(12f, y + 55f, 360f, 19f), "ĐÃ CHIÊU MỘ  •  Lv." + value.level + "  •  EXP " + value.experience + "  •  Skill " + value.skillLevel);
                    else if (available)
                        GUI.Label(new Rect(12f, y + 55f, 360f, 19f), "Lễ chiêu hiền: " + EffectiveRecruitCost(row) + " Vàng" + (RecruitmentDiscount > 0f ? "  (đã giảm)" : ""));
                    else
                        GUI.Label(new Rect(12f, y + 55f, 390f, 19f), "CHƯA ĐỦ DANH VỌNG • Cần Chiêu Hiền Quán Lv." + HeroRarityTier(row.rarity));
                    Rect actionButton = new Rect(content.width - 174f, y + 27f, 154f, 34f);
                    bool deployed = IsHeroDeployed(row.code);
                    // The button is active only when the hero is available and either already
                    // deployed (to focus it) or a slot is free.
                    GUI.enabled = available && (deployed || DeployedHeroCount < MaxDeployedHeroes);
                    if (!value.recruited)
                    {
                        // Deploys only after a successful recruitment, so a failed payment spawns
                        // nothing.
                        if (GUI.Button(actionButton, available ? RtsUiIconRegistry.ContentWithText(UiIconId.Commander, "MỜI & TRIỆU HỒI", "Mời và triệu hồi võ tướng") : RtsUiIconRegistry.ContentWithText(UiIconId.Lock, "ĐANG KHÓA", "Võ tướng chưa đủ điều kiện mở khóa")) && Recruit(row.code)) Deploy(row.code);
                    }
                    else if (!deployed)
                    {
                        if (GUI.Button(actionButton, RtsUiIconRegistry.ContentWithText(UiIconId.Commander, "TRIỆU HỒI RA MAP", "Triệu hồi võ tướng ra bản đồ"))) Deploy(row.code);
                    }
                    else if (GUI.Button(actionButton, RtsUiIconRegistry.ContentWithText(UiIconId.CenterCamera, "CHỌN TRÊN BẢN ĐỒ", "Đưa camera tới võ tướng")))
                    {
                        FocusDeployedHero(row.code);
                    }
                    GUI.enabled = true;
                }
            }
            finally
            {
                // Restores GUI state and closes the scroll view even if drawing a row throws, so
                // later IMGUI calls stay balanced.
                GUI.enabled = true;
                GUI.color = Color.white;
                GUI.EndScrollView();
            }
            RtsUiWindowManager.HandleWindow("hero_roster", window, 32f, 220f, 120f);
        }

        /// <summary>
        /// Prefers the active hero's own ability name and falls back to a per-faction default when
        /// none is set.
        /// </summary>
        private string GetAbilityName(RtsFaction value)
        {
            if (activeHeroData == null || string.IsNullOrWhiteSpace(activeHeroData.abilityName))
            {
                switch (value)
                {
                    case RtsFaction.Wu: return "GIANG ĐÔNG HỔ UY";
                    case RtsFaction.Shu: return "NHÂN NGHĨA CHI SƯ";
                    case RtsFaction.Wei: return "HỔ BÁO XUNG TRẬN";
                    default: return "HÁN QUÂN HIỆU LỆNH";
                }
            }
            return activeHeroData.abilityName;
        }

        /// <summary>
        /// Per-hero saved state; level and skill level start at 1 so lookups against the level
        /// curve and skill table begin at valid rows.
        /// </summary>
        [System.Serializable]
        private sealed class HeroProgress
        {
            public string code;
            public bool recruited;
            public int experience;
            public int level = 1;
            public int skillLevel = 1;
        }
        /// <summary>
        /// Case-insensitive keys, so "abc" and "ABC" share one entry; save rows with codes that
        /// differ only in case overwrite each other.
        /// </summary>
        private readonly Dictionary<string, HeroProgress> progress = new Dictionary<string, HeroProgress>(System.StringComparer.OrdinalIgnoreCase);
        private string selectedHeroCode = string.Empty;
        private readonly Dictionary<string, RtsHero> deployedHeroes = new Dictionary<string, RtsHero>(System.StringComparer.OrdinalIgnoreCase);
    }
}

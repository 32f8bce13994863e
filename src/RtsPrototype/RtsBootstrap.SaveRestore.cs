/*
 * Rebuilds a match from an RtsSaveData object and restarts the game systems around it.
 * RestoreSaveData checks the version and starts RestoreSaveRoutine. That coroutine clears the
 * scene, waits one frame, and restores economy, technology, heroes, flow and the multi-map
 * subsystems. It then recreates resources, buildings and units, either region by region or from
 * flat lists, and finally starts the enemy AI and the match. RestartMatch sends a stored JSON
 * snapshot down the same path, and the static helpers supply building size and colour by type and
 * team.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RtsPrototype
{
    public sealed partial class RtsBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Recreates one resource node from its saved record. Food becomes a sphere, Wood a
        /// cylinder, and any other type a cube, each with a fixed colour. The node is built at full
        /// capacity and then cut down to the saved remaining amount.
        /// </summary>
        private ResourceNode RestoreSavedResource(SavedResource saved)
        {
            PrimitiveType primitive = saved.type == ResourceType.Food ? PrimitiveType.Sphere : saved.type == ResourceType.Wood ? PrimitiveType.Cylinder : PrimitiveType.Cube;
            Color resourceColor = saved.type == ResourceType.Food ? new Color(0.58f, 0.12f, 0.55f) : saved.type == ResourceType.Wood ? new Color(0.15f, 0.38f, 0.12f) : new Color(0.92f, 0.66f, 0.08f);
            // The name is the enum text plus " Resource", for example "Wood Resource". Capacity is
            // clamped to at least 1, so a saved initialCapacity of 0 or -5 becomes 1.
            ResourceNode restored = CreateResourceNode(saved.type, saved.type + " Resource", saved.position, primitive, saved.scale, Mathf.Max(1, saved.initialCapacity), resourceColor);
            // Runs after creation so the saved remaining amount replaces the starting amount the
            // node was created with.
            restored.RestoreRemaining(saved.remaining);
            // Registers the node only when a WorldRegionController instance exists; with none, the
            // node is still returned but not registered.
            WorldRegionController.Instance?.RegisterMapObject(restored.gameObject);
            return restored;
        }

        /// <summary>
        /// Builds a saved building directly as a cube primitive sized and coloured by the static
        /// helpers. Only the Y rotation is kept from the save.
        /// </summary>
        private RtsBuilding RestoreSavedBuilding(SavedBuilding saved)
        {
            Vector3 scale = GetBuildingScale(saved.type);
            Color color = GetBuildingColor(saved.type, saved.team);
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Gives names such as "Enemy Stronghold", taken from the enum values.
            body.name = saved.team + " " + saved.type;
            body.transform.position = saved.position;
            body.transform.localScale = scale;
            body.transform.rotation = Quaternion.Euler(0f, saved.rotationY, 0f);
            body.GetComponent<Renderer>().material.color = color;
            RtsBuilding building = body.AddComponent<RtsBuilding>();
            // Only Player buildings receive the economy reference; Enemy buildings are initialised
            // with null.
            building.Initialize(saved.type, saved.team, saved.team == RtsTeam.Player ? economy : null, this, false);
            // Comes after Initialize, so the saved health, rally point, upgrade level, gate state
            // and construction flag are applied to a building that already has its type and team.
            building.RestoreState(saved.health, saved.rallyPoint, saved.hasRallyPoint, saved.upgradeLevel, saved.gateOpen, saved.isUnderConstruction);
            return building;
        }

        /// <summary>
        /// Recreates a unit with a team colour: blue for Player, red for any other team.
        /// </summary>
        private RtsUnit RestoreSavedUnit(SavedUnit saved)
        {
            Color color = saved.team == RtsTeam.Player ? new Color(0.12f, 0.46f, 0.92f) : new Color(0.8f, 0.16f, 0.12f);
            RtsUnit unit = CreateUnit(saved.team, saved.position, color, saved.role, false);
            // At most one special configuration applies, checked in the order hero, commander,
            // elite. A saved hero with no heroController gets no configuration, because the call
            // is skipped and the else branches are not reached.
            if (saved.isHero) heroController?.RestoreHero(unit);
            else if (saved.isCommander) unit.ConfigureCommander();
            else if (saved.isElite) unit.ConfigureElite();
            // Experience is awarded before health is restored. The saved health is then applied
            // last, so any health change from the experience award does not replace it. The hero
            // progression was restored with the save, so it does not take the experience again.
            unit.AwardExperience(saved.experience, false);
            unit.RestoreHealth(saved.health);
            // Restores the carried resource and amount so a worker that was carrying cargo when
            // saved still holds it.
            unit.RestoreCargo(saved.carriedResource, saved.carriedAmount);
            unit.AssignToHeroArmy(saved.armyHeroCode);
            // The auto-gather flag is restored only for workers; other roles ignore the saved
            // value.
            if (saved.role == RtsUnitRole.Worker) unit.RestoreAutoResourceGather(saved.autoResourceGather);

            // Siege setup runs only when the saved mode lies in 0 to 2, the range cast to
            // SiegeEngineMode at the end of this block. A value of -1 or 3 leaves the unit without
            // this setup.
            if (saved.role == RtsUnitRole.Siege && saved.siegeMode >= 0 && saved.siegeMode <= 2)
            {
                SiegeEngineSpecialization engine = unit.GetComponent<SiegeEngineSpecialization>();
                // Reuses an existing SiegeEngineSpecialization when the unit already has one, so
                // restoring never stacks two on one unit.
                if (engine == null) engine = unit.gameObject.AddComponent<SiegeEngineSpecialization>();
                // Each controller below is added to this bootstrap object only when no instance is
                // found in the scene. AddComponent takes effect at once, so a second siege unit in
                // the same restore finds the components added for the first and adds no
                // duplicates.
                if (FindAnyObjectByType<RtsMultiMapPassageController>() == null) gameObject.AddComponent<RtsMultiMapPassageController>();
                if (FindAnyObjectByType<RtsMultiMapStrategicOperations>() == null) gameObject.AddComponent<RtsMultiMapStrategicOperations>();
                if (FindAnyObjectByType<RtsMultiMapCampaignV4>() == null) gameObject.AddComponent<RtsMultiMapCampaignV4>();
                if (FindAnyObjectByType<RtsMultiMapSceneStreamingV5>() == null) gameObject.AddComponent<RtsMultiMapSceneStreamingV5>();
                Debug.Log("[CENTRAL V147] RtsMultiMapPhysicalGateV6 DISABLED • canonical V47.4/V47.5 passage only");
                if (FindAnyObjectByType<RtsMultiMapFortressV7>() == null) gameObject.AddComponent<RtsMultiMapFortressV7>();
                if (FindAnyObjectByType<RtsMultiMapSiegeCombatV8>() == null) gameObject.AddComponent<RtsMultiMapSiegeCombatV8>();
                if (FindAnyObjectByType<RtsMultiMapCityOccupationV9>() == null) gameObject.AddComponent<RtsMultiMapCityOccupationV9>();
                if (FindAnyObjectByType<RtsMultiMapProvinceCampaignV10>() == null) gameObject.AddComponent<RtsMultiMapProvinceCampaignV10>();
                if (FindAnyObjectByType<RtsThreeKingdomsWorldCampaignV11>() == null) gameObject.AddComponent<RtsThreeKingdomsWorldCampaignV11>();
                if (FindAnyObjectByType<RtsThreeKingdomsWorldMapV12>() == null) gameObject.AddComponent<RtsThreeKingdomsWorldMapV12>();
                if (FindAnyObjectByType<RtsPassageTransitionV15>() == null) gameObject.AddComponent<RtsPassageTransitionV15>();
                Debug.Log("[CENTRAL V147] RtsRegionalMapIdentityV16 DISABLED • no V16 ground/resources/landmark");
                if (FindAnyObjectByType<RtsDataDrivenVisualControllerV19>() == null) gameObject.AddComponent<RtsDataDrivenVisualControllerV19>();
                if (FindAnyObjectByType<RtsDirectionalSpriteAnimationV23>() == null) gameObject.AddComponent<RtsDirectionalSpriteAnimationV23>();
                if (FindAnyObjectByType<RtsCombatSpriteStateV24>() == null) gameObject.AddComponent<RtsCombatSpriteStateV24>();
                if (FindAnyObjectByType<RtsExistingAssetVisualPolicyV25>() == null) gameObject.AddComponent<RtsExistingAssetVisualPolicyV25>();
                if (FindAnyObjectByType<RtsExistingAssetPipelineV26>() == null) gameObject.AddComponent<RtsExistingAssetPipelineV26>();
                if (FindAnyObjectByType<RtsExistingAtlasMappingV27>() == null) gameObject.AddComponent<RtsExistingAtlasMappingV27>();
                if (FindAnyObjectByType<RtsExistingFrameBindingV27>() == null) gameObject.AddComponent<RtsExistingFrameBindingV27>();
                if (FindAnyObjectByType<RtsTrueMultiMapV28>()==null) gameObject.AddComponent<RtsTrueMultiMapV28>();
                if (FindAnyObjectByType<RtsTrueMultiMapRuntimeV29>()==null) gameObject.AddComponent<RtsTrueMultiMapRuntimeV29>();
                if (FindAnyObjectByType<RtsTrueMultiMapHudV29>()==null) gameObject.AddComponent<RtsTrueMultiMapHudV29>();
                if (FindAnyObjectByType<RtsPassageGameplayV30>()==null) gameObject.AddComponent<RtsPassageGameplayV30>();
                if (FindAnyObjectByType<RtsCentralLegacyVisualCleanupV80>() == null) gameObject.AddComponent<RtsCentralLegacyVisualCleanupV80>();
                if (FindAnyObjectByType<RtsMultiMapSiegeRoutesV31>()==null) gameObject.AddComponent<RtsMultiMapSiegeRoutesV31>();
                if (FindAnyObjectByType<RtsMultiMapCityCaptureV32>()==null) gameObject.AddComponent<RtsMultiMapCityCaptureV32>();
                if (FindAnyObjectByType<RtsCityCaptureHudV32>()==null) gameObject.AddComponent<RtsCityCaptureHudV32>();
                if (FindAnyObjectByType<RtsMultiMapSupplyV33>()==null) gameObject.AddComponent<RtsMultiMapSupplyV33>();
                if (FindAnyObjectByType<RtsStrategicNetworkHudV33>()==null) gameObject.AddComponent<RtsStrategicNetworkHudV33>();
                if (FindAnyObjectByType<RtsMultiMapWarAiV34>()==null) gameObject.AddComponent<RtsMultiMapWarAiV34>();
                if (FindAnyObjectByType<RtsMultiMapWarAiHudV34>()==null) gameObject.AddComponent<RtsMultiMapWarAiHudV34>();
                if (FindAnyObjectByType<RtsMultiMapAiArmyTransitV35>()==null) gameObject.AddComponent<RtsMultiMapAiArmyTransitV35>();
                if (FindAnyObjectByType<RtsAiTransitHudV35>()==null) gameObject.AddComponent<RtsAiTransitHudV35>();
                if (FindAnyObjectByType<RtsPlayerArmyTransitV36>()==null) gameObject.AddComponent<RtsPlayerArmyTransitV36>();
                if (FindAnyObjectByType<RtsPlayerTransitHudV36>()==null) gameObject.AddComponent<RtsPlayerTransitHudV36>();
                if (FindAnyObjectByType<RtsMultiMapRouteEncounterV37>()==null) gameObject.AddComponent<RtsMultiMapRouteEncounterV37>();
                if (FindAnyObjectByType<RtsRouteEncounterHudV37>()==null) gameObject.AddComponent<RtsRouteEncounterHudV37>();
                if (FindAnyObjectByType<RtsMultiMapRouteIntelligenceV38>()==null) gameObject.AddComponent<RtsMultiMapRouteIntelligenceV38>();
                if (FindAnyObjectByType<RtsRouteIntelligenceHudV38>()==null) gameObject.AddComponent<RtsRouteIntelligenceHudV38>();
                if (FindAnyObjectByType<RtsMultiMapRouteTacticsV39>()==null) gameObject.AddComponent<RtsMultiMapRouteTacticsV39>();
                if (FindAnyObjectByType<RtsRouteTacticsHudV39>()==null) gameObject.AddComponent<RtsRouteTacticsHudV39>();
                if (FindAnyObjectByType<RtsTrueMultiMapPhase3V40>()==null) gameObject.AddComponent<RtsTrueMultiMapPhase3V40>();
                if (FindAnyObjectByType<RtsAdditiveBattlefieldLoaderV41>()==null) gameObject.AddComponent<RtsAdditiveBattlefieldLoaderV41>();
                if (FindAnyObjectByType<RtsBattlefieldSceneStatusV41>()==null) gameObject.AddComponent<RtsBattlefieldSceneStatusV41>();
                if (FindAnyObjectByType<RtsTrueMultiMapSceneValidatorV42>()==null) gameObject.AddComponent<RtsTrueMultiMapSceneValidatorV42>();
                if (FindAnyObjectByType<RtsBattlefieldRuntimeBindingV43>()==null) gameObject.AddComponent<RtsBattlefieldRuntimeBindingV43>();
                if (FindAnyObjectByType<RtsBattlefieldContextRefreshV43>()==null) gameObject.AddComponent<RtsBattlefieldContextRefreshV43>();
                if (FindAnyObjectByType<RtsMultiMapEnemyStrategicAI>()==null) gameObject.AddComponent<RtsMultiMapEnemyStrategicAI>();
                // Sets the saved mode once the engine component and all the scene controllers are
                // in place.
                engine.Initialize((SiegeEngineMode)saved.siegeMode);
            }
            return unit;
        }
        /// <summary>
        /// Recreates one region's saved objects in the order resources, buildings, units. Null or
        /// unbuilt regions are skipped. The ref parameter is overwritten each time an Enemy
        /// Stronghold appears, so across several calls the last one found wins. A region without
        /// one leaves the earlier value unchanged.
        /// </summary>
        private void RestoreSavedRegionObjects(SavedRegionState region, ref RtsBuilding restoredStronghold)
        {
            if (region == null || !region.built)
            {
                return;
            }
            if (region.resources != null)
            {
                foreach (SavedResource saved in region.resources)
                {
                    RestoreSavedResource(saved);
                }
            }
            if (region.buildings != null)
            {
                foreach (SavedBuilding saved in region.buildings)
                {
                    RtsBuilding building = RestoreSavedBuilding(saved);
                    if (saved.type == RtsBuildingType.Stronghold && saved.team == RtsTeam.Enemy)
                    {
                        restoredStronghold = building;
                    }
                }
            }
            if (region.units != null)
            {
                foreach (SavedUnit saved in region.units)
                {
                    RestoreSavedUnit(saved);
                }
            }
        }
        /// <summary>
        /// Save data that is null or not version 1 is ignored without any message. Valid data is
        /// restored over several frames through the coroutine.
        /// </summary>
        public void RestoreSaveData(RtsSaveData data)
        {
            if (data == null || data.version != 1)
            {
                return;
            }
            StartCoroutine(RestoreSaveRoutine(data));
        }
        private System.Collections.IEnumerator RestoreSaveRoutine(RtsSaveData data)
        {
            // The multi-region path needs the save flag, a non-empty region list and a
            // worldRegions controller. If any of these is missing, the save is handled by the
            // flat-list path even when multiRegionSave is set.
            bool multiRegion = data.multiRegionSave && data.regions != null && data.regions.Count > 0 && worldRegions != null;
            if (multiRegion)
            {
                // Prepares the region controller for the saved region list before its dynamic
                // objects are cleared.
                worldRegions.PrepareForMultiRegionRestore(data.regions);
                worldRegions.ClearDynamicRegionObjectsForRestore();
            }
            else if (worldRegions != null)
            {
                worldRegions.PrepareLegacyHomeRestore();
            }
            else
            {
                // With no region controller, every unit, building and resource node in the scene
                // is destroyed directly.
                foreach (RtsUnit unit in FindObjectsByType<RtsUnit>()) Destroy(unit.gameObject);
                foreach (RtsBuilding building in FindObjectsByType<RtsBuilding>()) Destroy(building.gameObject);
                foreach (ResourceNode resource in FindObjectsByType<ResourceNode>()) Destroy(resource.gameObject);
            }
            // Projectiles are cleared in all three branches.
            foreach (RtsProjectile projectile in FindObjectsByType<RtsProjectile>()) Destroy(projectile.gameObject);
            // Unity's Destroy takes effect at the end of the frame. Waiting one frame lets the
            // cleared objects disappear before new ones are created, and keeps FindObjectsByType
            // in the repair loop below from finding old buildings and units.
            yield return null;
            if (faction != null)
            {
                faction.Restore(data.faction);
            }
            // Economy and technology are restored before any unit or building is recreated, so the
            // new Player buildings start against the saved resources and levels.
            economy.Restore(data.food, data.wood, data.gold, data.population, data.populationCapacity);
            technology.RestoreLevels(data.attackTechnologyLevel, data.healthTechnologyLevel, data.armorTechnologyLevel, data.meleeDoctrine, data.rangedDoctrine, data.mountedTactics, data.siegeEngineering, data.factionMastery);
            // Hero progression is restored before the units. RestoreSavedUnit relies on it being
            // in place when it reattaches the hero.
            heroController?.RestoreProgression(data.activeHeroCode, data.heroProgression);
            heroController?.RestoreTimers(data.heroAbilityCooldownSeconds, data.heroRespawnSeconds);
            heroArmyController?.RestoreFormation(data.heroArmyFormationType);
            ageProgression.Restore(data.ageLevel);
            victoryConditions.Restore(data.wonderVictorySeconds, data.sacredVictorySeconds);
            gameFlow.RestoreScenario(data.scenarioId);
            // Starts the game flow with the saved difficulty and peaceful flag after the scenario
            // id has been set.
            gameFlow.StartGame(data.difficulty, data.peacefulTest);
            // In multi-map mode each subsystem that has a live instance receives its own section
            // of the save. Subsystems without an instance are skipped, and their saved data goes
            // unused.
            if (RtsMatchSetup.IsMultiMapMode)
            {
                if (RtsMultiMapStrategicOperations.Instance != null)
                {
                    RtsMultiMapStrategicOperations.Instance.RestoreStrategicState(data.multiMapStrategicV3);
                }
                if (RtsMultiMapCampaignV4.Instance != null)
                {
                    RtsMultiMapCampaignV4.Instance.Restore(data.multiMapCampaignV4);
                }
                if (RtsMultiMapSceneStreamingV5.Instance != null)
                {
                    RtsMultiMapSceneStreamingV5.Instance.Restore(data.multiMapStreamingV5);
                }
                if (RtsMultiMapFortressV7.Instance != null)
                {
                    RtsMultiMapFortressV7.Instance.Restore(data.multiMapFortressV7);
                }
                if (RtsMultiMapCityOccupationV9.Instance != null)
                {
                    RtsMultiMapCityOccupationV9.Instance.Restore(data.multiMapOccupationV9);
                }
                if (RtsMultiMapProvinceCampaignV10.Instance != null)
                {
                    RtsMultiMapProvinceCampaignV10.Instance.Restore(data.multiMapProvinceV10);
                }
                if (RtsThreeKingdomsWorldCampaignV11.Instance != null)
                {
                    RtsThreeKingdomsWorldCampaignV11.Instance.Restore(data.threeKingdomsWorldV11);
                }
                if (RtsThreeKingdomsWorldMapV12.Instance != null)
                {
                    RtsThreeKingdomsWorldMapV12.Instance.Restore(data.worldMapV12);
                }
            }
            RtsBuilding restoredStronghold = null;
            if (multiRegion)
            {
                // Sorts a copy so data.regions keeps its order. Null entries go last and the rest
                // ascend by regionId; for example, ids [3, null, 1] become [1, 3, null]. With this
                // order the Enemy Stronghold from the highest-numbered region wins.
                System.Collections.Generic.List<SavedRegionState> ordered =
                    new System.Collections.Generic.List<SavedRegionState>(data.regions);
                ordered.Sort(delegate(SavedRegionState left, SavedRegionState right)
                {
                    if (left == null && right == null)
                    {
                        return 0;
                    }
                    if (left == null)
                    {
                        return 1;
                    }
                    if (right == null)
                    {
                        return -1;
                    }
                    return left.regionId.CompareTo(right.regionId);
                });
                foreach (SavedRegionState region in ordered)
                {
                    if (region == null || !region.built)
                    {
                        continue;
                    }
                    // A region the controller refuses to activate is skipped, and none of its
                    // objects are created.
                    if (!worldRegions.ActivateRegionForRestore(region.regionId))
                    {
                        continue;
                    }
                    RestoreSavedRegionObjects(region, ref restoredStronghold);
                }
                // Completes the multi-region restore with the region that was active when the save
                // was made.
                worldRegions.FinalizeMultiRegionRestore(data.activeRegion);
            }
            else
            {
                // The flat-list path uses the same order as the region path (resources, buildings,
                // units) and the same rule that the last Enemy Stronghold wins.
                if (data.resources != null)
                {
                    foreach (SavedResource saved in data.resources)
                    {
                        RestoreSavedResource(saved);
                    }
                }
                if (data.buildings != null)
                {
                    foreach (SavedBuilding saved in data.buildings)
                    {
                        RtsBuilding building = RestoreSavedBuilding(saved);
                        if (saved.type == RtsBuildingType.Stronghold && saved.team == RtsTeam.Enemy) restoredStronghold = building;
                    }
                }
                if (data.units != null)
                {
                    foreach (SavedUnit saved in data.units)
                    {
                        RestoreSavedUnit(saved);
                    }
                }
                // Gives each Player building still under construction the nearest living Player
                // unit that can gather, then sets that unit to repair it. Distances are compared
                // squared, which keeps the same order without a square root. The set stops one
                // worker from taking two sites. With two sites and one worker, the site reached
                // first in FindObjectsByType order gets the worker and the other gets none.
                System.Collections.Generic.HashSet<RtsUnit> reassigned = new System.Collections.Generic.HashSet<RtsUnit>();
                foreach (RtsBuilding building in FindObjectsByType<RtsBuilding>())
                {
                    if (building.Team != RtsTeam.Player || !building.IsUnderConstruction) continue;
                    RtsUnit nearest = null;
                    float nearestDistance = float.MaxValue;
                    foreach (RtsUnit worker in FindObjectsByType<RtsUnit>())
                    {
                        if (worker.Team != RtsTeam.Player || !worker.IsAlive || !worker.CanGather || reassigned.Contains(worker)) continue;
                        float distance = (worker.transform.position - building.transform.position).sqrMagnitude;
                        if (distance < nearestDistance)
                        {
                            nearestDistance = distance;
                            nearest = worker;
                        }
                    }
                    if (nearest != null)
                    {
                        reassigned.Add(nearest);
                        nearest.AssignRepair(building);
                    }
                }
                // Explored fog cells are restored only on this path.
                FogOfWarController.Instance?.RestoreExploredCells(data.exploredFogCells);
                if (worldRegions != null)
                {
                    // The flat-list path always completes with region 0, whatever region was
                    // active when the save was made.
                    worldRegions.FinalizeMultiRegionRestore(0);
                }
            }
            // Spawns a fresh hero only when none was restored and the saved respawn timer has run
            // out (0 or less). A save with time left on the timer leaves the hero absent.
            if (heroController != null && heroController.ActiveHero == null && data.heroRespawnSeconds <= 0f) heroController.SpawnInitialHero();
            // After the units are rebuilt, because AwardExperience in RestoreSavedUnit counts a kill
            // for each Player unit with experience.
            statistics.Restore(data.enemyKills, data.resourcesCollected, data.buildingsConstructed, data.unitsTrained);
            // The optional systems below are restored only when present, each from its own fields
            // of the save.
            diplomacy?.Restore(data.diplomacyFreeblades, data.diplomacyCaravan, data.diplomacySteppe, data.diplomacySelectedFaction);
            neutralCamps?.Restore(data.neutralCamps);
            quests?.RestoreFrom(data);
            scenario?.RestoreFrom(data);
            campaignEvents?.RestoreFrom(data);
            // The enemy AI receives the last Enemy Stronghold found, or null if the save held
            // none. This comes after all buildings exist so the reference points at a live object.
            enemyAi.Initialize(this, restoredStronghold, match, gameFlow);
            // The saved wave number and countdown are applied after Initialize so they replace
            // whatever wave state initialisation sets.
            enemyAi.RestoreWaveState(data.waveNumber, data.secondsToNextWave);
            // The match starts last, once every object and system has been restored.
            match.StartMatch();
        }

        /// <summary>
        /// Restarts from the snapshot held in initialSnapshot; when that is null or empty nothing
        /// happens. Time scale is reset to 1 so a paused game resumes.
        /// </summary>
        public void RestartMatch()
        {
            if (string.IsNullOrEmpty(initialSnapshot)) return;
            Time.timeScale = 1f;
            StrategicMapController.Instance?.ResetForMatchRestart();
            // The snapshot is parsed anew on every restart, so changes made to one restore's data
            // never carry into the next.
            RtsSaveData snapshot = JsonUtility.FromJson<RtsSaveData>(initialSnapshot);
            // The current difficulty and peaceful-test setting replace the snapshot's values, so a
            // restart keeps the player's present choice.
            snapshot.difficulty = gameFlow.Difficulty;
            snapshot.peacefulTest = gameFlow != null && gameFlow.IsPeacefulTest;
            RestoreSaveData(snapshot);
            // StartCoroutine runs the routine only up to its first yield, so this entry is logged
            // after the scene is cleared but before the rebuild, which happens on the next frame.
            GameEventLog.Instance?.Add("Battle restarted");
        }

        /// <summary>
        /// Returns a building's cube size by type. Granary, LumberCamp and MiningCamp share 3.5 by
        /// 2 by 3.5. Types not listed, TownCenter among them, fall through to 7 by 4 by 7.
        /// </summary>
        private static Vector3 GetBuildingScale(RtsBuildingType type)
        {
            if (type == RtsBuildingType.Stronghold) return new Vector3(3f, 2f, 3f);
            if (type == RtsBuildingType.Barracks) return new Vector3(4f, 2.5f, 4f);
            if (type == RtsBuildingType.Farm) return new Vector3(4f, 0.5f, 4f);
            if (type == RtsBuildingType.WatchTower) return new Vector3(2f, 4f, 2f);
            if (type == RtsBuildingType.Stable) return new Vector3(5f, 2.5f, 5f);
            if (type == RtsBuildingType.Market) return new Vector3(4f, 2f, 4f);
            if (type == RtsBuildingType.Wall) return new Vector3(4f, 2f, 0.7f);
            if (type == RtsBuildingType.Blacksmith) return new Vector3(4f, 2.5f, 4f);
            if (type == RtsBuildingType.Granary || type == RtsBuildingType.LumberCamp || type == RtsBuildingType.MiningCamp) return new Vector3(3.5f, 2f, 3.5f);
            if (type == RtsBuildingType.Temple) return new Vector3(5f, 3f, 5f);
            if (type == RtsBuildingType.SiegeWorkshop) return new Vector3(6f, 3f, 5f);
            if (type == RtsBuildingType.Gate) return new Vector3(5f, 3f, 1f);
            if (type == RtsBuildingType.RecruitmentHall) return new Vector3(5.5f, 3.2f, 5f);
            if (type == RtsBuildingType.Wonder) return new Vector3(8f, 7f, 8f);
            return new Vector3(7f, 4f, 7f);
        }

        /// <summary>
        /// Returns a building's colour. Every Enemy building gets the same dark red whatever its
        /// type. Player types not listed, Barracks among them, fall through to the grey-blue
        /// default.
        /// </summary>
        private static Color GetBuildingColor(RtsBuildingType type, RtsTeam team)
        {
            if (team == RtsTeam.Enemy) return new Color(0.42f, 0.08f, 0.06f);
            if (type == RtsBuildingType.Stronghold) return new Color(0.76f, 0.58f, 0.34f);
            if (type == RtsBuildingType.Farm) return new Color(0.62f, 0.48f, 0.16f);
            if (type == RtsBuildingType.WatchTower) return new Color(0.38f, 0.4f, 0.46f);
            if (type == RtsBuildingType.Stable) return new Color(0.48f, 0.31f, 0.18f);
            if (type == RtsBuildingType.Market) return new Color(0.2f, 0.58f, 0.48f);
            if (type == RtsBuildingType.Wall) return new Color(0.52f, 0.52f, 0.54f);
            if (type == RtsBuildingType.Blacksmith) return new Color(0.23f, 0.24f, 0.28f);
            if (type == RtsBuildingType.Granary) return new Color(0.7f, 0.52f, 0.16f);
            if (type == RtsBuildingType.LumberCamp) return new Color(0.24f, 0.4f, 0.16f);
            if (type == RtsBuildingType.MiningCamp) return new Color(0.55f, 0.48f, 0.26f);
            if (type == RtsBuildingType.Temple) return new Color(0.72f, 0.72f, 0.82f);
            if (type == RtsBuildingType.SiegeWorkshop) return new Color(0.36f, 0.3f, 0.24f);
            if (type == RtsBuildingType.Gate) return new Color(0.42f, 0.4f, 0.36f);
            if (type == RtsBuildingType.RecruitmentHall) return new Color(0.56f, 0.22f, 0.16f);
            if (type == RtsBuildingType.Wonder) return new Color(0.78f, 0.68f, 0.3f);
            if (type == RtsBuildingType.TownCenter) return new Color(0.18f, 0.42f, 0.62f);
            return new Color(0.48f, 0.5f, 0.56f);
        }
    }
}

/*
 * Builds runtime enemy content for multi-map battlefield regions, rebuilds components on physical
 * objects loaded from scenes, spawns units, shows command feedback markers and gathers the whole
 * match state into a save record. The two region methods share the same guards: they need
 * multi-map mode, skip the player capital and the central region, and look the region up by
 * case-insensitive id in the passage controller. Both unit paths, CreateUnit and
 * RehydratePhysicalUnitV60, pick unit data from the same role and team rules, and only player
 * units get the economy reference. CaptureSaveData reads the economy, technology, statistics and
 * optional subsystems, then walks every active unit, building and resource in the scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace RtsPrototype
{
public sealed partial class RtsBootstrap : MonoBehaviour
{

    /// <summary>
    /// Builds the enemy city for an auxiliary capital region: a stronghold plus twelve facilities,
    /// all parented under one named root object. Because the root name includes the region id and
    /// is checked first, calling this again for the same region creates nothing new.
    /// </summary>
    public void EnsureRuntimeRegionSettlementV125(string regionId)
    {
        // V125 REAL-MULTIMAP AUXILIARY CITY INTERIOR.
        // Every auxiliary capital battlefield owns an enemy physical city core
        // with internal facilities so the player can see and assault the city itself.

        if (!RtsMatchSetup.IsMultiMapMode || string.IsNullOrEmpty(regionId))
            return;

        // The player capital and the central region never get an enemy city interior.
        if (string.Equals(regionId, "capital_player", StringComparison.OrdinalIgnoreCase) || string.Equals(regionId, "central", StringComparison.OrdinalIgnoreCase))
            return;

        var controller = RtsMultiMapPassageController.Instance;
        // A null controller or an id that no region matches both end the method with nothing
        // built.
        var region = controller != null ? controller.Regions.FirstOrDefault(r => string.Equals(r.Id, regionId, StringComparison.OrdinalIgnoreCase)) : null;
        if (region == null)
            return;

        // Only ids with the capital_slot_ prefix get an interior, so capital_enemy passes the
        // earlier checks but stops here.
        if (!regionId.StartsWith("capital_slot_", StringComparison.OrdinalIgnoreCase))
            return;

        var rootName = "V125 AUX CITY INTERIOR • " + regionId;
        // GameObject.Find only sees active objects, so an inactive root with this name would not
        // block a second build.
        if (GameObject.Find(rootName) != null)
            return;

        // int.TryParse writes 0 to its out value when parsing fails, so an unparsable suffix gives
        // 0, and the clamp below turns that into slot 0. For capital_slot_3 the suffix parses to
        // 3, and the 1-based number becomes index 2, kept within the active faction slots.
        int slotIndex = 2;
        int.TryParse(regionId.Substring("capital_slot_".Length), out slotIndex);
        slotIndex = Mathf.Clamp(slotIndex - 1, 0, RtsMatchSetup.ActiveFactionSlots - 1);
        var profile = FactionDataCatalogV63.Get(RtsMatchSetup.GetFactionSlot(slotIndex));
        // Without a catalog profile, the label falls back to a prefix plus the 1-based slot
        // number.
        string factionLabel = profile == null ? "PHE " + (slotIndex + 1) : profile.shortName;

        // Every building is placed around the resolved city centre, not the raw region centre.
        var cityCenter = RtsFactionBattlefieldLayout.ResolveCityCenter(regionId, region.Center);
        var root = new GameObject(rootName);
        root.transform.position = cityCenter;

        // The stronghold is built at the centre itself, at a larger size than any facility in the
        // table.
        CreateCapitalFacility(RtsTeam.Enemy, RtsBuildingType.Stronghold, cityCenter, new Vector3(14f, 8f, 14f), factionLabel + " • Thành Chính")
            .transform.SetParent(root.transform, true);

        // Offsets are relative to the city centre on the XZ plane. The main halls sit at ±24 on
        // the diagonals, the support buildings at ±34 along the edges, and four houses at the
        // outer corners (±34, ±28).
        var facilities = new (RtsBuildingType type, Vector3 offset, Vector3 size, string label)[]
        {
            (RtsBuildingType.RecruitmentHall, new Vector3(-24f, 0f, 22f), new Vector3(4.4f, 2.6f, 4f), "Chiêu Hiền Quán"),
            (RtsBuildingType.Barracks, new Vector3(24f, 0f, 22f), new Vector3(4.8f, 2.4f, 4f), "Bộ Binh Doanh"),
            (RtsBuildingType.Stable, new Vector3(24f, 0f, -22f), new Vector3(4.8f, 2.3f, 4f), "Kỵ Binh Doanh"),
            (RtsBuildingType.Granary, new Vector3(-24f, 0f, -22f), new Vector3(4.2f, 2.5f, 3.8f), "Kho Lương"),
            (RtsBuildingType.Market, new Vector3(-34f, 0f, 8f), new Vector3(3.3f, 2f, 3f), "Chợ"),
            (RtsBuildingType.HouseholdOffice, new Vector3(-34f, 0f, -8f), new Vector3(3.2f, 2.1f, 3f), "Hộ Tào"),
            (RtsBuildingType.Armory, new Vector3(0f, 0f, 34f), new Vector3(3.2f, 2.2f, 2.6f), "Vũ Khố"),
            (RtsBuildingType.Temple, new Vector3(0f, 0f, -34f), new Vector3(3.2f, 2.2f, 2.6f), "Học Phủ"),
            (RtsBuildingType.House, new Vector3(-34f, 0f, 28f), new Vector3(2.8f, 1.9f, 2.8f), "Dân Cư Bắc"),
            (RtsBuildingType.House, new Vector3(-34f, 0f, -28f), new Vector3(2.8f, 1.9f, 2.8f), "Dân Cư Nam"),
            (RtsBuildingType.House, new Vector3(34f, 0f, 28f), new Vector3(2.8f, 1.9f, 2.8f), "Dân Cư Đông Bắc"),
            (RtsBuildingType.House, new Vector3(34f, 0f, -28f), new Vector3(2.8f, 1.9f, 2.8f), "Dân Cư Đông Nam")
        };

        foreach (var facility in facilities)
        {
            // SetParent with worldPositionStays true keeps each building where it was placed while
            // grouping it under the root.
            CreateCapitalFacility(RtsTeam.Enemy, facility.type, cityCenter + facility.offset, facility.size, factionLabel + " • " + facility.label)
                .transform.SetParent(root.transform, true);
        }

        // The count adds 1 for the stronghold, which is not in the facilities array, giving 13.
        Debug.Log(
            $"[RealMultiMap V133] auxiliary city INTERIOR • region={regionId} • faction={factionLabel} • cityCenter={cityCenter} • buildings={facilities.Length + 1}");
    }

    /// <summary>
    /// Spawns an enemy garrison near the city centre of the enemy capital or an auxiliary capital,
    /// unless living enemies are already close by. That check means repeated calls do not stack
    /// armies.
    /// </summary>
    public void EnsureRuntimeRegionArmyV61(string regionId)
    {
        // V125 REAL-MULTIMAP PHYSICAL GARRISON.
        // V64 could already materialize the walled settlement after gate capture, but the enemy
        // only appeared within ~26m. The player could clearly see the defensive interior while
        // the garrison spawned just outside melee/command range. Materialize a visible force a
        // short walk from the conquered city centre so capture feels contestable on touch devices.
        if (!RtsMatchSetup.IsMultiMapMode || string.IsNullOrEmpty(regionId))
            return;

        if (string.Equals(regionId, "capital_player", StringComparison.OrdinalIgnoreCase) || string.Equals(regionId, "central", StringComparison.OrdinalIgnoreCase))
            return;

        var controller = RtsMultiMapPassageController.Instance;
        var region = controller != null ? controller.Regions.FirstOrDefault(r => string.Equals(r.Id, regionId, StringComparison.OrdinalIgnoreCase)) : null;
        if (region == null)
            return;

        // Only capital_enemy and capital_slot_ regions get a garrison. Every other region returns
        // below.
        bool enemyTruth = string.Equals(regionId, "capital_enemy", StringComparison.OrdinalIgnoreCase);
        bool auxiliaryCity = regionId.StartsWith("capital_slot_", StringComparison.OrdinalIgnoreCase);
        if (!enemyTruth && !auxiliaryCity)
            return;

        // 67600 is 260 squared, so any living enemy unit within 260 units horizontally of the city
        // centre, including one on an inactive object, blocks a new spawn.
        if (FindObjectsByType<RtsUnit>(FindObjectsInactive.Include).Any(u =>
                u != null && u.IsAlive && u.Team == RtsTeam.Enemy &&
                HorizontalSqr(u.transform.position - RtsFactionBattlefieldLayout.ResolveCityCenter(regionId, region.Center)) < 67600f))
            return;

        // The approach points from the region centre toward the world origin. The garrison
        // therefore stands 34 units from the city centre on the side facing the map middle.
        var approach = (-region.Center).normalized;
        // A region centred at or near the origin normalizes to a zero vector, so a fixed forward
        // direction is used instead.
        if (approach.sqrMagnitude < 0.1f)
            approach = Vector3.forward;

        var garrisonPoint = RtsFactionBattlefieldLayout.ResolveCityCenter(regionId, region.Center) + approach * 34f;
        // The point is snapped to the NavMesh within 160 units. If none is found, the method logs
        // and returns without spawning, and a later call can try again.
        if (!NavMesh.SamplePosition(garrisonPoint, out var garrisonHit, 160f, NavMesh.AllAreas))
        {
            Debug.LogWarning(
                $"[RealMultiMap V125] enemy garrison deferred • region={regionId} • no NavMesh near {garrisonPoint}");
            return;
        }

        // A positive per-region garrison size is used if set, otherwise the match's enemy starting
        // units, held between a floor of at least 12 and a ceiling of 60. For example, a garrison
        // of 0 with 8 starting units gives 8, which the floor raises to 12, and a garrison of 90
        // gives 60.
        int count = Mathf.Clamp(
            region.EnemyGarrison > 0 ? region.EnemyGarrison : RtsMatchSetup.EnemyStartingUnits,
            Mathf.Max(12, RtsMatchSetup.EnemyStartingUnits),
            60);
        SpawnArmy(RtsTeam.Enemy, garrisonHit.position, count, new Color(0.8f, 0.16f, 0.12f));
        Debug.Log(
            $"[RealMultiMap V125] enemy physical garrison materialized • count={count} • region={regionId} • at={garrisonHit.position}");
    }

    /// <summary>
    /// True only in multi-map mode and only when all three core battlefield scenes can be loaded
    /// from the build.
    /// </summary>
    public static bool HasPhysicalBattlefieldsV60()
    {
        if (!RtsMatchSetup.IsMultiMapMode)
            return false;

        return Application.CanStreamedLevelBeLoaded("RTS_Battlefield_capital_player")
            && Application.CanStreamedLevelBeLoaded("RTS_Battlefield_central")
            && Application.CanStreamedLevelBeLoaded("RTS_Battlefield_capital_enemy");
    }

    /// <summary>
    /// Rebuilds unit components on an object that came from a physical scene rather than from
    /// CreateUnit. It adds RtsUnit and NavMeshAgent if they are missing, re-enables the agent and
    /// rebinds the unit's stats.
    /// </summary>
    public bool RehydratePhysicalUnitV60(GameObject go, RtsTeam team, RtsUnitRole role, Color color, float health)
    {
        if (go == null)
            return false;
        var unit = go.GetComponent<RtsUnit>();
        if (unit == null)
            unit = go.AddComponent<RtsUnit>();
        var agent = go.GetComponent<NavMeshAgent>();
        if (agent == null)
            agent = go.AddComponent<NavMeshAgent>();
        agent.enabled = true;
        // Enemy units resolve only to siege, archer or swordsman data, while player roles map one
        // to one. Any role not listed, such as Worker for the enemy, falls through to swordsman
        // data.
        RtsUnitData data =
            team == RtsTeam.Enemy
                ? (role == RtsUnitRole.Siege ? enemySiegeData : role == RtsUnitRole.Archer ? enemyArcherData : enemySwordsmanData)
                : role == RtsUnitRole.Worker
                    ? workerData
                    : role == RtsUnitRole.Archer
                        ? archerData
                        : role == RtsUnitRole.Cavalry
                            ? cavalryData
                            : role == RtsUnitRole.Scout
                                ? scoutData
                                : role == RtsUnitRole.Healer
                                    ? healerData
                                    : role == RtsUnitRole.Pikeman
                                        ? pikemanData
                                        : role == RtsUnitRole.Crossbowman
                                            ? crossbowData
                                            : role == RtsUnitRole.Siege
                                                ? playerSiegeData
                                                : role == RtsUnitRole.RoyalGuard
                                                    ? royalGuardData
                                                    : role == RtsUnitRole.IronJuggernaut
                                                        ? ironJuggernautData
                                                        : role == RtsUnitRole.LongbowRanger
                                                            ? longbowRangerData
                                                            : role == RtsUnitRole.SteppeLancer
                                                                ? steppeLancerData
                                                                : swordsmanData;

        // The female variants are chosen after the main lookup, so they override whatever it
        // returned for these three roles.
        if (role == RtsUnitRole.FemaleSwordsman)
            data = team == RtsTeam.Enemy ? enemyFemaleSwordsmanData : femaleSwordsmanData;

        if (role == RtsUnitRole.FemalePikeman)
            data = team == RtsTeam.Enemy ? enemyFemalePikemanData : femalePikemanData;

        if (role == RtsUnitRole.FemaleArcher)
            data = team == RtsTeam.Enemy ? enemyFemaleArcherData : femaleArcherData;
        // If the data slot for this role is unassigned, nothing is rebound and the caller gets
        // false.
        if (data == null)
            return false;
        // Health is raised to at least 1, so a saved 0 comes back as a living unit.
        unit.RebindPhysicalV60(team, data, color, team == RtsTeam.Player ? economy : null, Mathf.Max(1f, health));
        return true;
    }

    /// <summary>
    /// Rebinds building components on a scene object, tinting its renderer first. Reading
    /// Renderer.material gives this object its own material copy, so the tint does not change other
    /// objects that share the asset.
    /// </summary>
    public bool RehydratePhysicalBuildingV60(GameObject go, RtsTeam team, RtsBuildingType type, Color color, float health)
    {
        if (go == null)
            return false;
        var renderer = go.GetComponent<Renderer>();
        if (renderer != null)
            renderer.material.color = color;
        var building = go.GetComponent<RtsBuilding>();
        if (building == null)
            building = go.AddComponent<RtsBuilding>();
        building.RebindPhysicalV60(type, team, team == RtsTeam.Player ? economy : null, this, color, Mathf.Max(1f, health));
        return true;
    }

    /// <summary>
    /// Restores a resource node, clamping negative remaining amounts to 0.
    /// </summary>
    public bool RehydratePhysicalResourceV60(GameObject go, ResourceType type, Color color, int remaining)
    {
        if (go == null)
            return false;
        var node = go.GetComponent<ResourceNode>();
        if (node == null)
            node = go.AddComponent<ResourceNode>();
        node.RebindPhysicalV60(type, Mathf.Max(0, remaining), color);
        return true;
    }

    /// <summary>
    /// Spawns a capsule unit with agent, scale, tint and stats chosen by role. It returns null when
    /// a multi-map spawn finds no NavMesh, so callers must handle a missing unit.
    /// </summary>
    private RtsUnit CreateUnit(
        RtsTeam team,
        Vector3 groundPosition,
        Color color,
        RtsUnitRole role,
        bool registerPopulation)
    {
        // In multi-map mode the spawn point is snapped to the nearest walkable point within 48
        // units. In single-map mode the given position is used as it is.
        if (RtsMatchSetup.IsMultiMapMode)
        {
            // V62 CAPITAL SUPPLY ANCHOR FIX.
            // Worker batches and trained units can be requested before the async physical capital
            // world/NavMesh sample is ready, or with a raw StrategicWorld XZ after a scene transition.
            // Snap every multi-map spawn to the nearest baked walkable point instead of placing an agent
            // off the mesh and repeatedly throwing Failed to set destination.
            if (!NavMesh.SamplePosition(groundPosition,
                                        out var multiMapNavHit,
                                        48f,
                                        NavMesh.AllAreas))
            {
                Debug.LogWarning(
                    $"[CapitalNav V62] unit spawn deferred • team={team} • role={role} • no NavMesh near {groundPosition}");
                return null;
            }
            groundPosition = multiMapNavHit.position;
        }
        var capsule = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        capsule.name = $"{team} {role}";
        // The primitive capsule is 2 units tall and centred on its pivot, so lifting it by 1 puts
        // its base on the ground. CaptureSaveData subtracts this same offset when saving.
        capsule.transform.position =
            groundPosition + Vector3.up;

        // Cavalry and lancers are deeper than they are wide, and siege engines are the widest.
        // Roles not listed use the default 0.72 × 1 × 0.72 size.
        var scale =
            role == RtsUnitRole.Cavalry || role == RtsUnitRole.SteppeLancer
                ? new Vector3(0.9f, 1.2f, 1.2f)
                : // V134 heavy modular siege footprint: the engine must read as
                  // a machine with a platform/base width, not a taller archer.
                role == RtsUnitRole.Siege
                    ? new Vector3(1.25f, 1.15f, 1.25f)
                    : role == RtsUnitRole.Archer
                        ? new Vector3(0.65f, 0.9f, 0.65f)
                        : role == RtsUnitRole.Healer
                            ? new Vector3(0.68f, 1f, 0.68f)
                            : role == RtsUnitRole.Scout
                                ? new Vector3(0.62f, 0.9f, 0.62f)
                                : new Vector3(0.72f, 1f, 0.72f);

        capsule.transform.localScale = scale;

        capsule.AddComponent<NavMeshAgent>();

        // Each role's tint is blended from the team colour. Workers keep the pure team colour, and
        // unlisted roles are lightened 18 percent toward white.
        var unitColor =
            role == RtsUnitRole.Healer
            ? Color.Lerp(color, new Color(0.9f, 0.9f, 1f), 0.65f)
            : role == RtsUnitRole.Scout
            ? Color.Lerp(color, Color.green, 0.30f)
            : role == RtsUnitRole.Cavalry
            ? Color.Lerp(color, new Color(0.7f, 0.35f, 0.1f), 0.35f)
            : role == RtsUnitRole.Archer
            ? Color.Lerp(color, Color.yellow, 0.30f)
            : role == RtsUnitRole.Worker
            ? color
            : Color.Lerp(color, Color.white, 0.18f);

        // Uses the same role-to-data mapping as RehydratePhysicalUnitV60, so spawned and
        // rehydrated units of one role get the same stats.
        RtsUnitData data =
            team == RtsTeam.Enemy
                ? (role == RtsUnitRole.Siege ? enemySiegeData : role == RtsUnitRole.Archer ? enemyArcherData : enemySwordsmanData)
                : role == RtsUnitRole.Worker
                    ? workerData
                    : role == RtsUnitRole.Archer
                        ? archerData
                        : role == RtsUnitRole.Cavalry
                            ? cavalryData
                            : role == RtsUnitRole.Scout
                                ? scoutData
                                : role == RtsUnitRole.Healer
                                    ? healerData
                                    : role == RtsUnitRole.Pikeman
                                        ? pikemanData
                                        : role == RtsUnitRole.Crossbowman
                                            ? crossbowData
                                            : role == RtsUnitRole.Siege
                                                ? playerSiegeData
                                                : role == RtsUnitRole.RoyalGuard
                                                    ? royalGuardData
                                                    : role == RtsUnitRole.IronJuggernaut
                                                        ? ironJuggernautData
                                                        : role == RtsUnitRole.LongbowRanger
                                                            ? longbowRangerData
                                                            : role == RtsUnitRole.SteppeLancer
                                                                ? steppeLancerData
                                                                : swordsmanData;

        if (role == RtsUnitRole.FemaleSwordsman)
            data =
                team == RtsTeam.Enemy
                    ? enemyFemaleSwordsmanData
                    : femaleSwordsmanData;

        if (role == RtsUnitRole.FemalePikeman)
            data =
                team == RtsTeam.Enemy
                    ? enemyFemalePikemanData
                    : femalePikemanData;

        if (role == RtsUnitRole.FemaleArcher)
            data =
                team == RtsTeam.Enemy
                    ? enemyFemaleArcherData
                    : femaleArcherData;

        var unit = capsule.AddComponent<RtsUnit>();
        unit.Initialize(team, data, unitColor, team == RtsTeam.Player ? economy : null);
        // The null-conditional call means spawning still works when no region controller exists.
        WorldRegionController.Instance?.RegisterMapObject(capsule);

        // Only spawns that pass registerPopulation add to the economy's population count.
        if (registerPopulation)
            economy.RegisterExistingUnit();

        return unit;
    }

    /// <summary>
    /// Creates the yellow move-destination quad once. It starts hidden and is reused for every move
    /// order.
    /// </summary>
    private void CreateMoveMarker()
    {
        moveMarker =
            GameObject.CreatePrimitive(PrimitiveType.Quad);

        moveMarker.name = "Move Destination";
        moveMarker.transform.localScale = new Vector3(0.6f, 0.02f, 0.6f);

        moveMarker.GetComponent<Renderer>().material.color = new Color(1f, 0.82f, 0.1f);
        // With the collider removed, clicks and raycasts cannot hit the marker itself.
        Destroy(moveMarker.GetComponent<Collider>());
        moveMarker.SetActive(false);
    }

    private void CreateAttackMarker()
    {
        attackMarker =
            GameObject.CreatePrimitive(PrimitiveType.Quad);

        attackMarker.name = "Attack Target";
        attackMarker.transform.localScale = new Vector3(0.75f, 0.025f, 0.75f);

        attackMarker.GetComponent<Renderer>().material.color = new Color(1f, 0.08f, 0.04f);
        Destroy(attackMarker.GetComponent<Collider>());
        attackMarker.SetActive(false);
    }

    /// <summary>
    /// The VFX feedback always plays, even when the marker quad has not been created.
    /// </summary>
    public void ShowMoveMarker(Vector3 worldPosition)
    {
        CommandFeedbackVfx.Show(worldPosition, CommandFeedbackType.Move);
        if (moveMarker == null)
            return;

        // The small lift keeps the marker just above the clicked surface so it is not hidden in
        // the ground.
        moveMarker.transform.position = worldPosition + Vector3.up * 0.04f;
        moveMarker.SetActive(true);

        // Cancelling first means a new order restarts the 1.2-second hide timer instead of an
        // earlier order's timer hiding the marker early.
        CancelInvoke(nameof(HideMoveMarker));
        Invoke(nameof(HideMoveMarker), 1.2f);
    }

    public void ShowAttackMarker(Vector3 worldPosition)
    {
        CommandFeedbackVfx.Show(worldPosition, CommandFeedbackType.Attack);
        if (attackMarker == null)
            return;

        // Unlike the move marker, the attack marker is pinned at a fixed height of 0.05 whatever
        // the clicked height.
        attackMarker.transform.position =
            new Vector3(worldPosition.x, 0.05f, worldPosition.z);

        attackMarker.SetActive(true);

        CancelInvoke(nameof(HideAttackMarker));
        Invoke(nameof(HideAttackMarker), 1.2f);
    }

    public void ShowGatherMarker(Vector3 worldPosition, ResourceType resourceType)
    {
        // Any resource type other than Wood or Food shows the gold gathering feedback.
        var feedback = resourceType == ResourceType.Wood ? CommandFeedbackType.GatherWood :
                       resourceType == ResourceType.Food ? CommandFeedbackType.GatherFood : CommandFeedbackType.GatherGold;
        CommandFeedbackVfx.Show(worldPosition, feedback);
    }

    public void ShowBuildMarker(Vector3 worldPosition) => CommandFeedbackVfx.Show(worldPosition, CommandFeedbackType.Build);
    public void ShowRepairMarker(Vector3 worldPosition) => CommandFeedbackVfx.Show(worldPosition, CommandFeedbackType.Repair);
    public void ShowDropOffMarker(Vector3 worldPosition) => CommandFeedbackVfx.Show(worldPosition, CommandFeedbackType.DropOff);
    public void ShowFarmMarker(Vector3 worldPosition) => CommandFeedbackVfx.Show(worldPosition, CommandFeedbackType.Farm);
    public void ShowGarrisonMarker(Vector3 worldPosition) => CommandFeedbackVfx.Show(worldPosition, CommandFeedbackType.Garrison);
    private void HideMoveMarker()
    {
        if (moveMarker != null)
            moveMarker.SetActive(false);
    }

    private void HideAttackMarker()
    {
        if (attackMarker != null)
            attackMarker.SetActive(false);
    }


    /// <summary>
    /// Builds the full save record. Optional systems that are missing fall back to defaults such as
    /// zero reputation, an empty hero code, grid formation or empty lists, while gameFlow, enemyAi,
    /// economy, technology, statistics, ageProgression and victoryConditions are read directly.
    /// </summary>
    public RtsSaveData CaptureSaveData()
    {
        var data = new RtsSaveData
        {
            difficulty = gameFlow.Difficulty,
            scenarioId = scenario != null ? scenario.ScenarioId : gameFlow.SelectedScenario,
            faction = faction != null ? faction.CurrentFaction : RtsFaction.HanCourt,
            waveNumber = enemyAi.WaveNumber,
            secondsToNextWave = enemyAi.SecondsToNextWave,

            food = economy.Food,
            wood = economy.Wood,
            gold = economy.Gold,
            population = economy.Population,
            populationCapacity = economy.PopulationCapacity,
            attackTechnologyLevel = technology.AttackLevel,
            healthTechnologyLevel = technology.HealthLevel,
            armorTechnologyLevel = technology.ArmorLevel,
            meleeDoctrine = technology.MeleeDoctrine,
            rangedDoctrine = technology.RangedDoctrine,
            mountedTactics = technology.MountedTactics,
            siegeEngineering = technology.SiegeEngineering,
            factionMastery = technology.FactionMastery,
            heroAbilityCooldownSeconds = heroController != null ? heroController.AbilityCooldownRemaining : 0f,
            heroRespawnSeconds = heroController != null ? heroController.RespawnRemaining : 0f,
            activeHeroCode = heroController != null ? heroController.ActiveHeroCode : string.Empty,
            heroArmyFormationType = heroArmyController != null ? heroArmyController.CaptureFormationType() : (int)RtsFormationType.Grid,
            heroProgression = heroController != null ? heroController.CaptureProgression() : new List<SavedHeroProgression>(),
            enemyKills = statistics.EnemyKills,
            resourcesCollected = statistics.ResourcesCollected,
            buildingsConstructed = statistics.BuildingsConstructed,
            unitsTrained = statistics.UnitsTrained,
            ageLevel = ageProgression.AgeLevel,
            wonderVictorySeconds = victoryConditions.WonderSeconds,
            sacredVictorySeconds = victoryConditions.SacredSeconds,
            diplomacyFreeblades = diplomacy != null ? diplomacy.GetReputation(RtsNeutralFaction.Freeblades) : 0,
            diplomacyCaravan = diplomacy != null ? diplomacy.GetReputation(RtsNeutralFaction.GuildCaravan) : 0,
            diplomacySteppe = diplomacy != null ? diplomacy.GetReputation(RtsNeutralFaction.SteppeClans) : 0,
            diplomacySelectedFaction = diplomacy != null ? (int)diplomacy.SelectedFaction : (int)RtsNeutralFaction.Freeblades
        };

        data.exploredFogCells = FogOfWarController.Instance != null
            ? FogOfWarController.Instance.CaptureExploredCells()
            : new List<int>();
        data.neutralCamps = neutralCamps != null
            ? neutralCamps.CaptureSaveData()
            : new List<SavedNeutralCamp>();
        // Quests, scenario and campaign events write their own fields into the record when they
        // exist.
        quests?.CaptureTo(data);
        scenario?.CaptureTo(data);
        campaignEvents?.CaptureTo(data);

        // Multi-map subsystem states are saved only in multi-map mode and only for subsystems
        // whose instance exists. Any field left unset keeps its default in the record.
        if (RtsMatchSetup.IsMultiMapMode)
        {
            if (RtsMultiMapStrategicOperations.Instance != null)
                data.multiMapStrategicV3 = RtsMultiMapStrategicOperations.Instance.CaptureStrategicState();
            if (RtsMultiMapCampaignV4.Instance != null)
                data.multiMapCampaignV4 = RtsMultiMapCampaignV4.Instance.Capture();
            if (RtsMultiMapSceneStreamingV5.Instance != null)
                data.multiMapStreamingV5 = RtsMultiMapSceneStreamingV5.Instance.Capture();
            if (RtsMultiMapFortressV7.Instance != null)
                data.multiMapFortressV7 = RtsMultiMapFortressV7.Instance.Capture();
            if (RtsMultiMapCityOccupationV9.Instance != null)
                data.multiMapOccupationV9 = RtsMultiMapCityOccupationV9.Instance.Capture();
            if (RtsMultiMapProvinceCampaignV10.Instance != null)
                data.multiMapProvinceV10 = RtsMultiMapProvinceCampaignV10.Instance.Capture();
            if (RtsThreeKingdomsWorldCampaignV11.Instance != null)
                data.threeKingdomsWorldV11 = RtsThreeKingdomsWorldCampaignV11.Instance.Capture();
            if (RtsThreeKingdomsWorldMapV12.Instance != null)
                data.worldMapV12 = RtsThreeKingdomsWorldMapV12.Instance.Capture();
        }

        // Region data and the multi-region flag are written only when a world region controller is
        // present.
        if (worldRegions != null)
        {
            data.peacefulTest = gameFlow != null && gameFlow.IsPeacefulTest;
            data.multiRegionSave = true;
            data.activeRegion = (int)worldRegions.CurrentRegion;
            data.regions = worldRegions.CaptureRegionStates();
        }

        // FindObjectsByType without an inactive option skips inactive objects, so hidden units are
        // not saved. Units whose Exists is false are skipped too.
        foreach (var unit in FindObjectsByType<RtsUnit>())
        {
            if (!unit.Exists)
                continue;

            data.units.Add(
                new SavedUnit
                {
                    team = unit.Team,
                    role = unit.Role,
                    position = unit.SavePosition - Vector3.up,
                    health = unit.Health,
                    experience = unit.Experience,
                    isElite = unit.IsElite,
                    isCommander = unit.IsCommander,
                    isHero = unit.GetComponent<RtsHero>() != null,
                    carriedResource = unit.CarriedResource,
                    carriedAmount = unit.CarriedAmount,
                    armyHeroCode = unit.ArmyHeroCode,
                    siegeMode = unit.GetComponent<SiegeEngineSpecialization>() != null ? (int)unit.GetComponent<SiegeEngineSpecialization>().Mode : -1,
                    autoResourceGather = unit.AutoResourceGatherEnabled
                });
        }

        foreach (var building in
                 FindObjectsByType<RtsBuilding>())
        {
            // Destroyed buildings are not saved, but buildings still under construction are, with
            // that flag set.
            if (!building.IsAlive)
                continue;

            data.buildings.Add(
                new SavedBuilding
                {
                    team = building.Team,
                    type = building.Type,
                    position = building.transform.position,
                    health = building.Health,
                    rallyPoint = building.RallyPoint,
                    hasRallyPoint = building.HasRallyPoint,
                    upgradeLevel = building.UpgradeLevel,
                    rotationY = building.transform.eulerAngles.y,
                    gateOpen = building.IsGateOpen,
                    isUnderConstruction = building.IsUnderConstruction
                });
        }

        // Every active resource node is saved, including ones with nothing left, and its scale and
        // starting capacity are kept as well.
        foreach (var resource in
                 FindObjectsByType<ResourceNode>())
        {
            data.resources.Add(
                new SavedResource
                {
                    type = resource.Type,
                    position = resource.transform.position,
                    scale = resource.transform.localScale,
                    remaining = resource.Remaining,
                    initialCapacity = resource.InitialCapacity
                });
        }

        return data;
    }

}

}

/*
 * Builds the decorative geometry for a building GameObject. DecorateBuilding creates one child
 * group, runs a fixed series of shared shell, identity, grounds and faction helpers, and then adds
 * a set of primitive parts chosen by building type. Finally it applies materials, adds a name
 * plaque and attaches two animator components. Almost every offset and size is a fraction of
 * root.transform.localScale, so one layout fits buildings of different footprints. Doors, windows,
 * banners and porches sit at negative z, which makes that side the front face. The team and
 * FactionController's current faction choose banner colours and the faction layout passed to the
 * V5 helpers. Farm, Wall and Gate return early, so they never reach the material, plaque and
 * animator calls at the end.
 */
using UnityEngine;

namespace RtsPrototype
{
    public static partial class RtsVisualFactory
    {
        /// <summary>
        /// Takes the root's current localScale as the building's footprint. Each part is created
        /// through CreatePart, CreateRoof, CreateBanner and the other helpers into one group, so
        /// the whole decoration stays under a single transform. factionColor is used only for Gate
        /// banners on the player team and for Stronghold or TownCenter corner towers.
        /// </summary>
        public static void DecorateBuilding(GameObject root, RtsBuildingType type, RtsTeam team, Color factionColor)
        {
            // Every part below is parented to this group. The same group is later passed to the
            // material, plaque and animator steps, so they all act on one shared set of parts.
            Transform group = CreateGroup(root, "Building Visual Details");
            // Read once and reused for every position and size. For example, a scale of (4, 3, 4)
            // puts the foundation at y = -1.44 with a size of 4.35 × 0.25 × 4.35.
            Vector3 scale = root.transform.localScale;
            // The Player team gets blue and every other team gets red. This colour feeds the
            // identity and architecture helpers and most banners, but Gate banners pick their own
            // colour further down.
            Color bannerColor = team == RtsTeam.Player ? new Color(0.12f, 0.45f, 0.9f) : new Color(0.75f, 0.08f, 0.05f);
            // The foundation reaches 0.35 beyond the footprint on x and z and sits just below the
            // body, at -0.48 of the height.
            CreatePart(group, PrimitiveType.Cube, "Foundation", new Vector3(0f, -scale.y * 0.48f, 0f), new Vector3(scale.x + 0.35f, 0.25f, scale.z + 0.35f), Stone);
            // These four helpers run for every building type, and always in this order, before any
            // type-specific branch. Parts they add can therefore be overlapped by the parts
            // created later.
            CreateThreeKingdomsBuildingShellV6(group, type, scale, team);
            AddArchitecturalIdentityV7(group, type, scale, team);
            AddBuildingGroundsV8(group, type, scale, team);
            AddMilitaryCampClusterV10(group, type, scale, team);
            // Farms, walls and gates have no columned entrance, so the step, the two posts and the
            // beam are built only for the other types.
            if (type != RtsBuildingType.Farm && type != RtsBuildingType.Wall && type != RtsBuildingType.Gate)
            {
                // The step width is capped at 3.4. With scale.x = 8 the raw width of 4.96 becomes
                // 3.4, while scale.x = 4 gives 2.48 unchanged.
                CreatePart(group, PrimitiveType.Cube, "Stone Step", new Vector3(0f, -scale.y * 0.42f, -scale.z * 0.6f), new Vector3(Mathf.Min(scale.x * 0.62f, 3.4f), 0.18f, 0.85f), new Color(0.46f, 0.43f, 0.37f));
                // The posts are mirrored at ±0.38·scale.x. With scale.x = 5 they stand at ±1.9,
                // and the beam's width of 0.86·scale.x = 4.3 spans the 3.8 gap between them.
                float postSpacing = scale.x * 0.38f;
                CreatePart(group, PrimitiveType.Cylinder, "Front Post L", new Vector3(-postSpacing, -0.03f, -scale.z * 0.47f), new Vector3(0.18f, scale.y * 0.48f, 0.18f), Wood);
                CreatePart(group, PrimitiveType.Cylinder, "Front Post R", new Vector3(postSpacing, -0.03f, -scale.z * 0.47f), new Vector3(0.18f, scale.y * 0.48f, 0.18f), Wood);
                CreatePart(group, PrimitiveType.Cube, "Front Beam", new Vector3(0f, scale.y * 0.37f, -scale.z * 0.47f), new Vector3(scale.x * 0.86f, 0.18f, 0.2f), Wood);
            }

            // The identity props and V4 architecture receive bannerColor, not factionColor, so
            // their tint follows only the team.
            AddBuildingIdentityProps(group, type, scale, bannerColor);
            AddBuildingArchitectureV4(group, type, scale, bannerColor);
            // Gate is not excluded here, so player gates get the faction accent while farms and
            // walls do not. With no FactionController instance, the accent falls back to Shu.
            if (team == RtsTeam.Player && type != RtsBuildingType.Farm && type != RtsBuildingType.Wall)
            {
                AddFactionArchitectureAccent(group, scale, FactionController.Instance != null ? FactionController.Instance.CurrentFaction : RtsFaction.Shu);
            }

            // Unlike the accent above, the fallback here is None. Non-player buildings, and player
            // buildings with no controller, therefore get the neutral layout in the V5 helpers and
            // in the material calls at the end.
            RtsFaction factionLayout = team == RtsTeam.Player && FactionController.Instance != null
                ? FactionController.Instance.CurrentFaction
                : RtsFaction.None;
            AddFactionArchitectureV5(group, type, scale, factionLayout);
            AddBuildingArchitectureV7(group, type, scale, bannerColor);
            AddFortificationArchitectureV8(group, type, scale, bannerColor);

            // A farm gets five crop rows at x = -1.36, -0.68, 0, 0.68 and 1.36. Their sizes are
            // fixed rather than scaled, so a farm plot wider or deeper than about 3.4 shows bare
            // edges.
            if (type == RtsBuildingType.Farm)
            {
                for (int i = -2; i <= 2; i++)
                {
                    CreatePart(group, PrimitiveType.Cube, "Crop Row", new Vector3(i * 0.68f, 0.32f, 0f), new Vector3(0.3f, 0.28f, 3.4f), new Color(0.45f, 0.58f, 0.12f));
                }

                // Returning here skips the door, windows and banners and the closing material,
                // plaque and animator calls.
                return;
            }
            else if (type == RtsBuildingType.Wall)
            {
                // The wall body is built in three layers: an earth core slightly smaller than the
                // footprint, a wider stone footing at the bottom, and a walkway on top that
                // overhangs most on z.
                CreatePart(group, PrimitiveType.Cube, "Rammed Earth Core", new Vector3(0f, -0.1f, 0f), new Vector3(scale.x * 0.96f, scale.y * 0.8f, scale.z * 0.92f), new Color(0.47f, 0.4f, 0.3f));
                CreatePart(group, PrimitiveType.Cube, "Stone Footing", new Vector3(0f, -scale.y * 0.43f, 0f), new Vector3(scale.x + 0.22f, 0.32f, scale.z + 0.28f), new Color(0.39f, 0.39f, 0.37f));
                CreatePart(group, PrimitiveType.Cube, "Wall Walk", new Vector3(0f, scale.y * 0.39f, 0f), new Vector3(scale.x + 0.16f, 0.16f, scale.z + 0.48f), new Color(0.34f, 0.3f, 0.24f));
                // Five merlon pairs are spaced at i·0.2·scale.x. With scale.x = 10 they sit at x =
                // -4, -2, 0, 2 and 4, each 1.2 wide, on both the front and back faces at
                // ±0.46·scale.z.
                for (int i = -2; i <= 2; i++)
                {
                    float x = i * scale.x * 0.2f;
                    CreatePart(group, PrimitiveType.Cube, "Front Crenel", new Vector3(x, scale.y * 0.56f, -scale.z * 0.46f), new Vector3(scale.x * 0.12f, 0.48f, 0.3f), Stone);
                    CreatePart(group, PrimitiveType.Cube, "Back Crenel", new Vector3(x, scale.y * 0.56f, scale.z * 0.46f), new Vector3(scale.x * 0.12f, 0.48f, 0.3f), Stone);
                }

                // The cauldron and its flame stick out past the front face, at -0.62·scale.z,
                // above the walkway height.
                CreatePart(group, PrimitiveType.Cylinder, "Hot Oil Cauldron", new Vector3(0f, scale.y * 0.47f, -scale.z * 0.62f), new Vector3(0.34f, 0.24f, 0.34f), new Color(0.18f, 0.15f, 0.12f));
                CreatePart(group, PrimitiveType.Sphere, "Oil Fire", new Vector3(0f, scale.y * 0.68f, -scale.z * 0.62f), new Vector3(0.22f, 0.3f, 0.22f), new Color(1f, 0.35f, 0.05f));
                return;
            }
            else if (type == RtsBuildingType.Gate)
            {
                // The two towers take the full height and depth, each 0.24 of the width and
                // centred at ±0.36·scale.x. This leaves the middle of the gate open for the
                // gatehouse and doors.
                CreatePart(group, PrimitiveType.Cube, "Gate Tower Left", new Vector3(-scale.x * 0.36f, 0, 0), new Vector3(scale.x * 0.24f, scale.y, scale.z), new Color(0.43f, 0.41f, 0.37f));
                CreatePart(group, PrimitiveType.Cube, "Gate Tower Right", new Vector3(scale.x * 0.36f, 0, 0), new Vector3(scale.x * 0.24f, scale.y, scale.z), new Color(0.43f, 0.41f, 0.37f));
                CreatePart(group, PrimitiveType.Cube, "Gatehouse", new Vector3(0, scale.y * 0.34f, 0), new Vector3(scale.x * 0.88f, scale.y * 0.3f, scale.z * 0.88f), new Color(0.56f, 0.47f, 0.34f));
                // The gate roof is given an explicit size instead of the raw scale, so it sits a
                // little inside the footprint on x and z.
                CreateRoof(group, new Vector3(scale.x * 0.92f, scale.y * 0.72f, scale.z * 0.9f), new Color(0.34f, 0.095f, 0.055f));
                // The two door leaves meet at the centre: each is 0.23·scale.x wide and centred at
                // ±0.13·scale.x, so they slightly overlap the middle line.
                CreatePart(group, PrimitiveType.Cube, "Timber Gate L", new Vector3(-scale.x * 0.13f, -scale.y * 0.12f, -scale.z * 0.48f), new Vector3(scale.x * 0.23f, scale.y * 0.52f, 0.2f), new Color(0.23f, 0.105f, 0.04f));
                CreatePart(group, PrimitiveType.Cube, "Timber Gate R", new Vector3(scale.x * 0.13f, -scale.y * 0.12f, -scale.z * 0.48f), new Vector3(scale.x * 0.23f, scale.y * 0.52f, 0.2f), new Color(0.23f, 0.105f, 0.04f));
                CreatePart(group, PrimitiveType.Cube, "Gate Beam", new Vector3(0, scale.y * 0.28f, -scale.z * 0.51f), new Vector3(scale.x * 0.58f, 0.25f, 0.18f), Wood);
                // Player gates show the faction colour passed in, and any other team gets a dark
                // red that differs from bannerColor.
                Color banner = team == RtsTeam.Player ? factionColor : new Color(0.55f, 0.08f, 0.055f);
                CreateBanner(group, new Vector3(-scale.x * 0.3f, scale.y * 0.44f, -scale.z * 0.5f), banner);
                CreateBanner(group, new Vector3(scale.x * 0.3f, scale.y * 0.44f, -scale.z * 0.5f), banner);
                CreatePart(group, PrimitiveType.Cylinder, "Gate Fire Basket L", new Vector3(-scale.x * 0.25f, scale.y * 0.56f, -scale.z * 0.56f), new Vector3(0.25f, 0.18f, 0.25f), new Color(0.22f, 0.16f, 0.1f));
                CreatePart(group, PrimitiveType.Cylinder, "Gate Fire Basket R", new Vector3(scale.x * 0.25f, scale.y * 0.56f, -scale.z * 0.56f), new Vector3(0.25f, 0.18f, 0.25f), new Color(0.22f, 0.16f, 0.1f));
                // Gate also returns early, so no closing material, plaque or animator step runs
                // for it.
                return;
            }
            else
            {
                // The door width is min(1.4, 0.32·scale.x). With scale.x = 3 this gives 0.96, and
                // with scale.x = 6 it is capped at 1.4.
                CreateDoor(group, new Vector3(0, -scale.y * 0.12f, -scale.z * 0.51f), Mathf.Min(1.4f, scale.x * 0.32f), scale.y * 0.58f);
                // The two windows are mirrored at ±0.26·scale.x, slightly proud of the front face,
                // which lies at -0.5·scale.z.
                CreatePart(group, PrimitiveType.Cube, "Warm Window", new Vector3(scale.x * 0.26f, 0, -scale.z * 0.525f), new Vector3(0.48f, 0.55f, 0.12f), new Color(0.75f, 0.46f, 0.12f));
                CreatePart(group, PrimitiveType.Cube, "Warm Window", new Vector3(-scale.x * 0.26f, 0, -scale.z * 0.525f), new Vector3(0.48f, 0.55f, 0.12f), new Color(0.75f, 0.46f, 0.12f));
                CreateBanner(group, new Vector3(scale.x * 0.34f, scale.y * 0.32f, -scale.z * 0.53f), bannerColor);
                CreateBanner(group, new Vector3(-scale.x * 0.34f, scale.y * 0.32f, -scale.z * 0.53f), bannerColor);

                // Each type branch below adds its own roof and props on top of the shared door,
                // windows and banners. Only SiegeWorkshop never calls CreateRoof.
                if (type == RtsBuildingType.WatchTower)
                {
                    CreatePart(group, PrimitiveType.Cube, "Tower Stone Base", new Vector3(0f, -scale.y * 0.24f, 0f), new Vector3(scale.x * 0.82f, scale.y * 0.55f, scale.z * 0.82f), new Color(0.43f, 0.42f, 0.39f));
                    // The watch tower's battlements and roof use about 0.92 and 0.84 of the
                    // footprint, so they sit on the narrower stone base rather than the full body.
                    CreateBattlements(group, scale.x * 0.92f, scale.y * 0.49f, scale.z * 0.92f, Stone);
                    CreateRoof(group, new Vector3(scale.x * 0.84f, scale.y * 0.72f, scale.z * 0.84f), new Color(0.32f, 0.09f, 0.055f));
                    CreatePart(group, PrimitiveType.Cylinder, "Beacon Bowl", new Vector3(0f, scale.y * 0.76f, 0f), new Vector3(0.36f, 0.15f, 0.36f), new Color(0.24f, 0.19f, 0.12f));
                    CreatePart(group, PrimitiveType.Sphere, "Beacon Fire", new Vector3(0f, scale.y * 0.91f, 0f), new Vector3(0.34f, 0.52f, 0.34f), new Color(1f, 0.43f, 0.055f));
                    CreatePart(group, PrimitiveType.Cube, "Arrow Slit", new Vector3(0f, 0.02f, -scale.z * 0.52f), new Vector3(0.13f, 0.52f, 0.08f), new Color(0.1f, 0.08f, 0.06f));
                }
                else if (type == RtsBuildingType.Stronghold || type == RtsBuildingType.TownCenter)
                {
                    // Stronghold and TownCenter share one branch: a default-coloured roof,
                    // battlements at the full footprint, and corner towers tinted with
                    // factionColor.
                    CreateRoof(group, scale, Roof);
                    CreateBattlements(group, scale.x, scale.y * 0.52f, scale.z, Stone);
                    CreateCornerTowers(group, scale, factionColor);
                }
                else if (type == RtsBuildingType.House)
                {
                    CreateRoof(group, scale, new Color(0.31f, 0.13f, 0.075f));
                    // The porch, jar and lattice window all sit on the front side, between -0.55
                    // and -0.67 of the depth.
                    CreatePart(group, PrimitiveType.Cube, "House Porch", new Vector3(0f, -0.38f, -scale.z * 0.65f), new Vector3(scale.x * 0.68f, 0.18f, 0.72f), new Color(0.34f, 0.21f, 0.11f));
                    CreatePart(group, PrimitiveType.Cylinder, "Water Jar", new Vector3(scale.x * 0.33f, -0.35f, -scale.z * 0.67f), new Vector3(0.26f, 0.34f, 0.26f), new Color(0.37f, 0.29f, 0.2f));
                    CreatePart(group, PrimitiveType.Cube, "Lattice Window", new Vector3(-scale.x * 0.27f, 0.03f, -scale.z * 0.55f), new Vector3(0.55f, 0.62f, 0.12f), new Color(0.55f, 0.37f, 0.18f));
                }
                else if (type == RtsBuildingType.Barracks)
                {
                    CreateRoof(group, scale, new Color(0.37f, 0.105f, 0.065f));
                    CreatePart(group, PrimitiveType.Cube, "Drill Yard", new Vector3(0f, -0.43f, -scale.z * 0.78f), new Vector3(scale.x * 0.86f, 0.08f, 1.35f), new Color(0.38f, 0.3f, 0.21f));
                    // The three spears stand at fixed x positions of -0.38, 0 and 0.38, whatever
                    // the building width.
                    for (int i = -1; i <= 1; i++)
                    {
                        CreatePart(group, PrimitiveType.Cylinder, "Weapon Rack Spear", new Vector3(i * 0.38f, -0.05f, -scale.z * 0.82f), new Vector3(0.045f, 0.82f, 0.045f), Metal);
                    }

                    CreateBanner(group, new Vector3(scale.x * 0.43f, scale.y * 0.18f, -scale.z * 0.48f), bannerColor);
                }
                else if (type == RtsBuildingType.Stable)
                {
                    CreateRoof(group, scale, new Color(0.27f, 0.15f, 0.075f));
                    CreatePart(group, PrimitiveType.Cube, "Stable Fence L", new Vector3(-scale.x * 0.38f, -0.3f, -scale.z * 0.73f), new Vector3(0.12f, 0.62f, 1.4f), Wood);
                    CreatePart(group, PrimitiveType.Cube, "Stable Fence R", new Vector3(scale.x * 0.38f, -0.3f, -scale.z * 0.73f), new Vector3(0.12f, 0.62f, 1.4f), Wood);
                    CreatePart(group, PrimitiveType.Cube, "Hay Bale", new Vector3(scale.x * 0.28f, -0.43f, -scale.z * 0.76f), new Vector3(0.72f, 0.48f, 0.72f), new Color(0.66f, 0.49f, 0.18f));
                    CreatePart(group, PrimitiveType.Cylinder, "Tether Post", new Vector3(-scale.x * 0.25f, -0.18f, -scale.z * 0.82f), new Vector3(0.1f, 0.55f, 0.1f), Wood);
                }
                else if (type == RtsBuildingType.Market)
                {
                    CreateRoof(group, scale, new Color(0.32f, 0.16f, 0.075f));
                    CreatePart(group, PrimitiveType.Cube, "Market Canopy", new Vector3(0f, 0.18f, -scale.z * 0.68f), new Vector3(scale.x * 0.82f, 0.13f, 1.05f), new Color(0.52f, 0.16f, 0.075f));
                    for (int i = -2; i <= 2; i++)
                    {
                        // The colour depends on i % 2. In C#, -1 % 2 is -1, so i = -2, 0 and 2 get
                        // amber while -1 and 1 get green.
                        CreatePart(group, PrimitiveType.Sphere, "Market Basket", new Vector3(i * 0.48f, -0.42f, -scale.z * 0.82f), new Vector3(0.34f, 0.24f, 0.34f), i % 2 == 0 ? new Color(0.72f, 0.5f, 0.14f) : new Color(0.38f, 0.48f, 0.16f));
                    }

                    CreatePart(group, PrimitiveType.Cube, "Merchant Counter", new Vector3(0f, -0.24f, -scale.z * 0.72f), new Vector3(scale.x * 0.62f, 0.52f, 0.42f), new Color(0.34f, 0.18f, 0.08f));
                }
                else if (type == RtsBuildingType.HouseholdOffice)
                {
                    CreateRoof(group, scale, new Color(0.34f, 0.12f, 0.065f));
                    CreatePart(group, PrimitiveType.Cube, "Office Porch", new Vector3(0f, -0.34f, -scale.z * 0.67f), new Vector3(scale.x * 0.72f, 0.18f, 0.82f), new Color(0.38f, 0.24f, 0.12f));
                    CreatePart(group, PrimitiveType.Cube, "Office Front Screen", new Vector3(0f, 0.08f, -scale.z * 0.55f), new Vector3(scale.x * 0.54f, 0.88f, 0.1f), new Color(0.56f, 0.42f, 0.22f));
                }
                else if (type == RtsBuildingType.Armory)
                {
                    CreateRoof(group, scale, new Color(0.25f, 0.08f, 0.045f));
                    CreatePart(group, PrimitiveType.Cube, "Armory Stone Plinth", new Vector3(0f, -0.39f, -scale.z * 0.68f), new Vector3(scale.x * 0.82f, 0.22f, 0.9f), new Color(0.41f, 0.39f, 0.35f));
                    CreatePart(group, PrimitiveType.Cube, "Armory Heavy Door", new Vector3(0f, -0.02f, -scale.z * 0.56f), new Vector3(1.1f, 1.35f, 0.12f), new Color(0.24f, 0.1f, 0.04f));
                }
                else if (type == RtsBuildingType.Blacksmith)
                {
                    CreateRoof(group, scale, Metal);
                    CreatePart(group, PrimitiveType.Cube, "Chimney", new Vector3(scale.x * 0.28f, scale.y * 0.72f, 0), new Vector3(0.7f, 1.7f, 0.7f), Stone);
                    CreatePart(group, PrimitiveType.Cube, "Anvil", new Vector3(-1f, -0.55f, -scale.z * 0.68f), new Vector3(0.9f, 0.35f, 0.45f), Metal);
                }
                else if (type == RtsBuildingType.SiegeWorkshop)
                {
                    CreatePart(group, PrimitiveType.Cube, "Battering Ram Beam", new Vector3(0f, -0.25f, -scale.z * 0.78f), new Vector3(2.8f, 0.28f, 0.28f), new Color(0.3f, 0.15f, 0.055f));
                    // Stepping by 2 gives only i = -1 and 1, so two wheels sit at x = ±1. The 90°
                    // z rotation lays each cylinder on its side like a wheel.
                    for (int i = -1; i <= 1; i += 2)
                    {
                        CreatePart(group, PrimitiveType.Cylinder, "Ram Wheel", new Vector3(i * 1f, -0.42f, -scale.z * 0.78f), new Vector3(0.42f, 0.1f, 0.42f), Wood).transform.localRotation = Quaternion.Euler(0, 0, 90f);
                    }

                    // The ladder is tilted 18° about z so it leans rather than standing upright.
                    CreatePart(group, PrimitiveType.Cube, "Siege Ladder", new Vector3(scale.x * 0.36f, 0.2f, -scale.z * 0.72f), new Vector3(0.58f, 2.15f, 0.12f), Wood).transform.localRotation = Quaternion.Euler(0, 0, -18f);
                    CreatePart(group, PrimitiveType.Sphere, "Stone Shot Pile", new Vector3(-scale.x * 0.34f, -0.3f, -scale.z * 0.72f), new Vector3(0.65f, 0.42f, 0.65f), new Color(0.34f, 0.33f, 0.31f));
                }
                else if (type == RtsBuildingType.RecruitmentHall)
                {
                    // These two colours are reused for the roof and the left banner, and for the
                    // right banner, so the hall's two banners differ.
                    Color cinnabar = new Color(0.52f, 0.10f, 0.065f);
                    Color teal = new Color(0.10f, 0.30f, 0.23f);
                    CreateRoof(group, scale, cinnabar);
                    // The lower eave is 1.05 wider than the footprint on both x and z, giving an
                    // overhang below the roof.
                    CreatePart(group, PrimitiveType.Cube, "Lower Eave",
                        new Vector3(0f, scale.y * 0.48f, 0f),
                        new Vector3(scale.x + 1.05f, 0.14f, scale.z + 1.05f),
                        new Color(0.25f, 0.075f, 0.045f));
                    CreatePart(group, PrimitiveType.Cube, "Reception Deck",
                        new Vector3(0f, -0.38f, -scale.z * 0.68f),
                        new Vector3(scale.x * 0.78f, 0.48f, 1.05f), Wood);
                    // Five posts are spread at i·0.17·scale.x. With scale.x = 6 they sit at about
                    // -2.04, -1.02, 0, 1.02 and 2.04.
                    for (int i = -2; i <= 2; i++)
                    {
                        CreatePart(group, PrimitiveType.Cylinder, "Courtyard Post",
                            new Vector3(i * scale.x * 0.17f, -0.05f, -scale.z * 0.64f),
                            new Vector3(0.13f, scale.y * 0.42f, 0.13f), new Color(0.38f, 0.10f, 0.055f));
                    }
                    CreatePart(group, PrimitiveType.Cube, "Hall Sign",
                        new Vector3(0f, scale.y * 0.46f, -scale.z * 0.59f),
                        new Vector3(2.25f, 0.5f, 0.16f), new Color(0.17f, 0.10f, 0.045f));
                    CreatePart(group, PrimitiveType.Cube, "Scholar Table",
                        new Vector3(0f, -0.18f, -scale.z * 0.88f),
                        new Vector3(1.7f, 0.12f, 0.65f), new Color(0.31f, 0.16f, 0.07f));
                    CreatePart(group, PrimitiveType.Cylinder, "Incense Burner",
                        new Vector3(0f, 0.02f, -scale.z * 0.92f), new Vector3(0.28f, 0.28f, 0.28f),
                        new Color(0.25f, 0.28f, 0.25f));
                    CreateBanner(group, new Vector3(-scale.x * 0.46f, scale.y * 0.24f, -scale.z*0.38f), cinnabar);
                    CreateBanner(group, new Vector3(scale.x * 0.46f, scale.y * 0.24f, -scale.z*0.38f), teal);
                }
                else if (type == RtsBuildingType.Temple)
                {
                    CreateRoof(group, scale, new Color(0.7f, 0.7f, 0.78f));
                    // The spire's size is fixed and only its height offset scales, so on short
                    // buildings it sits closer to the roof.
                    CreatePart(group, PrimitiveType.Cylinder, "Sanctuary Spire", new Vector3(0, scale.y * 0.75f, 0), new Vector3(0.48f, 1.4f, 0.48f), new Color(0.9f, 0.82f, 0.35f));
                }
                else if (type == RtsBuildingType.Wonder)
                {
                    CreateRoof(group, scale, new Color(0.82f, 0.68f, 0.24f));
                    CreatePart(group, PrimitiveType.Cylinder, "Wonder Spire", new Vector3(0, scale.y * 0.7f, 0), new Vector3(0.8f, 3f, 0.8f), new Color(1f, 0.78f, 0.18f));
                    // Wonder reuses the corner towers with a fixed gold tint instead of the
                    // faction colour.
                    CreateCornerTowers(group, scale, new Color(0.72f, 0.62f, 0.3f));
                }
                else if (type == RtsBuildingType.Granary)
                {
                    CreateRoof(group, scale, new Color(0.55f, 0.32f, 0.1f));
                    for (int i = -2; i <= 2; i++)
                    {
                        // The jars sit at fixed x steps of 0.45, from -0.9 to 0.9, in front of the
                        // body.
                        CreatePart(group, PrimitiveType.Cylinder, "Grain Jar", new Vector3(i * 0.45f, -0.38f, -scale.z * 0.7f), new Vector3(0.28f, 0.42f, 0.28f), new Color(0.52f, 0.34f, 0.19f));
                    }

                    CreatePart(group, PrimitiveType.Cube, "Raised Granary Floor", new Vector3(0, -0.33f, 0), new Vector3(scale.x * 0.8f, 0.18f, scale.z * 0.76f), Wood);
                }
                else if (type == RtsBuildingType.LumberCamp)
                {
                    CreateRoof(group, scale, new Color(0.2f, 0.25f, 0.1f));
                    for (int i = -2; i <= 2; i++)
                    {
                        // The 90° x rotation lays each log flat along z instead of standing it
                        // upright.
                        CreatePart(group, PrimitiveType.Cylinder, "Timber Log", new Vector3(i * 0.32f, -0.42f, -scale.z * 0.74f), new Vector3(0.16f, 0.72f, 0.16f), new Color(0.31f, 0.17f, 0.07f)).transform.localRotation = Quaternion.Euler(90f, 0, 0);
                    }

                    CreatePart(group, PrimitiveType.Cube, "Saw Bench", new Vector3(scale.x * 0.25f, -0.35f, -scale.z * 0.72f), new Vector3(0.75f, 0.18f, 0.55f), Wood);
                }
                else if (type == RtsBuildingType.MiningCamp)
                {
                    CreateRoof(group, scale, new Color(0.31f, 0.28f, 0.24f));
                    // Six sacks run in x from -1 to 0.9 in steps of 0.38. The odd-indexed ones sit
                    // 0.25 further back and use the gold colour, giving a staggered, two-tone row.
                    for (int i = 0; i < 6; i++)
                    {
                        CreatePart(group, PrimitiveType.Cube, "Ore Sack", new Vector3(-1f + i * 0.38f, -0.43f, -scale.z * 0.74f + (i % 2) * 0.25f), new Vector3(0.3f, 0.3f, 0.3f), i % 2 == 0 ? new Color(0.47f, 0.43f, 0.35f) : new Color(0.62f, 0.48f, 0.16f));
                    }

                    CreatePart(group, PrimitiveType.Cube, "Mine Timber Brace", new Vector3(0, 0.18f, -scale.z*0.56f), new Vector3(scale.x * 0.65f, 0.18f, 0.18f), Wood);
                }
                else
                {
                    // Any type without its own branch gets only the default roof on top of the
                    // shared door, windows and banners.
                    CreateRoof(group, scale, Roof);
                }
            }
            // The core material goes on root itself, while the next call styles the child parts in
            // group. Both use the same factionLayout worked out above.
            ApplyBuildingCoreMaterialV5(root, type, factionLayout);
            ApplyBuildingMaterialsV5(group, type, factionLayout);
            AddBuildingNamePlaqueV5(group, type, scale);
            // The two animators are added to the group only after every part has been created, and
            // each is initialised with that group. The life animator also receives the building
            // type.
            group.gameObject.AddComponent<RtsBuildingVisualAnimator>().Initialize(group);
            group.gameObject.AddComponent<RtsBuildingLifeAnimator>().Initialize(group, type);
        }
    }
}

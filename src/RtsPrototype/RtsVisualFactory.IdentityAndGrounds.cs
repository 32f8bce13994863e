/*
 * Adds the decorative primitive parts that make each building type recognisable, on top of a
 * building already under the given group transform. AddArchitecturalIdentityV7 adds built
 * structures such as annexes, gate columns and shell roofs. AddBuildingGroundsV8 adds flat yards,
 * paths and small props at ground level in front of the building, and uses CreateLowFenceV8 for
 * railings. Both methods pick a faction palette the same way: the player's current faction from
 * the FactionController singleton, and HanCourt in every other case. Every position and scale is
 * either a fraction of the building's size or a fixed offset, and negative z is treated as the
 * building's front.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace RtsPrototype
{
    public static partial class RtsVisualFactory
    {
        /// <summary>
        /// Picks faction colours first, then runs one branch per building type. Each branch places
        /// parts relative to size, so larger footprints spread their annexes further apart. Types
        /// with no branch below, such as WatchTower and Wonder, get no identity parts and the
        /// method adds nothing for them.
        /// </summary>
        static void AddArchitecturalIdentityV7(Transform group, RtsBuildingType type, Vector3 size, RtsTeam team)
        {
            // Farm, Wall, Gate and RecruitmentHall return before any colour lookup, so they never
            // receive V7 parts.
            if (type == RtsBuildingType.Farm || type == RtsBuildingType.Wall || type == RtsBuildingType.Gate ||
                type == RtsBuildingType.RecruitmentHall)
            {
                return;
            }

            // Only player buildings follow the chosen faction. Enemy teams, and the player when
            // FactionController.Instance is null, both fall back to the HanCourt palette.
            var faction = team == RtsTeam.Player && FactionController.Instance != null ? FactionController.Instance.CurrentFaction : RtsFaction.HanCourt;
            // Secondary is the banner and awning colour. Wu, Shu and Wei each have their own
            // value, and HanCourt or any other faction takes the final red.
            var secondary = faction == RtsFaction.Wu ? new Color(0.46f, 0.1f, 0.055f) : faction == RtsFaction.Shu ? new Color(0.18f, 0.4f, 0.2f) :
                            faction == RtsFaction.Wei ? new Color(0.2f, 0.27f, 0.36f) : new Color(0.54f, 0.12f, 0.06f);
            // Wood has only three cases: Shu gets the same default brown as HanCourt, while Wu and
            // Wei have their own tones.
            var wood = faction == RtsFaction.Wu ? new Color(0.42f, 0.1f, 0.05f) : faction == RtsFaction.Wei ? new Color(0.15f, 0.14f, 0.13f) : new Color(0.34f, 0.17f, 0.065f);
            // The roof tint is passed to every CreateShellRoofV6 call below, so all added roofs
            // share one faction colour.
            var roofColor = faction == RtsFaction.Wu ? new Color(0.1f, 0.3f, 0.32f) : faction == RtsFaction.Shu ? new Color(0.18f, 0.34f, 0.18f) :
                            faction == RtsFaction.Wei ? new Color(0.23f, 0.26f, 0.3f) : new Color(0.38f, 0.09f, 0.05f);
            if (type == RtsBuildingType.TownCenter)
            {
                // The slab sits 48% of the height below the origin and just past the front face.
                // For size (4, 2, 4) it lands at (0, -0.96, -4.08) with scale (2.56, 0.055, 2.4).
                CreatePart(group, PrimitiveType.Cube, "V7 Court Axis", new Vector3(0, -size.y * 0.48f, -size.z * 1.02f), new Vector3(size.x * 0.64f, 0.055f, 2.4f), new Color(0.48f, 0.42f, 0.33f));
                // The side loop runs only for -1 and +1, giving a mirrored left/right pair. The
                // same pattern repeats in the later branches.
                for (var side = -1; side <= 1; side += 2)
                {
                    CreatePart(group, PrimitiveType.Cylinder, "V7 Palace Gate Column", new Vector3(side * size.x * 0.25f, 0.1f, -size.z * 0.98f), new Vector3(0.13f, size.y * 0.34f, 0.13f), wood);
                    CreateBanner(group, new Vector3(side * size.x * 0.42f, 0.65f, -size.z * 0.86f), secondary);
                }
                // The gate roof spans 0.54 of the width, enough to cover both columns at ±0.25 of
                // the width, which sit at the same z.
                CreateShellRoofV6(group, "V7 Palace Front Gate", new Vector3(0, size.y * 0.22f, -size.z * 0.98f), new Vector3(size.x * 0.54f, 0.11f, 0.64f), roofColor);
            }
            else if (type == RtsBuildingType.Barracks)
            {
                for (var side = -1; side <= 1; side += 2)
                {
                    CreatePart(group, PrimitiveType.Cube, "V7 Barracks Weapon Hall", new Vector3(side * size.x * 0.39f, -0.16f, -size.z * 0.82f), new Vector3(size.x * 0.21f, 0.46f, 0.72f), new Color(0.47f, 0.37f, 0.25f));
                    CreateShellRoofV6(group, "V7 Barracks Weapon Roof", new Vector3(side * size.x * 0.39f, 0.11f, -size.z * 0.82f), new Vector3(size.x * 0.30f, 0.10f, 0.84f), roofColor);
                }
                // Five spears at i = -2..2 are spaced 0.31 apart, covering x from -0.62 to 0.62
                // whatever the building's width.
                for (var i = -2; i <= 2; i++)
                {
                    CreatePart(group, PrimitiveType.Cylinder, "V7 Parade Spear", new Vector3(i * 0.31f, 0.22f, -size.z * 1.02f), new Vector3(0.03f, 0.76f, 0.03f), new Color(0.33f, 0.25f, 0.16f));
                }
            }
            else if (type == RtsBuildingType.Stable)
            {
                for (var side = -1; side <= 1; side += 2)
                {
                    CreatePart(group, PrimitiveType.Cube, "V7 Stable Long Shed", new Vector3(side * size.x * 0.38f, -0.21f, -size.z * 0.76f), new Vector3(size.x * 0.24f, 0.40f, 1.02f), new Color(0.46f, 0.32f, 0.17f));
                    CreateShellRoofV6(group, "V7 Stable Long Roof", new Vector3(side * size.x * 0.38f, 0.04f, -size.z * 0.76f), new Vector3(size.x * 0.34f, 0.09f, 1.18f), roofColor);
                }
                // The trough uses a fixed 1.55 width and sits centred between the two sheds,
                // slightly in front of them at 1.04 of the depth.
                CreatePart(group, PrimitiveType.Cube, "V7 Stable Trough", new Vector3(0, -0.36f, -size.z * 1.04f), new Vector3(1.55f, 0.28f, 0.42f), wood);
            }
            else if (type == RtsBuildingType.Market)
            {
                for (var side = -1; side <= 1; side += 2)
                {
                    CreatePart(group, PrimitiveType.Cube, "V7 Market Arcade", new Vector3(side * size.x * 0.40f, -0.20f, -size.z * 0.78f), new Vector3(size.x * 0.22f, 0.42f, 0.92f), new Color(0.56f, 0.42f, 0.24f));
                    CreateShellRoofV6(group, "V7 Market Arcade Roof", new Vector3(side * size.x * 0.40f, 0.05f, -size.z * 0.78f), new Vector3(size.x * 0.31f, 0.09f, 1.04f), roofColor);
                    CreatePart(group, PrimitiveType.Cube, "V7 Market Awning", new Vector3(side * size.x * 0.40f, -0.02f, -size.z * 1.02f), new Vector3(size.x * 0.22f, 0.08f, 0.55f), secondary);
                }
            }
            else if (type == RtsBuildingType.Blacksmith)
            {
                // The chimney is the one identity part placed on the building body (z 0.20), not
                // in front of it, and only on the +x side. This keeps the forge asymmetric
                // together with the shed on -x.
                CreatePart(group, PrimitiveType.Cube, "V7 Forge Chimney", new Vector3(size.x * 0.27f, size.y * 0.30f, 0.20f), new Vector3(0.42f, 1.05f, 0.42f), new Color(0.31f, 0.28f, 0.25f));
                CreatePart(group, PrimitiveType.Cube, "V7 Forge Shed", new Vector3(-size.x * 0.38f, -0.18f, -size.z * 0.73f), new Vector3(size.x * 0.25f, 0.44f, 0.88f), new Color(0.43f, 0.31f, 0.20f));
                CreateShellRoofV6(group, "V7 Forge Shed Roof", new Vector3(-size.x * 0.38f, 0.08f, -size.z * 0.73f), new Vector3(size.x * 0.34f, 0.10f, 1.02f), roofColor);
            }
            else if (type == RtsBuildingType.Granary)
            {
                for (var side = -1; side <= 1; side += 2)
                {
                    // Each silo has its own fixed-size 0.9 roof centred above it; neither the silo
                    // nor the roof scales with the footprint.
                    CreatePart(group, PrimitiveType.Cylinder, "V7 Granary Silo", new Vector3(side * size.x * 0.27f, -0.14f, -size.z * 0.73f), new Vector3(0.46f, 0.72f, 0.46f), new Color(0.55f, 0.40f, 0.19f));
                    CreateShellRoofV6(group, "V7 Granary Silo Roof", new Vector3(side * size.x * 0.27f, 0.34f, -size.z * 0.73f), new Vector3(0.9f, 0.08f, 0.9f), roofColor);
                }
            }
            else if (type == RtsBuildingType.LumberCamp)
            {
                CreatePart(group, PrimitiveType.Cube, "V7 Lumber Drying Shed", new Vector3(size.x * 0.34f, -0.20f, -size.z * 0.76f), new Vector3(size.x * 0.26f, 0.40f, 1.0f), new Color(0.41f, 0.28f, 0.14f));
                CreateShellRoofV6(group, "V7 Lumber Shed Roof", new Vector3(size.x * 0.34f, 0.04f, -size.z * 0.76f), new Vector3(size.x * 0.34f, 0.09f, 1.12f), roofColor);
            }
            else if (type == RtsBuildingType.MiningCamp)
            {
                // The 1.55-wide beam is centred over the two posts at x ±0.68, so it overhangs
                // each post slightly.
                CreatePart(group, PrimitiveType.Cube, "V7 Mine Hoist Frame", new Vector3(0, 0.35f, -size.z * 0.84f), new Vector3(1.55f, 0.12f, 0.12f), wood);
                for (var side = -1; side <= 1; side += 2)
                {
                    CreatePart(group, PrimitiveType.Cylinder, "V7 Mine Hoist Post", new Vector3(side * 0.68f, -0.04f, -size.z * 0.84f), new Vector3(0.10f, 0.58f, 0.10f), wood);
                }
            }
            else if (type == RtsBuildingType.Temple)
            {
                // The Temple branch builds the same pattern as the town centre: a flat courtyard
                // slab at ground level plus a mirrored pair of roofed wings.
                CreatePart(group, PrimitiveType.Cube, "V7 Academy Courtyard", new Vector3(0, -size.y * 0.48f, -size.z * 0.95f), new Vector3(size.x * 0.74f, 0.05f, 2.0f), new Color(0.50f, 0.44f, 0.34f));
                for (var side = -1; side <= 1; side += 2)
                {
                    CreatePart(group, PrimitiveType.Cube, "V7 Academy Wing", new Vector3(side * size.x * 0.41f, -0.17f, -size.z * 0.72f), new Vector3(size.x * 0.22f, 0.46f, 0.92f), new Color(0.64f, 0.57f, 0.43f));
                    CreateShellRoofV6(group, "V7 Academy Wing Roof", new Vector3(side * size.x * 0.41f, 0.10f, -size.z * 0.72f), new Vector3(size.x * 0.31f, 0.10f, 1.05f), roofColor);
                }
            }
            else if (type == RtsBuildingType.SiegeWorkshop)
            {
                // The low bay is centred in front, and a crane frame is built above it from two
                // posts and a beam.
                CreatePart(group, PrimitiveType.Cube, "V7 Siege Assembly Bay", new Vector3(0, -0.25f, -size.z * 0.92f), new Vector3(size.x * 0.64f, 0.36f, 1.22f), new Color(0.42f, 0.30f, 0.18f));
                for (var side = -1; side <= 1; side += 2)
                {
                    CreatePart(group, PrimitiveType.Cylinder, "V7 Siege Crane Post", new Vector3(side * size.x * 0.31f, 0.22f, -size.z * 0.95f), new Vector3(0.10f, 0.72f, 0.10f), wood);
                }
                // The beam is 0.7 of the width and centred, so it reaches past the posts at ±0.31
                // of the width on both sides.
                CreatePart(group, PrimitiveType.Cube, "V7 Siege Crane Beam", new Vector3(0, 0.76f, -size.z * 0.95f), new Vector3(size.x * 0.7f, 0.11f, 0.11f), wood);
            }
            else if (type == RtsBuildingType.HouseholdOffice)
            {
                CreatePart(group, PrimitiveType.Cube, "V7 Registry Courtyard", new Vector3(0, -size.y * 0.48f, -size.z * 0.92f), new Vector3(size.x * 0.70f, 0.05f, 1.85f), new Color(0.49f, 0.42f, 0.31f));
                for (var side = -1; side <= 1; side += 2)
                {
                    CreatePart(group, PrimitiveType.Cube, "V7 Registry Annex", new Vector3(side * size.x * 0.40f, -0.18f, -size.z * 0.70f), new Vector3(size.x * 0.21f, 0.44f, 0.86f), new Color(0.62f, 0.54f, 0.39f));
                    CreateShellRoofV6(group, "V7 Registry Annex Roof", new Vector3(side * size.x * 0.40f, 0.08f, -size.z * 0.70f), new Vector3(size.x * 0.30f, 0.10f, 0.98f), roofColor);
                }
            }
            else if (type == RtsBuildingType.Armory)
            {
                for (var side = -1; side <= 1; side += 2)
                {
                    CreatePart(group, PrimitiveType.Cube, "V7 Armory Vault", new Vector3(side * size.x * 0.34f, -0.18f, -size.z * 0.74f), new Vector3(size.x * 0.22f, 0.45f, 0.88f), new Color(0.45f, 0.40f, 0.34f));
                    CreateShellRoofV6(group, "V7 Armory Vault Roof", new Vector3(side * size.x * 0.34f, 0.08f, -size.z * 0.74f), new Vector3(size.x * 0.31f, 0.09f, 1.02f), roofColor);
                }
            }
            else if (type == RtsBuildingType.House)
            {
                // The house gets a single side room on the +x side only, unlike the mirrored pairs
                // used for larger buildings.
                CreatePart(group, PrimitiveType.Cube, "V7 House Side Room", new Vector3(size.x * 0.34f, -0.21f, -size.z * 0.66f), new Vector3(size.x * 0.24f, 0.38f, 0.74f), new Color(0.62f, 0.55f, 0.43f));
                CreateShellRoofV6(group, "V7 House Side Roof", new Vector3(size.x * 0.34f, 0.02f, -size.z * 0.66f), new Vector3(size.x * 0.33f, 0.09f, 0.86f), roofColor);
            }
        }

        /// <summary>
        /// Always adds an entry path for every type it does not skip. The four formal types also
        /// get a paved forecourt with lanterns, and the remaining types each get one themed yard
        /// from the else-if chain. No type is both formal and in that chain, so a building gets at
        /// most one of those two extras.
        /// </summary>
        static void AddBuildingGroundsV8(Transform group, RtsBuildingType type, Vector3 size, RtsTeam team)
        {
            // Unlike the identity method, RecruitmentHall is not skipped here, so it still gets
            // grounds.
            if (type == RtsBuildingType.Farm || type == RtsBuildingType.Wall || type == RtsBuildingType.Gate)
            {
                return;
            }

            // This uses the same palette rule as the identity method: the faction is followed only
            // for player buildings when the controller exists.
            var palette = team == RtsTeam.Player && FactionController.Instance != null ? FactionController.Instance.CurrentFaction : RtsFaction.HanCourt;
            // Pavement, compact earth and dark wood are the same for all factions; only accent
            // changes with the palette.
            var pavement = new Color(0.43f, 0.41f, 0.37f);
            var compact = new Color(0.43f, 0.31f, 0.19f);
            var darkWood = new Color(0.31f, 0.16f, 0.065f);
            var accent = palette == RtsFaction.Wu ? new Color(0.49f, 0.11f, 0.06f) : palette == RtsFaction.Shu ? new Color(0.19f, 0.40f, 0.20f) :
                         palette == RtsFaction.Wei ? new Color(0.23f, 0.30f, 0.38f) : new Color(0.54f, 0.12f, 0.065f);
            // Formal buildings get a longer 3.2 path; all others get 2.4.
            var entryLength = type == RtsBuildingType.TownCenter || type == RtsBuildingType.Temple || type == RtsBuildingType.HouseholdOffice || type == RtsBuildingType.RecruitmentHall ? 3.2f : 2.4f;

            // The path width is clamped to the range 1.2–2.5. With size.x = 2 it gives 0.76,
            // clamped to 1.2; with 5 it gives 1.9; with 10 it gives 3.8, clamped to 2.5.
            CreatePart(group, PrimitiveType.Cube, "V8 Entry Path", new Vector3(0, -size.y * 0.49f, -size.z * 0.92f), new Vector3(Mathf.Clamp(size.x * 0.38f, 1.2f, 2.5f), 0.035f, entryLength), compact);

            // This check is separate from the else-if chain below, so its parts come in addition
            // to the entry path.
            if (type == RtsBuildingType.TownCenter || type == RtsBuildingType.Temple || type == RtsBuildingType.HouseholdOffice || type == RtsBuildingType.RecruitmentHall)
            {
                // The forecourt sits 0.005·size.y higher than the entry path and is thicker. Where
                // the two overlap, its top surface is the higher one for any positive height.
                CreatePart(group, PrimitiveType.Cube, "V8 Formal Forecourt", new Vector3(0, -size.y * 0.485f, -size.z * 0.77f), new Vector3(size.x * 0.78f, 0.045f, 2.5f), pavement);
                for (var side = -1; side <= 1; side += 2)
                {
                    CreatePart(group, PrimitiveType.Cylinder, "V8 Court Lantern Post", new Vector3(side * size.x * 0.36f, 0.26f, -size.z * 0.96f), new Vector3(0.075f, 0.72f, 0.075f), darkWood);
                    // Each lantern uses the same x and z as its post but sits higher at 0.86, so
                    // it crowns the post.
                    CreatePart(group, PrimitiveType.Cube, "V8 Court Lantern", new Vector3(side * size.x * 0.36f, 0.86f, -size.z * 0.96f), new Vector3(0.26f, 0.34f, 0.26f), accent);
                }
            }

            if (type == RtsBuildingType.House)
            {
                // The two fences mirror each other at x ±0.44 of the width and run along z for
                // 1.65 units, framing the house front.
                CreateLowFenceV8(group, new Vector3(-size.x * 0.44f, -0.18f, -size.z * 0.78f), new Vector3(0.10f, 0.5f, 1.65f), darkWood);
                CreateLowFenceV8(group, new Vector3(size.x * 0.44f, -0.18f, -size.z * 0.78f), new Vector3(0.10f, 0.5f, 1.65f), darkWood);
                CreatePart(group, PrimitiveType.Cylinder, "V8 House Water Jar", new Vector3(size.x * 0.29f, -0.34f, -size.z * 0.96f), new Vector3(0.25f, 0.33f, 0.25f), compact);
                CreatePart(group, PrimitiveType.Sphere, "V8 House Garden Shrub", new Vector3(-size.x * 0.29f, -0.20f, -size.z * 0.98f), new Vector3(0.45f, 0.38f, 0.45f), new Color(0.16f, 0.34f, 0.12f));
            }
            else if (type == RtsBuildingType.Barracks)
            {
                // The drill yard is deeper (3.0) and further forward than the generic entry path,
                // so it extends past it.
                CreatePart(group, PrimitiveType.Cube, "V8 Drill Yard", new Vector3(0, -size.y * 0.49f, -size.z * 1.04f), new Vector3(size.x * 0.92f, 0.035f, 3.0f), compact);
                for (var i = -2; i <= 2; i++)
                {
                    // The arm's x scale of 0.55 equals the dummy spacing, so neighbouring arms
                    // line up end to end across the row.
                    CreatePart(group, PrimitiveType.Cylinder, "V8 Drill Dummy", new Vector3(i * 0.55f, 0.32f, -size.z * 1.22f), new Vector3(0.09f, 0.62f, 0.09f), darkWood);
                    CreatePart(group, PrimitiveType.Cube, "V8 Dummy Arm", new Vector3(i * 0.55f, 0.55f, -size.z * 1.22f), new Vector3(0.55f, 0.07f, 0.07f), darkWood);
                }
            }
            else if (type == RtsBuildingType.Stable)
            {
                CreatePart(group, PrimitiveType.Cube, "V8 Stable Paddock", new Vector3(0, -size.y * 0.49f, -size.z * 1.02f), new Vector3(size.x * 0.9f, 0.035f, 2.7f), compact);
                for (var side = -1; side <= 1; side += 2)
                {
                    // Each paddock fence runs 2.6 along z at the paddock's edge (±0.45 of the
                    // width), close to the paddock's 2.7 depth.
                    CreateLowFenceV8(group, new Vector3(side * size.x * 0.45f, -0.16f, -size.z * 1.02f), new Vector3(0.10f, 0.54f, 2.6f), darkWood);
                    CreatePart(group, PrimitiveType.Cylinder, "V8 Hitching Post", new Vector3(side * size.x * 0.30f, -0.02f, -size.z * 1.23f), new Vector3(0.10f, 0.52f, 0.10f), darkWood);
                }
            }
            else if (type == RtsBuildingType.Market)
            {
                CreatePart(group, PrimitiveType.Cube, "V8 Market Plaza", new Vector3(0, -size.y * 0.49f, -size.z * 0.98f), new Vector3(size.x * 0.98f, 0.04f, 3.1f), new Color(0.48f, 0.39f, 0.27f));
                for (var side = -1; side <= 1; side += 2)
                {
                    CreatePart(group, PrimitiveType.Cube, "V8 Market Stall", new Vector3(side * size.x * 0.39f, -0.15f, -size.z * 1.20f), new Vector3(0.82f, 0.52f, 0.62f), darkWood);
                    CreatePart(group, PrimitiveType.Cube, "V8 Stall Cloth", new Vector3(side * size.x * 0.39f, 0.17f, -size.z * 1.20f), new Vector3(0.96f, 0.08f, 0.72f), accent);
                }
            }
            else if (type == RtsBuildingType.Blacksmith)
            {
                CreatePart(group, PrimitiveType.Cube, "V8 Forge Work Court", new Vector3(0, -size.y * 0.49f, -size.z * 0.93f), new Vector3(size.x * 0.82f, 0.035f, 2.3f), new Color(0.29f, 0.26f, 0.22f));
                CreatePart(group, PrimitiveType.Cube, "V8 Ore Rack", new Vector3(-size.x * 0.30f, -0.27f, -size.z * 1.10f), new Vector3(0.84f, 0.42f, 0.55f), darkWood);
                for (var i = 0; i < 4; i++)
                {
                    // The offset (i - 1.5) * 0.15 gives -0.225, -0.075, 0.075 and 0.225, centring
                    // the four billets on the rack's x.
                    CreatePart(group, PrimitiveType.Cube, "V8 Iron Billet", new Vector3(-size.x * 0.30f + (i - 1.5f) * 0.15f, -0.02f, -size.z * 1.12f), new Vector3(0.10f, 0.55f, 0.10f), new Color(0.25f, 0.25f, 0.24f));
                }
            }
            else if (type == RtsBuildingType.Granary)
            {
                CreatePart(group, PrimitiveType.Cube, "V8 Grain Loading Yard", new Vector3(0, -size.y * 0.49f, -size.z * 0.94f), new Vector3(size.x * 0.84f, 0.035f, 2.4f), compact);
                for (var i = -2; i <= 2; i++)
                {
                    // Five sacks at 0.34 spacing form a fixed-width row in front of the granary.
                    CreatePart(group, PrimitiveType.Cylinder, "V8 Grain Sack", new Vector3(i * 0.34f, -0.33f, -size.z * 1.12f), new Vector3(0.24f, 0.28f, 0.24f), new Color(0.58f, 0.45f, 0.20f));
                }
            }
            else if (type == RtsBuildingType.LumberCamp)
            {
                CreatePart(group, PrimitiveType.Cube, "V8 Lumber Yard", new Vector3(0, -size.y * 0.49f, -size.z * 0.94f), new Vector3(size.x * 0.90f, 0.035f, 2.5f), compact);
                for (var i = -2; i <= 2; i++)
                {
                    // Setting localRotation after creation replaces whatever rotation CreatePart
                    // applied. Euler(90, 0, 0) tips each cylinder onto its side so the timbers lie
                    // flat.
                    CreatePart(group, PrimitiveType.Cylinder, "V8 Timber Stack", new Vector3(i * 0.33f, -0.34f, -size.z * 1.13f), new Vector3(0.14f, 0.72f, 0.14f), darkWood).transform.localRotation = Quaternion.Euler(90, 0, 0);
                }
            }
            else if (type == RtsBuildingType.MiningCamp)
            {
                CreatePart(group, PrimitiveType.Cube, "V8 Ore Sorting Yard", new Vector3(0, -size.y * 0.49f, -size.z * 0.94f), new Vector3(size.x * 0.88f, 0.035f, 2.45f), new Color(0.34f, 0.31f, 0.27f));
                for (var i = 0; i < 6; i++)
                {
                    // x steps from -0.85 to 0.85 in steps of 0.34. Odd indices move 0.22 back
                    // toward the building and use the ochre colour, giving a zigzag row of
                    // alternating grey and ochre baskets.
                    CreatePart(group, PrimitiveType.Cube, "V8 Ore Basket", new Vector3(-0.85f + i * 0.34f, -0.34f, -size.z * 1.12f + (i % 2) * 0.22f), new Vector3(0.28f, 0.28f, 0.28f), i % 2 == 0 ? new Color(0.37f, 0.35f, 0.31f) : new Color(0.55f, 0.43f, 0.12f));
                }
            }
            else if (type == RtsBuildingType.SiegeWorkshop)
            {
                // The siege court is the deepest yard at 3.25, with timber on the -x side and
                // stone shot on the +x side.
                CreatePart(group, PrimitiveType.Cube, "V8 Siege Assembly Court", new Vector3(0, -size.y * 0.49f, -size.z * 1.02f), new Vector3(size.x * 0.96f, 0.035f, 3.25f), compact);
                CreatePart(group, PrimitiveType.Cube, "V8 Timber Stock", new Vector3(-size.x * 0.31f, -0.30f, -size.z * 1.28f), new Vector3(1.45f, 0.42f, 0.62f), darkWood);
                CreatePart(group, PrimitiveType.Sphere, "V8 Stone Ammunition", new Vector3(size.x * 0.30f, -0.30f, -size.z * 1.28f), new Vector3(0.72f, 0.46f, 0.72f), new Color(0.34f, 0.33f, 0.31f));
            }
            else if (type == RtsBuildingType.Armory)
            {
                CreatePart(group, PrimitiveType.Cube, "V8 Armory Issue Court", new Vector3(0, -size.y * 0.49f, -size.z * 0.96f), new Vector3(size.x * 0.86f, 0.035f, 2.5f), pavement);
                for (var i = -2; i <= 2; i++)
                {
                    CreatePart(group, PrimitiveType.Cylinder, "V8 Weapon Issue Spear", new Vector3(i * 0.30f, 0.24f, -size.z * 1.14f), new Vector3(0.035f, 0.76f, 0.035f), new Color(0.32f, 0.26f, 0.18f));
                }
            }
            else if (type == RtsBuildingType.WatchTower)
            {
                // The tower's ring is centred on the building (z 0) rather than in front, and
                // extends 5% past the footprint on every side.
                CreatePart(group, PrimitiveType.Cube, "V8 Tower Patrol Ring", new Vector3(0, -size.y * 0.49f, 0), new Vector3(size.x * 1.10f, 0.035f, size.z * 1.10f), pavement);
                for (var side = -1; side <= 1; side += 2)
                {
                    // The torches sit at the front corners, ±0.48 of the width and just before the
                    // front at -0.46 of the depth.
                    CreatePart(group, PrimitiveType.Cylinder, "V8 Signal Torch", new Vector3(side * size.x * 0.48f, 0.22f, -size.z * 0.46f), new Vector3(0.18f, 0.20f, 0.18f), new Color(0.65f, 0.31f, 0.08f));
                }
            }
            else if (type == RtsBuildingType.Wonder)
            {
                // The Wonder's square sits further back (0.72 of the depth) than the other yards.
                // The banners in front of it use the faction accent.
                CreatePart(group, PrimitiveType.Cube, "V8 Ceremonial Square", new Vector3(0, -size.y * 0.49f, -size.z * 0.72f), new Vector3(size.x * 0.9f, 0.045f, 3.1f), pavement);
                for (var side = -1; side <= 1; side += 2)
                {
                    CreateBanner(group, new Vector3(side * size.x * 0.42f, 0.72f, -size.z * 1.02f), accent);
                }
            }
        }

        /// <summary>
        /// Builds a rail with one post at each end of its z span. The rail takes its x thickness
        /// and z length from size, and it sits 0.25 above center, over posts raised 0.17. For size
        /// z 1.65 the posts sit at center z ± 0.825.
        /// </summary>
        static void CreateLowFenceV8(Transform group, Vector3 center, Vector3 size, Color color)
        {
            CreatePart(group, PrimitiveType.Cube, "V8 Fence Rail", center + new Vector3(0, 0.25f, 0), new Vector3(size.x, 0.09f, size.z), color);
            CreatePart(group, PrimitiveType.Cylinder, "V8 Fence Post A", center + new Vector3(0, 0.17f, -size.z * 0.5f), new Vector3(0.075f, 0.42f, 0.075f), color);
            CreatePart(group, PrimitiveType.Cylinder, "V8 Fence Post B", center + new Vector3(0, 0.17f, size.z * 0.5f), new Vector3(0.075f, 0.42f, 0.075f), color);
        }
    }
}

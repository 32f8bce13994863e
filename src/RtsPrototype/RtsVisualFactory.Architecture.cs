/*
 * Adds decorative primitive parts for a building under a given group transform, choosing them by
 * building type. Both methods return at once for recruitment halls, farms, walls and gates.
 * Otherwise each adds parts shared by every remaining type, then walks an if/else-if chain so that
 * at most one type-specific branch runs. Positions and scales mix fractions of the size vector
 * with fixed unit values, so some parts grow with the footprint while others keep a fixed
 * thickness or width. No state is kept between calls, so calling both methods on one group adds
 * both sets of parts.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public static partial class RtsVisualFactory
    {
        /// <summary>
        /// Adds ground aprons, eaves, columns, plaques and banners, mostly at negative z. A type
        /// missing from the chain, such as TownCenter's neighbours not listed, still gets the
        /// terrace and bracket beam added before the chain.
        /// </summary>
        static void AddBuildingArchitectureV4(Transform group, RtsBuildingType type, Vector3 size, Color accent)
        {
            // These four types get no parts from this method, not even the shared terrace and beam
            // below.
            if (type == RtsBuildingType.RecruitmentHall || type == RtsBuildingType.Farm ||
                type == RtsBuildingType.Wall || type == RtsBuildingType.Gate)
                return;
            // These three colors are shared by several branches, so changing one recolors every
            // part that uses it.
            Color timber = new Color(0.25f, 0.095f, 0.035f);
            Color dark = new Color(0.30f, 0.075f, 0.045f);
            Color steel = new Color(0.43f, 0.41f, 0.37f);
            // The terrace hangs below centre and slightly toward negative z. For size (6, 3, 6) it
            // sits at (0, -1.29, -0.24) with scale (5.46, 0.16, 5.04), so its height stays 0.16
            // whatever the building height.
            CreatePart(group, PrimitiveType.Cube, "V4 Raised Terrace",
                new Vector3(0f, -size.y * 0.43f, -size.z * 0.04f), new Vector3(size.x * 0.91f, 0.16f, size.z * 0.84f), steel);
            // The beam sits just past the negative-z face (-0.505 of depth) near the top, with a
            // fixed 0.13 square cross-section. For size.z = 6 it sits at z = -3.03.
            CreatePart(group, PrimitiveType.Cube, "V4 Bracket Beam",
                new Vector3(0f, size.y * 0.39f, -size.z * 0.505f), new Vector3(size.x * 0.78f, 0.13f, 0.13f), timber);

            // TownCenter and Stronghold share one branch, so they always get identical
            // architecture here.
            if (type == RtsBuildingType.TownCenter || type == RtsBuildingType.Stronghold)
            {
                // The last argument is passed as 2 here, 1 for most smaller buildings and 3 for
                // the Wonder. It appears to set how many eave layers are built.
                CreateLayeredEaves(group, size, dark, 2);
                // The courtyard depth is a fixed 2.45 units, while its width and position follow
                // size. Its centre sits at -0.88 of depth, so it reaches out in front of the
                // building's negative-z face.
                CreatePart(group, PrimitiveType.Cube, "Audience Courtyard",
                    new Vector3(0f, -size.y * 0.47f, -size.z * 0.88f), new Vector3(size.x * 0.86f, 0.055f, 2.45f), new Color(0.46f, 0.38f, 0.27f));
                // i runs -2 to 2, giving five columns spaced 0.16 of the width apart and centred
                // on x = 0. For size.x = 10 they stand at x = -3.2, -1.6, 0, 1.6 and 3.2.
                for (int i = -2; i <= 2; i++)
                    CreatePart(group, PrimitiveType.Cylinder, "Audience Column",
                        new Vector3(i * size.x * 0.16f, 0.05f, -size.z * 0.66f), new Vector3(0.14f, size.y * 0.48f, 0.14f), new Color(0.39f, 0.1f, 0.045f));
                CreatePart(group, PrimitiveType.Cube, "Main Hall Plaque",
                    new Vector3(0f, size.y * 0.48f, -size.z * 0.585f), new Vector3(1.75f, 0.46f, 0.12f), new Color(0.18f, 0.075f, 0.025f));
                // Two banners are placed mirror-wise at ±0.46 of the width, using the team accent
                // color.
                CreateBanner(group, new Vector3(-size.x * 0.46f, size.y * 0.30f, -size.z * 0.38f), accent);
                CreateBanner(group, new Vector3(size.x * 0.46f, size.y * 0.30f, -size.z * 0.38f), accent);
            }
            else if (type == RtsBuildingType.Barracks)
            {
                // Barracks, Stable, Market and several others pass one eave layer, with only the
                // color differing between branches.
                CreateLayeredEaves(group, size, new Color(0.34f, 0.075f, 0.045f), 1);
                CreatePart(group, PrimitiveType.Cube, "Barracks Parade Yard",
                    new Vector3(0f, -size.y * 0.47f, -size.z * 0.86f), new Vector3(size.x * 0.92f, 0.05f, 2.05f), new Color(0.43f, 0.32f, 0.21f));
                // The spears use fixed 0.38 spacing rather than a fraction of the width, so the
                // row always spans 1.52 units wide.
                for (int i = -2; i <= 2; i++)
                {
                    CreatePart(group, PrimitiveType.Cylinder, "Training Spear V4",
                        new Vector3(i * 0.38f, 0.20f, -size.z * 0.84f), new Vector3(0.035f, 0.88f, 0.035f), Metal);
                    // In C#, -2 % 2 is 0, so shields appear at i = -2, 0 and 2: three shields
                    // placed behind alternate spears at x = -0.76, 0 and 0.76.
                    if (i % 2 == 0) CreatePart(group, PrimitiveType.Cube, "Training Shield V4",
                        new Vector3(i * 0.38f, -0.18f, -size.z * 0.88f), new Vector3(0.42f, 0.48f, 0.10f), new Color(0.42f, 0.18f, 0.075f));
                }
                // Only one banner is added here, centred at a fixed height of 0.78, unlike the
                // paired banners of the palace branch.
                CreateBanner(group, new Vector3(0f, 0.78f, -size.z * 0.95f), accent);
            }
            else if (type == RtsBuildingType.Stable)
            {
                CreateLayeredEaves(group, size, new Color(0.28f, 0.11f, 0.055f), 1);
                CreatePart(group, PrimitiveType.Cube, "Stable Courtyard",
                    new Vector3(0f, -size.y * 0.47f, -size.z * 0.9f), new Vector3(size.x * 0.9f, 0.05f, 2.15f), new Color(0.40f, 0.30f, 0.20f));
                // side takes only -1 and 1, so each iteration builds a mirrored pair of rail and
                // ring. The rails sit at ±0.32 of the width and the rings at ±0.25.
                for (int side = -1; side <= 1; side += 2)
                {
                    CreatePart(group, PrimitiveType.Cube, "Horse Stall Rail",
                        new Vector3(side * size.x * 0.32f, -0.17f, -size.z * 0.84f), new Vector3(0.12f, 0.68f, 1.7f), timber);
                    CreatePart(group, PrimitiveType.Cylinder, "Horse Tether Ring",
                        new Vector3(side * size.x * 0.25f, 0.04f, -size.z * 0.92f), new Vector3(0.15f, 0.08f, 0.15f), new Color(0.62f, 0.52f, 0.30f));
                }
                // Fixed-size rack centred on x = 0 between the two stall rails.
                CreatePart(group, PrimitiveType.Cube, "Fodder Rack",
                    new Vector3(0f, -0.28f, -size.z * 0.94f), new Vector3(1.55f, 0.42f, 0.45f), new Color(0.57f, 0.43f, 0.17f));
            }
            else if (type == RtsBuildingType.Temple)
            {
                // The branch is keyed on Temple, but its part names refer to an academy. The
                // layout mirrors the palace branch: two eave layers, five columns and a plaque.
                CreateLayeredEaves(group, size, new Color(0.38f, 0.1f, 0.055f), 2);
                CreatePart(group, PrimitiveType.Cube, "Academy Terrace",
                    new Vector3(0f, -size.y * 0.45f, -size.z * 0.82f), new Vector3(size.x * 0.82f, 0.1f, 1.7f), new Color(0.49f, 0.42f, 0.31f));
                for (int i = -2; i <= 2; i++)
                    CreatePart(group, PrimitiveType.Cylinder, "Academy Column",
                        new Vector3(i * size.x * 0.16f, 0.02f, -size.z * 0.64f), new Vector3(0.12f, size.y * 0.43f, 0.12f), new Color(0.37f, 0.095f, 0.04f));
                CreatePart(group, PrimitiveType.Cube, "Academy Scroll Rack",
                    new Vector3(size.x * 0.29f, -0.05f, -size.z * 0.70f), new Vector3(0.75f, 1.15f, 0.22f), timber);
                CreatePart(group, PrimitiveType.Cube, "Academy Plaque",
                    new Vector3(0f, size.y * 0.48f, -size.z * 0.58f), new Vector3(1.55f, 0.42f, 0.10f), new Color(0.20f, 0.09f, 0.03f));
            }
            else if (type == RtsBuildingType.SiegeWorkshop)
            {
                CreateLayeredEaves(group, size, new Color(0.29f, 0.08f, 0.045f), 1);
                // The yard is 2.35 deep, and the gantry and counterweight sit at fixed x offsets
                // of about ±1.38 around it.
                CreatePart(group, PrimitiveType.Cube, "Siege Work Yard V4",
                    new Vector3(0f, -size.y * 0.47f, -size.z * 0.92f), new Vector3(size.x * 0.94f, 0.055f, 2.35f), new Color(0.38f, 0.30f, 0.21f));
                CreatePart(group, PrimitiveType.Cube, "Timber Gantry Crossbeam",
                    new Vector3(0f, 0.88f, -size.z * 0.88f), new Vector3(3.10f, 0.15f, 0.15f), timber);
                CreatePart(group, PrimitiveType.Cylinder, "Gantry Post L",
                    new Vector3(-1.38f, 0.25f, -size.z * 0.88f), new Vector3(0.11f, 0.78f, 0.11f), timber);
                CreatePart(group, PrimitiveType.Cylinder, "Gantry Post R",
                    new Vector3(1.38f, 0.25f, -size.z * 0.88f), new Vector3(0.11f, 0.78f, 0.11f), timber);
                // Vector3.one * 0.48 gives a uniform scale, so the sphere stays round.
                CreatePart(group, PrimitiveType.Sphere, "Counterweight Stone",
                    new Vector3(1.05f, -0.10f, -size.z * 0.98f), Vector3.one * 0.48f, new Color(0.34f, 0.33f, 0.30f));
            }
            else if (type == RtsBuildingType.HouseholdOffice)
            {
                CreateLayeredEaves(group, size, new Color(0.36f, 0.10f, 0.055f), 2);
                CreatePart(group, PrimitiveType.Cube, "Household Court",
                    new Vector3(0f, -size.y * 0.46f, -size.z * 0.82f), new Vector3(size.x * 0.83f, 0.06f, 1.65f), new Color(0.47f, 0.38f, 0.27f));
                for (int i = -2; i <= 2; i++)
                    CreatePart(group, PrimitiveType.Cylinder, "Household Office Column",
                        new Vector3(i * size.x * 0.15f, 0.02f, -size.z * 0.64f), new Vector3(0.12f, size.y * 0.44f, 0.12f), new Color(0.40f, 0.105f, 0.045f));
                CreatePart(group, PrimitiveType.Cube, "Registry Cabinet",
                    new Vector3(-size.x * 0.28f, -0.05f, -size.z * 0.72f), new Vector3(0.82f, 1.18f, 0.28f), timber);
                CreatePart(group, PrimitiveType.Cube, "Household Plaque",
                    new Vector3(0f, size.y * 0.48f, -size.z * 0.59f), new Vector3(1.50f, 0.44f, 0.11f), new Color(0.19f, 0.08f, 0.025f));
            }
            else if (type == RtsBuildingType.Armory)
            {
                CreateLayeredEaves(group, size, new Color(0.24f, 0.065f, 0.04f), 1);
                CreatePart(group, PrimitiveType.Cube, "Armory Court",
                    new Vector3(0f, -size.y * 0.46f, -size.z * 0.86f), new Vector3(size.x * 0.86f, 0.06f, 1.85f), new Color(0.40f, 0.35f, 0.29f));
                // The door's front face is at -0.59 of depth, and the bands sit a little further
                // out at -0.675 so they stay visible in front of it.
                CreatePart(group, PrimitiveType.Cube, "Iron Bound Door",
                    new Vector3(0f, -0.02f, -size.z * 0.59f), new Vector3(1.25f, 1.48f, 0.14f), new Color(0.20f, 0.085f, 0.035f));
                // band -1, 0 and 1 give three iron bands at y = -0.42, 0 and 0.42, each slightly
                // wider than the 1.25 door. They use the class-level Metal value, as the barracks
                // spears do.
                for (int band = -1; band <= 1; band++)
                    CreatePart(group, PrimitiveType.Cube, "Door Iron Band",
                        new Vector3(0f, band * 0.42f, -size.z * 0.675f), new Vector3(1.32f, 0.075f, 0.08f), Metal);
                CreatePart(group, PrimitiveType.Cube, "Armory Plaque",
                    new Vector3(0f, size.y * 0.47f, -size.z * 0.59f), new Vector3(1.45f, 0.42f, 0.11f), new Color(0.18f, 0.075f, 0.025f));
                CreateBanner(group, new Vector3(size.x * 0.42f, 0.52f, -size.z * 0.56f), accent);
            }
            else if (type == RtsBuildingType.Market)
            {
                CreateLayeredEaves(group, size, new Color(0.32f, 0.09f, 0.045f), 1);
                CreatePart(group, PrimitiveType.Cube, "Market Street Apron",
                    new Vector3(0f, -size.y * 0.47f, -size.z * 0.9f), new Vector3(size.x * 0.95f, 0.05f, 2.1f), new Color(0.44f, 0.33f, 0.21f));
                // Two stalls are mirrored at ±0.36 of the width, each a fixed 0.72 × 0.62 × 0.60
                // box.
                for (int side = -1; side <= 1; side += 2)
                    CreatePart(group, PrimitiveType.Cube, "Market Side Stall",
                        new Vector3(side * size.x * 0.36f, -0.12f, -size.z * 0.92f), new Vector3(0.72f, 0.62f, 0.60f), new Color(0.42f, 0.20f, 0.075f));
            }
            else if (type == RtsBuildingType.Blacksmith)
            {
                CreateLayeredEaves(group, size, new Color(0.24f, 0.075f, 0.045f), 1);
                CreatePart(group, PrimitiveType.Cube, "Forge Yard",
                    new Vector3(0f, -size.y * 0.47f, -size.z * 0.82f), new Vector3(size.x * 0.82f, 0.05f, 1.6f), new Color(0.29f, 0.26f, 0.22f));
                // The bright orange sphere sits on one side, mirrored by the hammer block at +0.24
                // of the width.
                CreatePart(group, PrimitiveType.Sphere, "Forge Fire",
                    new Vector3(-size.x * 0.24f, -0.04f, -size.z * 0.75f), new Vector3(0.40f, 0.34f, 0.40f), new Color(1f, 0.31f, 0.035f));
                CreatePart(group, PrimitiveType.Cube, "Hammer Block",
                    new Vector3(size.x * 0.24f, -0.22f, -size.z * 0.76f), new Vector3(0.68f, 0.48f, 0.52f), new Color(0.32f, 0.25f, 0.18f));
            }
            else if (type == RtsBuildingType.Granary || type == RtsBuildingType.LumberCamp || type == RtsBuildingType.MiningCamp)
            {
                // Granary, LumberCamp and MiningCamp share this single apron-and-eaves branch. The
                // V7 method instead gives each of them its own branch.
                CreateLayeredEaves(group, size, new Color(0.29f, 0.105f, 0.05f), 1);
                CreatePart(group, PrimitiveType.Cube, "Depot Working Apron",
                    new Vector3(0f, -size.y * 0.47f, -size.z * 0.82f), new Vector3(size.x * 0.88f, 0.05f, 1.55f), new Color(0.42f, 0.32f, 0.21f));
            }
            else if (type == RtsBuildingType.House)
            {
                CreateLayeredEaves(group, size, new Color(0.30f, 0.11f, 0.06f), 1);
                CreatePart(group, PrimitiveType.Cube, "House Courtyard Mat",
                    new Vector3(0f, -size.y * 0.47f, -size.z * 0.78f), new Vector3(size.x * 0.72f, 0.04f, 1.35f), new Color(0.46f, 0.35f, 0.23f));
            }
            else if (type == RtsBuildingType.WatchTower)
            {
                // The platform goes near the top (0.45 of height), centred on the footprint rather
                // than pushed toward negative z.
                CreatePart(group, PrimitiveType.Cube, "Watch Platform V4",
                    new Vector3(0f, size.y * 0.45f, 0f), new Vector3(size.x * 0.94f, 0.12f, size.z * 0.94f), timber);
                // A scaled size vector is passed instead of size. For size (4, 8, 4) the eaves
                // receive (3.68, 6.72, 3.68), so they are built narrower and lower than the full
                // tower.
                CreateLayeredEaves(group, new Vector3(size.x * 0.92f, size.y * 0.84f, size.z * 0.92f), dark, 1);
            }
            else if (type == RtsBuildingType.Wonder)
            {
                // The Wonder alone uses three eave layers. Its five columns are spaced 0.15 of the
                // width apart.
                CreateLayeredEaves(group, size, new Color(0.40f, 0.095f, 0.045f), 3);
                for (int i = -2; i <= 2; i++)
                    CreatePart(group, PrimitiveType.Cylinder, "Wonder Ritual Column",
                        new Vector3(i * size.x * 0.15f, 0.05f, -size.z * 0.62f), new Vector3(0.16f, size.y * 0.42f, 0.16f), new Color(0.43f, 0.11f, 0.045f));
            }
        }


        /// <summary>
        /// Adds larger volumes such as halls, wings, towers, sheds and silos, after a front hall
        /// shared by every type that passes the early return. Types with no branch here get only
        /// that hall.
        /// </summary>
        static void AddBuildingArchitectureV7(Transform group, RtsBuildingType type, Vector3 size, Color accent)
        {
            // Same exclusion list as the V4 method, so these four types get nothing from either
            // method.
            if (type == RtsBuildingType.RecruitmentHall || type == RtsBuildingType.Farm ||
                type == RtsBuildingType.Wall || type == RtsBuildingType.Gate)
                return;
            // Named palette shared across branches. Several parts instead build their own Color
            // inline and are not affected by edits here.
            Color lacquer = new Color(0.30f, 0.105f, 0.045f);
            Color shadow = new Color(0.16f, 0.065f, 0.035f);
            Color stone = new Color(0.26f, 0.075f, 0.045f);
            Color plaster = new Color(0.49f, 0.40f, 0.28f);
            Color iron = new Color(0.40f, 0.39f, 0.36f);
            // The front hall occupies the negative-z slice (centre at -0.48 of depth, 0.20 deep).
            // For size (6, 4, 6) it is 4.32 × 2.72 × 1.2, centred at (0, -0.16, -2.88).
            CreatePart(group, PrimitiveType.Cube, "V7 Front Hall", new Vector3(0f, -size.y * 0.04f, -size.z * 0.48f),
                new Vector3(size.x * 0.72f, size.y * 0.68f, size.z * 0.20f), lacquer);
            // TownCenter and Stronghold again share a branch and add a rear hall at positive z
            // behind the front hall.
            if (type == RtsBuildingType.TownCenter || type == RtsBuildingType.Stronghold)
            {
                CreatePart(group, PrimitiveType.Cube, "V7 Palace Rear Hall", new Vector3(0f, size.y * 0.26f, size.z * 0.25f),
                    new Vector3(size.x * 0.68f, size.y * 0.62f, size.z * 0.52f), new Color(0.56f, 0.44f, 0.29f));
                // The eaves receive a reduced size, so they are sized to the rear-hall block
                // rather than the whole footprint. For size (6, 4, 6) that is (4.32, 3.2, 3.48).
                CreateLayeredEaves(group, new Vector3(size.x * 0.72f, size.y * 0.80f, size.z * 0.58f), stone, 2);
                // A mirrored pair of cylinders at ±0.44 of the width. A Unity cylinder primitive
                // is two units tall at scale 1, so each tower's height equals 0.96 of size.y.
                for (int side = -1; side <= 1; side += 2)
                    CreatePart(group, PrimitiveType.Cylinder, "V7 Palace Drum Tower", new Vector3(side * size.x * 0.44f, 0.18f, -size.z * 0.20f),
                        new Vector3(0.42f, size.y * 0.48f, 0.42f), iron);
            }
            else if (type == RtsBuildingType.Barracks)
            {
                // Each side adds a wing at ±0.39 of the width and a banner at ±0.48, so two wings
                // and two banners are added in total.
                for (int side = -1; side <= 1; side += 2)
                {
                    CreatePart(group, PrimitiveType.Cube, "V7 Barracks Wing", new Vector3(side * size.x * 0.39f, -0.12f, 0.08f),
                        new Vector3(size.x * 0.25f, size.y * 0.55f, size.z * 0.70f), plaster);
                    CreateBanner(group, new Vector3(side * size.x * 0.48f, 0.70f, -size.z * 0.56f), accent);
                }
                CreatePart(group, PrimitiveType.Cube, "V7 Weapon Gate", new Vector3(0f, 0.02f, -size.z * 0.66f),
                    new Vector3(1.35f, 1.55f, 0.22f), shadow);
            }
            else if (type == RtsBuildingType.Stable)
            {
                for (int side = -1; side <= 1; side += 2)
                    CreatePart(group, PrimitiveType.Cube, "V7 Stable Long Shed", new Vector3(side * size.x * 0.36f, -0.18f, 0.12f),
                        new Vector3(size.x * 0.27f, size.y * 0.45f, size.z * 0.78f), plaster);
                CreatePart(group, PrimitiveType.Cube, "V7 Stable Gate", new Vector3(0f, -0.10f, -size.z * 0.62f),
                    new Vector3(1.70f, 1.30f, 0.20f), shadow);
                // The hitch posts use fixed ±0.92 x offsets, placed just inside the 1.70-wide
                // gate.
                for (int side = -1; side <= 1; side += 2)
                    CreatePart(group, PrimitiveType.Cylinder, "V7 Hitch Post", new Vector3(side * 0.92f, -0.20f, -size.z * 0.78f),
                        new Vector3(0.10f, 0.62f, 0.10f), lacquer);
            }
            else if (type == RtsBuildingType.Market)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    CreatePart(group, PrimitiveType.Cube, "V7 Market Arcade", new Vector3(side * size.x * 0.38f, -0.14f, -size.z * 0.12f),
                        new Vector3(size.x * 0.25f, size.y * 0.48f, size.z * 0.70f), new Color(0.60f, 0.47f, 0.29f));
                    // The returned part's local rotation is set after creation to 12 degrees about
                    // the x axis, which tilts the slab. The accent color ties the awnings to the
                    // owning side.
                    CreatePart(group, PrimitiveType.Cube, "V7 Market Awning", new Vector3(side * size.x * 0.38f, 0.22f, -size.z * 0.57f),
                        new Vector3(size.x * 0.28f, 0.10f, 0.78f), accent).transform.localRotation = Quaternion.Euler(12f, 0f, 0f);
                }
            }
            else if (type == RtsBuildingType.Blacksmith)
            {
                // The chimney is offset to +0.28 of the width, opposite the open forge and glow at
                // -0.28.
                CreatePart(group, PrimitiveType.Cylinder, "V7 Forge Chimney", new Vector3(size.x * 0.28f, 0.48f, 0.12f),
                    new Vector3(0.32f, size.y * 0.72f, 0.32f), iron);
                CreatePart(group, PrimitiveType.Cube, "V7 Open Forge", new Vector3(-size.x * 0.28f, -0.14f, -size.z * 0.55f),
                    new Vector3(1.2f, 0.9f, 0.6f), shadow);
                CreatePart(group, PrimitiveType.Sphere, "V7 Forge Glow", new Vector3(-size.x * 0.28f, -0.12f, -size.z * 0.88f),
                    Vector3.one * 0.30f, new Color(1f, 0.24f, 0.02f));
            }
            else if (type == RtsBuildingType.Granary)
            {
                // Two silos are mirrored at ±0.27 of the width. A cylinder's height is twice its y
                // scale, so each silo is 1.44 × size.y tall.
                for (int side = -1; side <= 1; side += 2)
                    CreatePart(group, PrimitiveType.Cylinder, "V7 Grain Silo", new Vector3(side * size.x * 0.27f, -0.05f, 0.08f),
                        new Vector3(0.65f, size.y * 0.72f, 0.65f), new Color(0.60f, 0.46f, 0.22f));
                CreatePart(group, PrimitiveType.Cube, "V7 Raised Granary Floor", new Vector3(0f, -size.y * 0.26f, 0f),
                    new Vector3(size.x * 0.82f, 0.18f, size.z * 0.72f), lacquer);
            }
            else if (type == RtsBuildingType.LumberCamp)
            {
                // Five cylinders at fixed 0.34 spacing (x = -0.68 to 0.68). Rotating 90 degrees
                // about z lays each one along the x axis instead of upright.
                for (int i = -2; i <= 2; i++)
                    CreatePart(group, PrimitiveType.Cylinder, "V7 Timber Stack", new Vector3(i * 0.34f, -0.28f, -size.z * 0.68f),
                        new Vector3(0.16f, 0.72f, 0.16f), new Color(0.39f, 0.22f, 0.09f)).transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                // The shelter has a fixed width and height but a depth of 0.60 × size.z. It sits
                // at +0.27 of the width, away from the timber row.
                CreatePart(group, PrimitiveType.Cube, "V7 Saw Shelter", new Vector3(size.x * 0.27f, -0.12f, 0.06f),
                    new Vector3(1.2f, 1.15f, size.z * 0.60f), plaster);
            }
            else if (type == RtsBuildingType.MiningCamp)
            {
                CreatePart(group, PrimitiveType.Cube, "V7 Mine Portal", new Vector3(0f, -0.08f, -size.z * 0.64f),
                    new Vector3(1.75f, 1.45f, 0.55f), shadow);
                for (int side = -1; side <= 1; side += 2)
                    CreatePart(group, PrimitiveType.Cube, "V7 Ore Bin", new Vector3(side * size.x * 0.30f, -0.25f, -size.z * 0.66f),
                        new Vector3(0.82f, 0.52f, 0.72f), iron);
            }
            else if (type == RtsBuildingType.Temple)
            {
                CreatePart(group, PrimitiveType.Cube, "V7 Academy Lecture Hall", new Vector3(0f, 0.12f, 0.18f),
                    new Vector3(size.x * 0.72f, size.y * 0.62f, size.z * 0.58f), new Color(0.63f, 0.52f, 0.35f));
                CreateLayeredEaves(group, new Vector3(size.x * 0.76f, size.y * 0.78f, size.z * 0.64f), stone, 2);
                for (int side = -1; side <= 1; side += 2)
                    CreatePart(group, PrimitiveType.Cube, "V7 Scroll Pavilion", new Vector3(side * size.x * 0.39f, -0.15f, -size.z * 0.18f),
                        new Vector3(size.x * 0.20f, size.y * 0.42f, size.z * 0.45f), plaster);
            }
            else if (type == RtsBuildingType.SiegeWorkshop)
            {
                CreatePart(group, PrimitiveType.Cube, "V7 Siege Assembly Shed", new Vector3(-size.x * 0.28f, -0.12f, 0.08f),
                    new Vector3(size.x * 0.36f, size.y * 0.54f, size.z * 0.72f), plaster);
                // A 90-degree x rotation lays the cylinder along z. With y scale 1.55 it is 3.1
                // units long, pointing through the negative-z side.
                CreatePart(group, PrimitiveType.Cylinder, "V7 Ram Timber", new Vector3(size.x * 0.22f, -0.18f, -size.z * 0.65f),
                    new Vector3(0.18f, 1.55f, 0.18f), lacquer).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                CreatePart(group, PrimitiveType.Cube, "V7 Gantry Roof", new Vector3(size.x * 0.24f, 0.56f, -size.z * 0.22f),
                    new Vector3(size.x * 0.38f, 0.12f, size.z * 0.62f), stone);
            }
            else if (type == RtsBuildingType.HouseholdOffice)
            {
                CreatePart(group, PrimitiveType.Cube, "V7 Household Records Hall", new Vector3(0f, 0.10f, 0.15f),
                    new Vector3(size.x * 0.70f, size.y * 0.62f, size.z * 0.58f), new Color(0.62f, 0.51f, 0.34f));
                CreateLayeredEaves(group, new Vector3(size.x * 0.73f, size.y * 0.76f, size.z * 0.62f), stone, 2);
                for (int side = -1; side <= 1; side += 2)
                    CreatePart(group, PrimitiveType.Cube, "V7 Records Wing", new Vector3(side * size.x * 0.38f, -0.12f, 0.08f),
                        new Vector3(size.x * 0.22f, size.y * 0.42f, size.z * 0.55f), plaster);
            }
            else if (type == RtsBuildingType.Armory)
            {
                for (int side = -1; side <= 1; side += 2)
                    CreatePart(group, PrimitiveType.Cube, "V7 Armory Vault", new Vector3(side * size.x * 0.30f, -0.08f, 0.08f),
                        new Vector3(size.x * 0.32f, size.y * 0.58f, size.z * 0.66f), iron);
                CreatePart(group, PrimitiveType.Cube, "V7 Armory Gatehouse", new Vector3(0f, 0.05f, -size.z * 0.55f),
                    new Vector3(1.65f, 1.65f, 0.34f), shadow);
            }
            else if (type == RtsBuildingType.House)
            {
                CreatePart(group, PrimitiveType.Cube, "V7 House Side Room", new Vector3(size.x * 0.34f, -0.16f, 0.10f),
                    new Vector3(size.x * 0.28f, size.y * 0.48f, size.z * 0.58f), plaster);
                CreatePart(group, PrimitiveType.Cube, "V7 House Porch", new Vector3(-size.x * 0.12f, -0.25f, -size.z * 0.64f),
                    new Vector3(size.x * 0.55f, 0.10f, 0.85f), lacquer);
            }
            else if (type == RtsBuildingType.WatchTower)
            {
                // Two upright braces at ±0.28 of the width. Each is 1.44 × size.y tall, since
                // cylinders are twice their y scale.
                for (int side = -1; side <= 1; side += 2)
                    CreatePart(group, PrimitiveType.Cylinder, "V7 Tower Brace", new Vector3(side * size.x * 0.28f, -0.08f, 0f),
                        new Vector3(0.14f, size.y * 0.72f, 0.14f), lacquer);
                // The deck is 1.05 of width and depth, so it overhangs the footprint slightly on
                // every side.
                CreatePart(group, PrimitiveType.Cube, "V7 Tower Roof Deck", new Vector3(0f, size.y * 0.62f, 0f),
                    new Vector3(size.x * 1.05f, 0.14f, size.z * 1.05f), stone);
            }
            else if (type == RtsBuildingType.Wonder)
            {
                // The dais sits low and is centred. It is followed by a raised hall and triple
                // eaves sized to that hall rather than the full footprint.
                CreatePart(group, PrimitiveType.Cube, "V7 Imperial Dais", new Vector3(0f, -size.y * 0.32f, 0f),
                    new Vector3(size.x * 0.78f, size.y * 0.20f, size.z * 0.72f), iron);
                CreatePart(group, PrimitiveType.Cube, "V7 Imperial Hall", new Vector3(0f, 0.25f, 0.10f),
                    new Vector3(size.x * 0.62f, size.y * 0.54f, size.z * 0.52f), new Color(0.67f, 0.51f, 0.27f));
                // Three eave layers, as in the V4 Wonder branch, but with the reduced size (0.68,
                // 0.72, 0.58 of size), so they sit on the hall.
                CreateLayeredEaves(group, new Vector3(size.x * 0.68f, size.y * 0.72f, size.z * 0.58f), new Color(0.42f, 0.10f, 0.045f), 3);
            }
        }
    }
}

/*
 * Builds building visuals for the RTS prototype out of Unity primitives, all parented under a
 * caller-supplied group transform and scaled from the building's size vector.
 * CreateThreeKingdomsBuildingShellV6 sizes a main body from that vector, then adds a terrace, a
 * front frame, a porch and a roof. It then adds extra volumes chosen by building type, and each
 * roof goes through CreateShellRoofV6. AddMilitaryCampClusterV10 dresses four military types with
 * props placed in front of the building. ShouldHideCoreRenderer reports which types keep their
 * core renderer visible. Both generators pick faction colours from the shared FactionController
 * instance only for the player team.
 */
using UnityEngine;

namespace RtsPrototype
{
    public static partial class RtsVisualFactory
    {
        // Fills the flat military faces with faction camp goods: tents, weapon racks,
        // horse tethers, siege stones and a packed-earth lane in front of the building.
        private static void AddMilitaryCampClusterV10(Transform group, RtsBuildingType type, Vector3 size, RtsTeam team)
        {
            // Only the four military types reach the body below; every other building type falls
            // out of the switch and gets no camp props.
            switch (type)
            {
                case RtsBuildingType.Barracks:
                case RtsBuildingType.Stable:
                case RtsBuildingType.SiegeWorkshop:
                case RtsBuildingType.Armory:
                    // Faction colours apply only to the player's team and only when the controller
                    // singleton exists; otherwise the enum default is compared, which reaches the
                    // final fallback colour unless it equals one of the named factions.
                    RtsFaction faction = team == RtsTeam.Player && FactionController.Instance != null ? FactionController.Instance.CurrentFaction : default(RtsFaction);
                    Color banner = faction == RtsFaction.Wu ? new Color(0.48f, 0.10f, 0.055f) : faction == RtsFaction.Shu ? new Color(0.18f, 0.39f, 0.19f) : faction == RtsFaction.Wei ? new Color(0.22f, 0.29f, 0.38f) : new Color(0.55f, 0.12f, 0.06f);
                    Color canvas = new Color(0.56f, 0.48f, 0.34f);
                    Color wood = new Color(0.31f, 0.16f, 0.065f);

                    // Barracks and Stable each get two tents, one per side (side is -1 then 1),
                    // placed at negative z beyond the building so they sit in front of it.
                    if (type == RtsBuildingType.Barracks || type == RtsBuildingType.Stable)
                    {
                        for (int side = -1; side <= 1; side += 2)
                        {
                            Transform tent = new GameObject("V10 Camp Tent").transform;
                            tent.SetParent(group, false);
                            // For size (4,3,4) and side -1, the tent origin is (-2.08, -1.26,
                            // -4.48); the roof and pole parts below are offsets from this tent
                            // transform, not from the group.
                            tent.localPosition = new Vector3(side * size.x * 0.52f, -size.y * 0.42f, -size.z * 1.12f);
                            // The two canvas slabs are tilted +28 and -28 degrees about z and
                            // shifted 0.2 apart, so they meet over the pole as a ridge.
                            CreatePart(tent, PrimitiveType.Cube, "Tent Roof L", new Vector3(-0.2f, 0.34f, 0f), new Vector3(0.55f, 0.07f, 0.9f), canvas).transform.localRotation = Quaternion.Euler(0f, 0f, 28f);
                            CreatePart(tent, PrimitiveType.Cube, "Tent Roof R", new Vector3(0.2f, 0.34f, 0f), new Vector3(0.55f, 0.07f, 0.9f), canvas).transform.localRotation = Quaternion.Euler(0f, 0f, -28f);
                            CreatePart(tent, PrimitiveType.Cylinder, "Tent Pole", new Vector3(0f, 0.18f, 0f), new Vector3(0.035f, 0.36f, 0.035f), wood);
                            // The banner is parented to the group, not to the tent, so its
                            // position is given in group space, slightly wider and further forward
                            // than the tent.
                            CreateBanner(group, new Vector3(side * size.x * 0.56f, 0.74f, -size.z * 1.22f), banner);
                        }
                    }

                    // Barracks and Armory share the weapon racks, so a Barracks gets both tents
                    // and racks.
                    if (type == RtsBuildingType.Barracks || type == RtsBuildingType.Armory)
                    {
                        for (int side = -1; side <= 1; side += 2)
                        {
                            CreatePart(group, PrimitiveType.Cube, "V10 Weapon Rack", new Vector3(side * size.x * 0.34f, -0.22f, -size.z * 1.28f), new Vector3(0.95f, 0.14f, 0.32f), wood);
                            // Five spears per rack at offsets -0.26 to 0.26 around the rack
                            // centre, giving ten spears across the two racks.
                            for (int spear = -2; spear <= 2; spear++)
                            {
                                CreatePart(group, PrimitiveType.Cylinder, "V10 Rack Spear", new Vector3(side * size.x * 0.34f + spear * 0.13f, 0.34f, -size.z * 1.28f), new Vector3(0.025f, 0.62f, 0.025f), new Color(0.31f, 0.25f, 0.17f));
                            }
                        }
                    }

                    if (type == RtsBuildingType.Stable)
                    {
                        // Five tether posts spaced 0.46 apart give x positions -0.92 to 0.92,
                        // independent of the building width.
                        for (int rope = -2; rope <= 2; rope++)
                        {
                            CreatePart(group, PrimitiveType.Cylinder, "V10 Horse Tether", new Vector3(rope * 0.46f, -0.04f, -size.z * 1.34f), new Vector3(0.08f, 0.5f, 0.08f), wood);
                        }
                        CreatePart(group, PrimitiveType.Cube, "V10 Fodder Bale", new Vector3(0f, -0.32f, -size.z * 1.45f), new Vector3(1.35f, 0.46f, 0.66f), new Color(0.58f, 0.45f, 0.18f));
                    }

                    if (type == RtsBuildingType.SiegeWorkshop)
                    {
                        // stone % 2 picks the column (0 or 0.36 along x) and stone / 2 the row (0
                        // or 0.34 along z), giving a 2x2 pile; scales grow from 0.28 to 0.355 so
                        // the stones differ in size.
                        for (int stone = 0; stone < 4; stone++)
                        {
                            CreatePart(group, PrimitiveType.Sphere, "V10 Siege Stone", new Vector3(size.x * 0.34f + (stone % 2) * 0.36f, -0.30f, -size.z * 1.30f + (stone / 2) * 0.34f), Vector3.one * (0.28f + stone * 0.025f), new Color(0.34f, 0.33f, 0.31f));
                        }
                        CreatePart(group, PrimitiveType.Cube, "V10 Timber Rack", new Vector3(-size.x * 0.31f, -0.28f, -size.z * 1.33f), new Vector3(1.55f, 0.38f, 0.64f), wood);
                    }

                    // Added for all four military types: a thin strip 0.82 of the building width,
                    // set near the base height so the props above appear to stand on it.
                    CreatePart(group, PrimitiveType.Cube, "V10 Military Lane", new Vector3(0f, -size.y * 0.495f, -size.z * 1.33f), new Vector3(size.x * 0.82f, 0.025f, 1.55f), new Color(0.40f, 0.29f, 0.18f));
                    break;
            }
        }

        /// <summary>
        /// Returns false for exactly the four types that CreateThreeKingdomsBuildingShellV6 skips,
        /// so those types keep their core renderer while shelled types hide it; the two lists must
        /// be changed together.
        /// </summary>
        public static bool ShouldHideCoreRenderer(RtsBuildingType type)
        {
            switch (type)
            {
                case RtsBuildingType.Farm:
                case RtsBuildingType.Wall:
                case RtsBuildingType.Gate:
                case RtsBuildingType.RecruitmentHall:
                    return false;
                default:
                    return true;
            }
        }

        // Generates each major civic shape as a shell plus functional entrance furniture.
        // Halls and palaces read as divisible halls, control buildings as civic structures,
        // and depots as raised supply stores.
        private static void CreateThreeKingdomsBuildingShellV6(Transform group, RtsBuildingType type, Vector3 size, RtsTeam team)
        {
            // These types get no shell at all, matching the false result of
            // ShouldHideCoreRenderer.
            if (type == RtsBuildingType.Farm || type == RtsBuildingType.Wall || type == RtsBuildingType.Gate || type == RtsBuildingType.RecruitmentHall)
            {
                return;
            }

            RtsFaction faction = team == RtsTeam.Player && FactionController.Instance != null ? FactionController.Instance.CurrentFaction : default(RtsFaction);
            Color plaster = faction == RtsFaction.Wu ? new Color(0.66f, 0.58f, 0.47f) : faction == RtsFaction.Shu ? new Color(0.73f, 0.66f, 0.48f) : faction == RtsFaction.Wei ? new Color(0.67f, 0.66f, 0.61f) : new Color(0.72f, 0.61f, 0.45f);
            // Wood has no Shu branch, so Shu shares the fallback brown with the default case.
            Color wood = faction == RtsFaction.Wu ? new Color(0.44f, 0.09f, 0.045f) : faction == RtsFaction.Wei ? new Color(0.16f, 0.15f, 0.14f) : new Color(0.32f, 0.14f, 0.05f);
            Color tileDark = faction == RtsFaction.Wu ? new Color(0.10f, 0.31f, 0.33f) : faction == RtsFaction.Shu ? new Color(0.17f, 0.36f, 0.18f) : faction == RtsFaction.Wei ? new Color(0.24f, 0.27f, 0.31f) : new Color(0.40f, 0.10f, 0.055f);

            // Make the core shell occupy its footprint more convincingly.
            float bodyX = size.x * 0.72f;
            // Default proportions; for size (4,3,4) this gives a body of 2.88 by 1.86 by 2.64
            // centred 0.3 below the group origin.
            float bodyZ = size.z * 0.66f;
            float bodyY = size.y * 0.62f;
            // bodyBottom is the y passed as the body's position, and every later height (columns,
            // lintel, sill, roofs, upper halls) is measured from it, so changing it moves the
            // whole stack together.
            float bodyBottom = -size.y * 0.10f;
            // The tower is narrower, taller and set higher; the civic halls are slightly larger
            // and the military types slightly smaller than the default.
            if (type == RtsBuildingType.WatchTower)
            {
                bodyX = size.x * 0.58f;
                bodyZ = size.z * 0.58f;
                bodyY = size.y * 0.78f;
                bodyBottom = -size.y * 0.03f;
            }
            else if (type == RtsBuildingType.TownCenter || type == RtsBuildingType.Stronghold || type == RtsBuildingType.Temple || type == RtsBuildingType.HouseholdOffice || type == RtsBuildingType.Wonder)
            {
                bodyX = size.x * 0.76f;
                bodyZ = size.z * 0.68f;
                bodyY = size.y * 0.64f;
            }
            else if (type == RtsBuildingType.Barracks || type == RtsBuildingType.Stable || type == RtsBuildingType.SiegeWorkshop || type == RtsBuildingType.Armory)
            {
                bodyX = size.x * 0.68f;
                bodyZ = size.z * 0.60f;
                bodyY = size.y * 0.57f;
            }

            // The terrace is sized from the raw footprint, not the body, so it stays the same
            // width whichever body proportions were chosen.
            CreatePart(group, PrimitiveType.Cube, "V6 Main Stone Terrace", new Vector3(0f, -size.y * 0.45f, 0f), new Vector3(size.x * 0.84f, 0.18f, size.z * 0.78f), new Color(0.45f, 0.43f, 0.39f));
            CreatePart(group, PrimitiveType.Cube, "V6 Main Hall Body", new Vector3(0f, bodyBottom, 0.08f), new Vector3(bodyX, bodyY, bodyZ), plaster);
            float frontDoorX = bodyX * 0.44f;
            // The door line sits just inside the front face: with bodyZ 2.64 it is -1.2936 + 0.08
            // = -1.2136, and the columns, lintel and sill all share this z.
            float frontDoorZ = -bodyZ * 0.49f + 0.08f;
            for (int side = -1; side <= 1; side += 2)
            {
                // Columns stand at plus and minus 0.44 of the body width; with bodyX 2.88 that is
                // about 1.267 each side.
                CreatePart(group, PrimitiveType.Cylinder, "V6 Front Column", new Vector3(side * frontDoorX, bodyBottom - 0.02f, frontDoorZ), new Vector3(0.12f, bodyY * 0.53f, 0.12f), wood);
            }
            CreatePart(group, PrimitiveType.Cube, "V6 Front Lintel", new Vector3(0f, bodyBottom + bodyY * 0.42f, frontDoorZ), new Vector3(bodyX * 0.94f, 0.13f, 0.13f), wood);
            CreatePart(group, PrimitiveType.Cube, "V6 Lower Timber Sill", new Vector3(0f, bodyBottom - bodyY * 0.42f, frontDoorZ), new Vector3(bodyX * 0.94f, 0.10f, 0.11f), wood);
            // The porch extends 0.45 beyond the body front, and its columns at 0.6 stand near the
            // porch's outer half.
            CreatePart(group, PrimitiveType.Cube, "V6 Front Porch", new Vector3(0f, -size.y * 0.39f, -bodyZ * 0.48f - 0.45f), new Vector3(bodyX * 0.82f, 0.12f, 0.88f), new Color(0.40f, 0.27f, 0.13f));
            for (int side = -1; side <= 1; side += 2)
            {
                CreatePart(group, PrimitiveType.Cylinder, "V6 Porch Column", new Vector3(side * bodyX * 0.34f, -size.y * 0.08f, -bodyZ * 0.48f - 0.6f), new Vector3(0.10f, size.y * 0.35f, 0.10f), wood);
            }
            // The roof is wider and deeper than the body (1.18 and 1.22 times) so it overhangs on
            // every side.
            CreateShellRoofV6(group, "V6 Main Roof", new Vector3(0f, bodyBottom + bodyY * 0.55f, 0.06f), new Vector3(bodyX * 1.18f, 0.17f, bodyZ * 1.22f), tileDark);

            // The remaining branches are exclusive, so each type gets at most one set of extra
            // volumes; types matched by none, such as Market's neighbours not listed, keep only
            // the common shell.
            if (type == RtsBuildingType.TownCenter || type == RtsBuildingType.Stronghold)
            {
                // The palace types stack a smaller upper hall and second roof above the main roof
                // height, and a stair set further forward than the porch.
                CreatePart(group, PrimitiveType.Cube, "V6 Upper Hall Body", new Vector3(0f, bodyBottom + bodyY * 0.70f, 0.12f), new Vector3(bodyX * 0.56f, bodyY * 0.32f, bodyZ * 0.50f), plaster);
                CreateShellRoofV6(group, "V6 Upper Palace Roof", new Vector3(0f, bodyBottom + bodyY * 0.93f, 0.12f), new Vector3(bodyX * 0.76f, 0.16f, bodyZ * 0.72f), tileDark);
                CreatePart(group, PrimitiveType.Cube, "V6 Palace Stair", new Vector3(0f, -size.y * 0.41f, -bodyZ * 0.57f - 0.75f), new Vector3(bodyX * 0.46f, 0.20f, 0.62f), new Color(0.48f, 0.45f, 0.39f));
            }
            else if (type == RtsBuildingType.Temple || type == RtsBuildingType.HouseholdOffice)
            {
                // Temple and Household Office get matching study wings at 0.56 of the body width
                // on each side, each with its own lower roof.
                CreatePart(group, PrimitiveType.Cube, "V6 Side Study L", new Vector3(-bodyX * 0.56f, bodyBottom - 0.05f, 0.12f), new Vector3(bodyX * 0.30f, bodyY * 0.48f, bodyZ * 0.62f), plaster);
                CreatePart(group, PrimitiveType.Cube, "V6 Side Study R", new Vector3(bodyX * 0.56f, bodyBottom - 0.05f, 0.12f), new Vector3(bodyX * 0.30f, bodyY * 0.48f, bodyZ * 0.62f), plaster);
                CreateShellRoofV6(group, "V6 Study Wing Roof L", new Vector3(-bodyX * 0.56f, bodyBottom + bodyY * 0.22f, 0.12f), new Vector3(bodyX * 0.42f, 0.12f, bodyZ * 0.78f), tileDark);
                CreateShellRoofV6(group, "V6 Study Wing Roof R", new Vector3(bodyX * 0.56f, bodyBottom + bodyY * 0.22f, 0.12f), new Vector3(bodyX * 0.42f, 0.12f, bodyZ * 0.78f), tileDark);
            }
            else if (type == RtsBuildingType.Barracks)
            {
                CreatePart(group, PrimitiveType.Cube, "V6 Barracks Wing L", new Vector3(-bodyX * 0.55f, bodyBottom - 0.08f, 0.20f), new Vector3(bodyX * 0.28f, bodyY * 0.44f, bodyZ * 0.68f), plaster);
                CreatePart(group, PrimitiveType.Cube, "V6 Barracks Wing R", new Vector3(bodyX * 0.55f, bodyBottom - 0.08f, 0.20f), new Vector3(bodyX * 0.28f, bodyY * 0.44f, bodyZ * 0.68f), plaster);
                CreateShellRoofV6(group, "V6 Barracks Wing Roof L", new Vector3(-bodyX * 0.55f, bodyBottom + bodyY * 0.18f, 0.20f), new Vector3(bodyX * 0.38f, 0.11f, bodyZ * 0.78f), tileDark);
                CreateShellRoofV6(group, "V6 Barracks Wing Roof R", new Vector3(bodyX * 0.55f, bodyBottom + bodyY * 0.18f, 0.20f), new Vector3(bodyX * 0.38f, 0.11f, bodyZ * 0.78f), tileDark);
            }
            else if (type == RtsBuildingType.Stable)
            {
                // Stable stalls use a fixed timber colour instead of plaster and sit lower (0.34
                // of body height) than the Barracks wings.
                for (int side = -1; side <= 1; side += 2)
                {
                    CreatePart(group, PrimitiveType.Cube, "V6 Stable Stall", new Vector3(side * bodyX * 0.55f, bodyBottom - 0.13f, 0.20f), new Vector3(bodyX * 0.30f, bodyY * 0.34f, bodyZ * 0.72f), new Color(0.42f, 0.29f, 0.15f));
                    CreateShellRoofV6(group, "V6 Stable Stall Roof", new Vector3(side * bodyX * 0.55f, bodyBottom + bodyY * 0.10f, 0.20f), new Vector3(bodyX * 0.40f, 0.10f, bodyZ * 0.82f), tileDark);
                }
            }
            else if (type == RtsBuildingType.Market)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    // Market shops sit slightly forward (z -0.02) of the wings used by other
                    // types, which sit at about 0.2.
                    CreatePart(group, PrimitiveType.Cube, "V6 Market Shop", new Vector3(side * bodyX * 0.55f, bodyBottom - 0.13f, -0.02f), new Vector3(bodyX * 0.30f, bodyY * 0.34f, bodyZ * 0.58f), plaster);
                    CreateShellRoofV6(group, "V6 Market Shop Roof", new Vector3(side * bodyX * 0.55f, bodyBottom + bodyY * 0.10f, -0.02f), new Vector3(bodyX * 0.42f, 0.10f, bodyZ * 0.72f), tileDark);
                }
            }
            else if (type == RtsBuildingType.SiegeWorkshop || type == RtsBuildingType.Armory || type == RtsBuildingType.Blacksmith)
            {
                // The workshop shed is added on the +x side only, so these three types are
                // asymmetric.
                CreatePart(group, PrimitiveType.Cube, "V6 Workshop Side Shed", new Vector3(bodyX * 0.57f, bodyBottom - 0.13f, 0.18f), new Vector3(bodyX * 0.32f, bodyY * 0.38f, bodyZ * 0.64f), new Color(0.49f, 0.39f, 0.27f));
                CreateShellRoofV6(group, "V6 Workshop Side Roof", new Vector3(bodyX * 0.57f, bodyBottom + bodyY * 0.10f, 0.18f), new Vector3(bodyX * 0.43f, 0.11f, bodyZ * 0.76f), tileDark);
            }
            else if (type == RtsBuildingType.Granary || type == RtsBuildingType.LumberCamp || type == RtsBuildingType.MiningCamp)
            {
                // Depots get no extra roof; the raised store sits under the main roof made
                // earlier.
                CreatePart(group, PrimitiveType.Cube, "V6 Depot Raised Store", new Vector3(0f, bodyBottom + 0.04f, 0.14f), new Vector3(bodyX * 0.86f, bodyY * 0.54f, bodyZ * 0.78f), plaster);
            }
            else if (type == RtsBuildingType.WatchTower)
            {
                CreatePart(group, PrimitiveType.Cube, "V6 Watch Upper Chamber", new Vector3(0f, bodyBottom + bodyY * 0.44f, 0.08f), new Vector3(bodyX * 0.76f, bodyY * 0.25f, bodyZ * 0.76f), plaster);
                CreateShellRoofV6(group, "V6 Watch Roof", new Vector3(0f, bodyBottom + bodyY * 0.66f, 0.08f), new Vector3(bodyX * 1.04f, 0.13f, bodyZ * 1.04f), tileDark);
            }
            else if (type == RtsBuildingType.Wonder)
            {
                // The Wonder stacks three tiers: the main hall, an upper hall, then a crown hall,
                // with roofs at 0.96 and 1.27 of body height above bodyBottom.
                CreatePart(group, PrimitiveType.Cube, "V6 Wonder Upper Hall", new Vector3(0f, bodyBottom + bodyY * 0.74f, 0.12f), new Vector3(bodyX * 0.58f, bodyY * 0.30f, bodyZ * 0.54f), plaster);
                CreateShellRoofV6(group, "V6 Wonder Upper Roof", new Vector3(0f, bodyBottom + bodyY * 0.96f, 0.12f), new Vector3(bodyX * 0.78f, 0.15f, bodyZ * 0.74f), tileDark);
                CreatePart(group, PrimitiveType.Cube, "V6 Wonder Crown Hall", new Vector3(0f, bodyBottom + bodyY * 1.12f, 0.14f), new Vector3(bodyX * 0.34f, bodyY * 0.18f, bodyZ * 0.32f), plaster);
                CreateShellRoofV6(group, "V6 Wonder Crown Roof", new Vector3(0f, bodyBottom + bodyY * 1.27f, 0.14f), new Vector3(bodyX * 0.52f, 0.12f, bodyZ * 0.50f), tileDark);
            }
        }

        /// <summary>
        /// Builds a gabled roof from two tilted slabs plus two eave tips; position is the roof
        /// centre and scale the overall roof extent.
        /// </summary>
        private static void CreateShellRoofV6(Transform group, string name, Vector3 position, Vector3 scale, Color color)
        {
            // Each slab is 0.58 of the width, offset 0.17 outward and tilted 24 degrees; for
            // scale.x 2 the slabs are 1.16 wide and centred at -0.34 and 0.34, overlapping at the
            // ridge.
            CreatePart(group, PrimitiveType.Cube, name + " L", position + new Vector3(-scale.x * 0.17f, 0f, 0f), new Vector3(scale.x * 0.58f, scale.y, scale.z), color).transform.localRotation = Quaternion.Euler(0f, 0f, 24f);
            CreatePart(group, PrimitiveType.Cube, name + " R", position + new Vector3(scale.x * 0.17f, 0f, 0f), new Vector3(scale.x * 0.58f, scale.y, scale.z), color).transform.localRotation = Quaternion.Euler(0f, 0f, -24f);
            for (int side = -1; side <= 1; side += 2)
            {
                // Eave tips sit at plus and minus 0.51 of the width and 0.42 of the depth forward,
                // tilted 19 degrees outward and 8 degrees about x. Their fixed 0.34 by 0.48 size
                // does not scale with the roof.
                CreatePart(group, PrimitiveType.Cube, name + " Eave Tip", position + new Vector3(side * scale.x * 0.51f, 0.08f, -scale.z * 0.42f), new Vector3(0.34f, 0.10f, 0.48f), color).transform.localRotation = Quaternion.Euler(-8f, 0f, side * 19f);
            }
        }
    }
}

/*
 * Builds decorations for resource nodes and building upgrade tiers out of primitive parts, as one
 * piece of the static partial factory. DecorateResource makes a group under the root and fills it
 * with shrubs, trees or a rock cluster, chosen by resource type. It then adds a ground layer and
 * attaches an RtsResourceLifeAnimator set up with that type and group. AddBuildingUpgradeDetails
 * works on the root's existing "Building Visual Details" child. It deletes earlier upgrade parts
 * by name prefix, adds banners and per-type structures for each tier up to the clamped level, and
 * finishes by applying materials for the building type and faction.
 */
using System;
using UnityEngine;

namespace RtsPrototype
{
    public static partial class RtsVisualFactory
    {
        public static GameObject DecorateResource(GameObject root, ResourceType type)
        {
            // Every part below is created under this group transform, and the group's GameObject
            // is what the method returns and what receives the animator.
            Transform parent = CreateGroup(root, "Resource Visual Details");

            // This chain picks the body layer only; the ground layer is picked by a separate chain
            // further down, keyed on Wood and Gold rather than Food.
            if (type == ResourceType.Food)
            {
                for (int bush = 0; bush < 4; bush++)
                {
                    // Four bushes are spaced a quarter turn apart on a 0.74 radius with a 0.35 rad
                    // offset, so bush 0 sits at about x 0.695, z 0.254.
                    float angle = bush * Mathf.PI * 2F / 4F + 0.35F;
                    Vector3 center = new Vector3(Mathf.Cos(angle) * 0.74F, 0.22F, Mathf.Sin(angle) * 0.74F);
                    CreatePart(parent, PrimitiveType.Cylinder, "Food Shrub Stem", center + new Vector3(0, 0.18F, 0), new Vector3(0.07F, 0.3F, 0.07F), new Color(0.24F, 0.14F, 0.055F));
                    CreatePart(parent, PrimitiveType.Sphere, "Food Shrub Crown", center + new Vector3(0, 0.46F, 0), new Vector3(0.7F, 0.58F, 0.7F), new Color(0.13F, 0.34F, 0.1F));

                    for (int fruit = 0; fruit < 5; fruit++)
                    {
                        // A 137° step per fruit plus 47° per bush gives each bush a different
                        // fruit layout; fruit % 2 alternates the heights 0.45 and 0.57 and the red
                        // and orange colours.
                        float fruitAngle = (fruit * 137F + bush * 47F) * Mathf.Deg2Rad;
                        CreatePart(parent, PrimitiveType.Sphere, "Food Fruit", center + new Vector3(Mathf.Cos(fruitAngle) * 0.28F, 0.45F + (fruit % 2) * 0.12F, Mathf.Sin(fruitAngle) * 0.28F), Vector3.one * 0.12F, fruit % 2 == 0 ? new Color(0.66F, 0.10F, 0.08F) : new Color(0.74F, 0.48F, 0.08F));
                    }
                }

                CreatePart(parent, PrimitiveType.Cylinder, "Food Harvest Basket", new Vector3(0.02F, 0.18F, -0.12F), new Vector3(0.34F, 0.18F, 0.34F), new Color(0.50F, 0.32F, 0.13F));
                // C# keeps the sign in %, so produce -1 gives -1. That moves it 0.08 back to z
                // -0.20 and gives it the yellow colour, while -2, 0 and 2 stay at z -0.12 in red.
                for (int produce = -2; produce <= 2; produce++)
                {
                    CreatePart(parent, PrimitiveType.Sphere, "Food Basket Produce", new Vector3(produce * 0.1F, 0.35F, -0.12F + (produce % 2) * 0.08F), Vector3.one * 0.11F, produce % 2 == 0 ? new Color(0.68F, 0.18F, 0.08F) : new Color(0.66F, 0.50F, 0.12F));
                }
            }
            else if (type == ResourceType.Wood)
            {
                for (int tree = 0; tree < 3; tree++)
                {
                    // The trees sit at x -0.82, 0 and 0.82, with the middle one pulled forward to
                    // z 0.18, and grow taller from left to right: 1.45, 1.61, 1.77.
                    float x = (tree - 1) * 0.82F;
                    float z = tree == 1 ? 0.18F : -0.18F;
                    float height = 1.45F + tree * 0.16F;
                    CreatePart(parent, PrimitiveType.Cylinder, "Tree Trunk", new Vector3(x, height * 0.48F, z), new Vector3(0.25F - tree * 0.025F, height * 0.5F, 0.25F - tree * 0.025F), new Color(0.25F, 0.13F, 0.055F));

                    for (int rootIndex = 0; rootIndex < 3; rootIndex++)
                    {
                        // Three roots per tree are 120° apart on a 0.26 radius, with the whole set
                        // turned 83° further for each tree so the trees don't look cloned.
                        float angle = (tree * 83 + rootIndex * 120) * Mathf.Deg2Rad;
                        GameObject taproot = CreatePart(parent, PrimitiveType.Cylinder, "Tree Root", new Vector3(x + Mathf.Cos(angle) * 0.26F, 0.10F, z + Mathf.Sin(angle) * 0.26F), new Vector3(0.07F, 0.38F, 0.07F), Wood);
                        // The yaw is the negated placement angle, so each root's 68° tilt is
                        // turned in step with where it sits around the trunk.
                        taproot.transform.localRotation = Quaternion.Euler(68F, -angle * Mathf.Rad2Deg, 0F);
                    }

                    for (int branch = 0; branch < 3; branch++)
                    {
                        // Branches follow the root pattern with a 61° per-tree turn, and each sits
                        // 0.12 higher than the last, starting at 78% of the tree's height.
                        float angle = (tree * 61 + branch * 120) * Mathf.Deg2Rad;
                        GameObject limb = CreatePart(parent, PrimitiveType.Cylinder, "Tree Branch", new Vector3(x + Mathf.Cos(angle) * 0.30F, height * 0.78F + branch * 0.12F, z + Mathf.Sin(angle) * 0.30F), new Vector3(0.075F, 0.52F, 0.075F), Wood);
                        limb.transform.localRotation = Quaternion.Euler(48F, -angle * Mathf.Rad2Deg, 0F);
                    }

                    // Only the green channel changes per tree, so the dark leaves step from 0.28
                    // to 0.33 green and the light leaves from 0.36 to 0.396 from the first tree to
                    // the third.
                    Color darkLeaf = new Color(0.09F, 0.28F + tree * 0.025F, 0.075F);
                    Color lightLeaf = new Color(0.13F, 0.36F + tree * 0.018F, 0.09F);
                    // One large crown sits 1.0 above the trunk height, and two smaller, lighter
                    // lobes sit lower on either side of it.
                    CreatePart(parent, PrimitiveType.Sphere, "Tree Crown", new Vector3(x, height + 1.0F, z), new Vector3(1.12F, 1.22F, 1.08F), darkLeaf);
                    CreatePart(parent, PrimitiveType.Sphere, "Tree Crown", new Vector3(x - 0.48F, height + 0.70F, z + 0.18F), new Vector3(0.82F, 0.86F, 0.78F), lightLeaf);
                    CreatePart(parent, PrimitiveType.Sphere, "Tree Crown", new Vector3(x + 0.48F, height + 0.74F, z - 0.14F), new Vector3(0.78F, 0.9F, 0.82F), lightLeaf);
                }
            }
            else
            {
                Color graniteDark = new Color(0.31F, 0.30F, 0.28F);
                Color graniteLight = new Color(0.40F, 0.38F, 0.34F);
                for (int rock = 0; rock < 8; rock++)
                {
                    // Eight rocks are placed with a 137° step. The distance cycles 0.25, 0.52,
                    // 0.79, 1.06 through rock % 4 and the height cycles 0.52, 0.74, 0.96 through
                    // rock % 3; for example rock 5 lands at 685° (325°), distance 0.52, height
                    // 0.74.
                    float angle = rock * 137F * Mathf.Deg2Rad;
                    float distance = 0.25F + (rock % 4) * 0.27F;
                    float height = 0.52F + (rock % 3) * 0.22F;
                    // The centre is put at 0.43 of the block's height instead of half, which
                    // lowers each block; width, depth and colour alternate on rock % 2 and rock %
                    // 3.
                    GameObject block = CreatePart(parent, PrimitiveType.Cube, "Ore Rock", new Vector3(Mathf.Cos(angle) * distance, height * 0.43F, Mathf.Sin(angle) * distance), new Vector3(0.62F + (rock % 2) * 0.22F, height, 0.55F + (rock % 3) * 0.15F), rock % 2 == 0 ? graniteDark : graniteLight);
                    // The tilt on every axis grows with the index, so no two blocks share an
                    // orientation.
                    block.transform.localRotation = Quaternion.Euler(rock * 7F, rock * 31F, rock % 2 == 0 ? 11F : -9F);
                }

                for (int vein = 0; vein < 5; vein++)
                {
                    // Veins are 73° apart, and both radius and height grow by 0.08 per vein: vein
                    // 0 sits at radius 0.35, y 0.42, and vein 4 at radius 0.67, y 0.74.
                    float angle = vein * 73F * Mathf.Deg2Rad;
                    GameObject goldVein = CreatePart(parent, PrimitiveType.Cube, "Gold Vein", new Vector3(Mathf.Cos(angle) * (0.35F + vein * 0.08F), 0.42F + vein * 0.08F, Mathf.Sin(angle) * (0.35F + vein * 0.08F)), new Vector3(0.1F, 0.55F, 0.08F), new Color(0.78F, 0.56F, 0.12F));
                    goldVein.transform.localRotation = Quaternion.Euler(18F, vein * 73F, 35F);
                }
            }

            if (type == ResourceType.Wood)
            {
                // Six forest floor pads ring the trees every 60° at radius 1.08, alternating
                // between two earth tones and turned 31° more each.
                for (int moss = 0; moss < 6; moss++)
                {
                    float angle = moss * 60F * Mathf.Deg2Rad;
                    GameObject pad = CreatePart(parent, PrimitiveType.Cube, "Forest Floor Patch", new Vector3(Mathf.Cos(angle) * 1.08F, 0.025F, Mathf.Sin(angle) * 1.08F), new Vector3(0.85F, 0.025F, 0.62F), moss % 2 == 0 ? new Color(0.24F, 0.21F, 0.12F) : new Color(0.19F, 0.25F, 0.11F));
                    pad.transform.localRotation = Quaternion.Euler(0F, moss * 31F, 0F);
                }
            }
            else if (type == ResourceType.Gold)
            {
                // Five flat scree stones are spaced 72° apart at radius 1.10 around the mine.
                for (int scree = 0; scree < 5; scree++)
                {
                    float angle = scree * 72F * Mathf.Deg2Rad;
                    GameObject stone = CreatePart(parent, PrimitiveType.Cube, "Mine Scree", new Vector3(Mathf.Cos(angle) * 1.10F, 0.04F, Mathf.Sin(angle) * 1.10F), new Vector3(0.64F, 0.08F, 0.48F), new Color(0.31F, 0.29F, 0.25F));
                    stone.transform.localRotation = Quaternion.Euler(8F, scree * 39F, 6F);
                }
            }
            else
            {
                CreatePart(parent, PrimitiveType.Cube, "Food Ground Patch", new Vector3(0, 0.018F, 0), new Vector3(2.4F, 0.025F, 2.1F), new Color(0.29F, 0.31F, 0.13F));
            }

            // The animator is added only after every part has been created, and it is given the
            // same resource type and the group that holds those parts.
            parent.gameObject.AddComponent<RtsResourceLifeAnimator>().Initialize(type, parent);
            return parent.gameObject;
        }

        /// <summary>
        /// Rebuilds a building's upgrade decorations for a tier from 0 to 3. It can be called again
        /// on the same root, because earlier upgrade parts are removed first.
        /// </summary>
        public static void AddBuildingUpgradeDetails(GameObject root, int level)
        {
            // Without a root or its detail group there is nowhere to put parts, so the call does
            // nothing.
            if (root == null) return;
            Transform parent = root.transform.Find("Building Visual Details");
            if (parent == null) return;

            // Children are walked from last to first. Unity's Destroy is deferred to the end of
            // the frame, so the old parts still exist next to the new ones until then.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Transform child = parent.GetChild(i);
                if (child.name.StartsWith("Upgrade Detail") || child.name.StartsWith("Upgrade V2"))
                    UnityEngine.Object.Destroy(child.gameObject);
            }

            // Out-of-range levels are pulled in, so 5 acts as 3; level 0 or below only clears the
            // old parts.
            level = Mathf.Clamp(level, 0, 3);
            if (level <= 0) return;
            RtsBuilding building = root.GetComponent<RtsBuilding>();
            // A root with no RtsBuilding is decorated as a TownCenter.
            RtsBuildingType type = building != null ? building.Type : RtsBuildingType.TownCenter;
            Vector3 scale = root.transform.localScale;
            // Only player-owned buildings take the faction from FactionController when it exists;
            // every other case uses Wei.
            RtsFaction faction = building != null && building.Team == RtsTeam.Player && FactionController.Instance != null ? FactionController.Instance.CurrentFaction : RtsFaction.Wei;
            Color accent;
            // The default colour applies to any faction value other than Wu, Shu and Wei.
            switch (faction)
            {
                case RtsFaction.Wu:
                    accent = new Color(0.11F, 0.35F, 0.39F);
                    break;
                case RtsFaction.Shu:
                    accent = new Color(0.18F, 0.40F, 0.20F);
                    break;
                case RtsFaction.Wei:
                    accent = new Color(0.25F, 0.31F, 0.39F);
                    break;
                default:
                    accent = new Color(0.55F, 0.11F, 0.065F);
                    break;
            }
            // jinRed is just the faction accent picked above, so it is red only in the default
            // case.
            Color jinRed = accent;
            for (int poleIndex = 0; poleIndex < level; poleIndex++)
            {
                // The poles are centred on x 0 and spaced 0.78 apart: level 2 gives x -0.39 and
                // 0.39, and level 3 gives -0.78, 0 and 0.78, each pole 0.16 left of its banner.
                float x = (poleIndex - (level - 1) * 0.5F) * 0.78F;
                CreatePart(parent, PrimitiveType.Cylinder, "Upgrade V2 Pole " + poleIndex, new Vector3(x - 0.16F, scale.y * 0.66F, -scale.z * 0.58F), new Vector3(0.045F, 0.62F, 0.045F), new Color(0.26F, 0.11F, 0.04F));
                CreatePart(parent, PrimitiveType.Cube, "Upgrade V2 Banner " + poleIndex, new Vector3(x, scale.y * 0.76F, -scale.z * 0.60F), new Vector3(0.34F, 0.48F, 0.07F), jinRed);
            }

            // The tiers add up, so level 3 builds the tier 1, 2 and 3 parts. Wonder gets no tier 1
            // part, because it is listed only in the tier 2 and 3 hall groups.
            if (level >= 1)
            {
                if (type == RtsBuildingType.TownCenter ||
                    type == RtsBuildingType.RecruitmentHall ||
                    type == RtsBuildingType.Temple ||
                    type == RtsBuildingType.HouseholdOffice)
                {
                    // Annex positions and sizes are fractions of the root's local scale, so larger
                    // buildings get proportionally larger side wings.
                    CreatePart(parent, PrimitiveType.Cube, "Upgrade V2 Lv1 Annex L", new Vector3(-scale.x * 0.48F, -0.15F, 0.12F), new Vector3(scale.x * 0.23F, scale.y * 0.48F, scale.z * 0.52F), new Color(0.62F, 0.53F, 0.39F));
                    CreatePart(parent, PrimitiveType.Cube, "Upgrade V2 Lv1 Annex R", new Vector3(scale.x * 0.48F, -0.15F, 0.12F), new Vector3(scale.x * 0.23F, scale.y * 0.48F, scale.z * 0.52F), new Color(0.62F, 0.53F, 0.39F));
                    CreateShellRoofV6(parent, "Upgrade V2 Lv1 Roof L", new Vector3(-scale.x * 0.48F, scale.y * 0.12F, 0.12F), new Vector3(scale.x * 0.32F, 0.1F, scale.z * 0.66F), jinRed);
                    CreateShellRoofV6(parent, "Upgrade V2 Lv1 Roof R", new Vector3(scale.x * 0.48F, scale.y * 0.12F, 0.12F), new Vector3(scale.x * 0.32F, 0.1F, scale.z * 0.66F), jinRed);
                }
                else if (type == RtsBuildingType.Barracks ||
                         type == RtsBuildingType.Stable ||
                         type == RtsBuildingType.SiegeWorkshop ||
                         type == RtsBuildingType.Armory)
                {
                    // Military buildings get a flat yard in front (negative z) with a shed on its
                    // right; tier 2 adds the matching left shed.
                    CreatePart(parent, PrimitiveType.Cube, "Upgrade V2 Lv1 Yard", new Vector3(0, -scale.y * 0.48F, -scale.z * 0.98F), new Vector3(scale.x * 0.96F, 0.05F, 1.3F), new Color(0.40F, 0.31F, 0.22F));
                    CreatePart(parent, PrimitiveType.Cube, "Upgrade V2 Lv1 Shed", new Vector3(scale.x * 0.37F, -0.24F, -scale.z * 0.91F), new Vector3(scale.x * 0.24F, 0.45F, 0.7F), new Color(0.38F, 0.20F, 0.08F));
                }
                else if (type == RtsBuildingType.WatchTower)
                {
                    // The watch deck is 4% wider than the root scale on x and z, so it overhangs
                    // the tower.
                    CreatePart(parent, PrimitiveType.Cube, "Upgrade V2 Lv1 Watch Deck", new Vector3(0, scale.y * 0.54F, 0), new Vector3(scale.x * 1.04F, 0.1F, scale.z * 1.04F), new Color(0.30F, 0.17F, 0.075F));
                }
                else if (type == RtsBuildingType.Wall || type == RtsBuildingType.Gate)
                {
                    // Walls and gates get only this base reinforcement and add nothing at tiers 2
                    // and 3.
                    CreatePart(parent, PrimitiveType.Cube, "Upgrade V2 Lv1 Reinforcement", new Vector3(0, -0.03F, 0), new Vector3(scale.x * 0.9F, scale.y * 0.18F, scale.z * 1.08F), new Color(0.44F, 0.43F, 0.40F));
                }
            }

            if (level >= 2)
            {
                if (type == RtsBuildingType.TownCenter ||
                    type == RtsBuildingType.RecruitmentHall ||
                    type == RtsBuildingType.Temple ||
                    type == RtsBuildingType.HouseholdOffice || type == RtsBuildingType.Wonder)
                {
                    CreatePart(parent, PrimitiveType.Cube, "Upgrade V2 Lv2 Upper Hall", new Vector3(0, scale.y * 0.53F, 0.1F), new Vector3(scale.x * 0.48F, scale.y * 0.24F, scale.z * 0.42F), new Color(0.65F, 0.56F, 0.42F));
                    // The upper roof is wider than the upper hall beneath it (0.66 against 0.48 of
                    // scale.x) so it reads as eaves.
                    CreateShellRoofV6(parent, "Upgrade V2 Lv2 Upper Roof", new Vector3(0, scale.y * 0.72F, 0.1F), new Vector3(scale.x * 0.66F, 0.13F, scale.z * 0.62F), jinRed);
                }
                else if (type == RtsBuildingType.Barracks ||
                         type == RtsBuildingType.Stable ||
                         type == RtsBuildingType.SiegeWorkshop ||
                         type == RtsBuildingType.Armory)
                {
                    CreatePart(parent, PrimitiveType.Cube, "Upgrade V2 Lv2 Second Shed", new Vector3(-scale.x * 0.37F, -0.24F, -scale.z * 0.91F), new Vector3(scale.x * 0.24F, 0.45F, 0.7F), new Color(0.38F, 0.20F, 0.08F));
                    // The two banners flank the yard at ±0.42 of the width.
                    CreateBanner(parent, new Vector3(-scale.x * 0.42F, 0.68F, -scale.z * 0.9F), jinRed);
                    CreateBanner(parent, new Vector3(scale.x * 0.42F, 0.68F, -scale.z * 0.9F), jinRed);
                }
                else if (type == RtsBuildingType.WatchTower)
                {
                    // The tower roof sits at 0.88 of the scaled height, above the tier 1 deck.
                    CreateShellRoofV6(parent, "Upgrade V2 Lv2 Tower Roof", new Vector3(0, scale.y * 0.88F, 0), new Vector3(scale.x * 0.86F, 0.12F, scale.z * 0.86F), jinRed);
                }
            }

            if (level >= 3)
            {
                if (type == RtsBuildingType.TownCenter ||
                    type == RtsBuildingType.RecruitmentHall ||
                    type == RtsBuildingType.Temple ||
                    type == RtsBuildingType.HouseholdOffice || type == RtsBuildingType.Wonder)
                {
                    CreatePart(parent, PrimitiveType.Cube, "Upgrade V2 Lv3 Crown Hall", new Vector3(0, scale.y * 0.83F, 0.12F), new Vector3(scale.x * 0.30F, scale.y * 0.16F, scale.z * 0.28F), new Color(0.68F, 0.58F, 0.43F));
                    // The crown roof sits just above the crown hall, which is stacked on the tier
                    // 2 upper hall.
                    CreateShellRoofV6(parent, "Upgrade V2 Lv3 Crown Roof", new Vector3(0, scale.y * 0.98F, 0.12F), new Vector3(scale.x * 0.48F, 0.11F, scale.z * 0.46F), jinRed);
                    CreateBanner(parent, new Vector3(-scale.x * 0.48F, 0.8F, -scale.z * 0.72F), jinRed);
                    CreateBanner(parent, new Vector3(scale.x * 0.48F, 0.8F, -scale.z * 0.72F), jinRed);
                }
                else if (type == RtsBuildingType.Barracks ||
                         type == RtsBuildingType.Stable ||
                         type == RtsBuildingType.SiegeWorkshop ||
                         type == RtsBuildingType.Armory)
                {
                    CreatePart(parent, PrimitiveType.Cube, "Upgrade V2 Lv3 Command Platform", new Vector3(0, -scale.y * 0.42F, -scale.z * 1.18F), new Vector3(scale.x * 0.55F, 0.16F, 0.52F), new Color(0.46F, 0.39F, 0.29F));
                    // A single central banner stands on the command platform, further forward at
                    // -1.18 of the depth.
                    CreateBanner(parent, new Vector3(0, 1.05F, -scale.z * 1.18F), jinRed);
                }
                else if (type == RtsBuildingType.WatchTower)
                {
                    // The beacon base and its orange fire sphere sit above the tier 2 roof at 1.06
                    // and 1.22 of the scaled height.
                    CreatePart(parent, PrimitiveType.Cylinder, "Upgrade V2 Lv3 Beacon", new Vector3(0, scale.y * 1.06F, 0), new Vector3(0.32F, 0.2F, 0.32F), new Color(0.23F, 0.18F, 0.11F));
                    CreatePart(parent, PrimitiveType.Sphere, "Upgrade V2 Lv3 Beacon Fire", new Vector3(0, scale.y * 1.22F, 0), new Vector3(0.28F, 0.42F, 0.28F), new Color(1F, 0.39F, 0.05F));
                }
            }

            // Materials are applied only after all tier parts have been created, and the call
            // receives the same type and faction that were resolved above.
            ApplyBuildingMaterialsV5(parent, type, faction);
        }
    }
}

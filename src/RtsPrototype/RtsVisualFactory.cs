/*
 * Gives a unit its visuals. A 3D soldier visual is tried first. If the root already has a sprite
 * visual or animator, its existing rig is reused. Otherwise a rig of primitive spheres, cubes and
 * capsules is built, with props chosen by role, and a sprite visual is tried on top of it. If that
 * fails, the rig is animated directly. Materials are cached by colour in the shared
 * SharedPrimitiveMaterialsV98 dictionary, and every path that decorates a root adds the feedback
 * and portrait badge components at most once.
 */
using UnityEngine;

namespace RtsPrototype
{
    public static partial class RtsVisualFactory
    {
        // Shared primitive children need an explicit renderer material.
        public static Material GetSharedPrimitiveMaterialV98(Color color)
        {
            // Colour channels are rounded to bytes for the key, so colours that differ by less
            // than one byte step share one cached material.
            Color32 key = color;

            // Unity's overloaded null check treats a destroyed material as null, so a destroyed
            // entry falls through and is rebuilt and overwritten below.
            if (SharedPrimitiveMaterialsV98.TryGetValue(key, out Material cached) &&
                cached != null)
            {
                return cached;
            }

            // Shaders are tried in order: URP Lit, then built-in Standard, then unlit and sprite
            // shaders. Shader.Find returns null for a shader that is not in the build.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");

            if (shader == null)
            {
                shader = Shader.Find("Standard");
            }

            if (shader == null)
            {
                shader = Shader.Find("Unlit/Color");
            }

            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }

            if (shader == null)
            {
                // Nothing is cached on this path, so every later call repeats the lookup, and
                // callers get null back.
                return null;
            }

            Material material = new Material(shader);

            // URP shaders read _BaseColor and built-in shaders read _Color, so whichever one
            // exists is set and the colour applies under each fallback shader.
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }

            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }

            SharedPrimitiveMaterialsV98[key] = material;
            return material;
        }

        public static void DecorateUnit(
            GameObject root,
            RtsTeam team,
            RtsUnitRole role,
            Color factionColor)
        {
            if (root == null)
            {
                return;
            }

            // When the 3D soldier attaches, no primitive rig is built and only the two shared
            // components are added.
            if (RtsSoldier3DVisualV20.TryAttach(root, team, role, factionColor))
            {
                if (root.GetComponent<RtsVisualFeedback>() == null)
                {
                    root.AddComponent<RtsVisualFeedback>();
                }

                if (root.GetComponent<UnitPortraitBadge>() == null)
                {
                    root.AddComponent<UnitPortraitBadge>();
                }

                return;
            }

            // A root that was decorated before reuses its rig child, found by name, instead of
            // getting a second rig. Find returns null if that child is absent.
            if (root.GetComponent<UnitWorldSpriteVisual>() != null ||
                root.GetComponent<RtsUnitVisualAnimator>() != null)
            {
                Transform existingRig = root.transform.Find("Unit Visual Details");

                UnitWorldSpriteVisual.TryAttach(root, existingRig, team, role);
                return;
            }

            Transform rig = CreateGroup(root, "Unit Visual Details");
            // Player units get blue and every other team gets red. This colour is used only for
            // the crest, while the shield uses factionColor.
            Color teamColor =
                team == RtsTeam.Player
                    ? new Color(0.12f, 0.50f, 0.95f)
                    : new Color(0.82f, 0.12f, 0.08f);

            CreatePart(rig, PrimitiveType.Sphere, "Head", new Vector3(0f, 0.78f, 0f), new Vector3(0.52f, 0.52f, 0.52f), Skin);
            CreatePart(rig, PrimitiveType.Sphere, "Helmet", new Vector3(0f, 0.92f, 0f), new Vector3(0.60f, 0.28f, 0.60f), Metal);
            CreatePart(rig, PrimitiveType.Cube, "Belt", new Vector3(0f, 0.05f, 0f), new Vector3(0.78f, 0.12f, 0.62f), Wood);
            CreatePart(rig, PrimitiveType.Cube, "Team Crest", new Vector3(0f, 0.32f, -0.38f), new Vector3(0.40f, 0.42f, 0.08f), teamColor);
            CreatePart(rig, PrimitiveType.Capsule, "Left Leg", new Vector3(-0.20f, -0.72f, 0f), new Vector3(0.20f, 0.45f, 0.20f), Metal);
            CreatePart(rig, PrimitiveType.Capsule, "Right Leg", new Vector3(0.20f, -0.72f, 0f), new Vector3(0.20f, 0.45f, 0.20f), Metal);
            CreatePart(rig, PrimitiveType.Capsule, "Soft Shadow", new Vector3(0f, -1.01f, 0f), new Vector3(0.72f, 0.018f, 0.72f), new Color(0.04f, 0.05f, 0.04f));

            switch (role)
            {
                case RtsUnitRole.Worker:
                    // Rotating -24 degrees about z tilts the handle's long axis away from
                    // vertical.
                    CreatePart(rig, PrimitiveType.Capsule, "Tool Handle", new Vector3(0.55f, 0f, 0f), new Vector3(0.09f, 0.72f, 0.09f), Wood).transform.localRotation =
                        Quaternion.Euler(0f, 0f, -24f);
                    CreatePart(rig, PrimitiveType.Cube, "Tool Head", new Vector3(0.82f, 0.52f, 0f), new Vector3(0.42f, 0.12f, 0.16f), Metal);
                    break;

                case RtsUnitRole.Archer:
                case RtsUnitRole.FemaleArcher:
                case RtsUnitRole.Crossbowman:
                case RtsUnitRole.LongbowRanger:
                    CreatePart(rig, PrimitiveType.Capsule, "Quiver", new Vector3(-0.42f, 0.18f, 0.22f), new Vector3(0.15f, 0.48f, 0.15f), Wood);
                    CreateBow(rig, new Vector3(0.55f, 0.10f, 0f));
                    break;

                case RtsUnitRole.Siege:
                    CreatePart(rig, PrimitiveType.Cube, "Siege Frame", new Vector3(0f, -0.30f, 0f), new Vector3(1.65f, 0.35f, 1.40f), Wood);
                    // A capsule's long axis is local y, and a 90-degree turn about x lays the ram
                    // along z.
                    CreatePart(rig, PrimitiveType.Capsule, "Ram", new Vector3(0f, 0.10f, 0.72f), new Vector3(0.28f, 1.10f, 0.28f), Metal).transform.localRotation =
                        Quaternion.Euler(90f, 0f, 0f);
                    break;

                case RtsUnitRole.Healer:
                    CreatePart(rig, PrimitiveType.Capsule, "Healing Staff", new Vector3(0.55f, 0f, 0f), new Vector3(0.08f, 0.9f, 0.08f), Wood);
                    CreatePart(rig, PrimitiveType.Sphere, "Healing Crystal", new Vector3(0.55f, 0.92f, 0f), Vector3.one * 0.28f, new Color(0.35f, 1f, 0.72f));
                    break;

                default:
                    CreateSword(rig, new Vector3(0.58f, 0.08f, 0f));
                    CreatePart(rig, PrimitiveType.Capsule, "Shield", new Vector3(-0.52f, 0.15f, 0f), new Vector3(0.42f, 0.10f, 0.42f), factionColor).transform.localRotation =
                        Quaternion.Euler(90f, 0f, 0f);

                    // Cavalry and SteppeLancer have no case of their own, so they reach default
                    // and get the sword and shield plus the horse parts.
                    if (role == RtsUnitRole.Cavalry || role == RtsUnitRole.SteppeLancer)
                    {
                        CreatePart(rig, PrimitiveType.Cube, "Horse Armor", new Vector3(0f, -0.20f, 0.52f), new Vector3(0.95f, 0.6f, 1.15f), Wood);
                        CreatePart(rig, PrimitiveType.Sphere, "Horse Head", new Vector3(0f, 0.05f, 1.18f), new Vector3(0.52f, 0.62f, 0.72f), new Color(0.33f, 0.18f, 0.09f));
                    }
                    break;
            }

            // The primitive rig is animated directly only when no sprite visual can be attached.
            if (!UnitWorldSpriteVisual.TryAttach(
                root,
                rig,
                team,
                role))
            {
                // The animator is given the primitive rig to drive, because no sprite visual took
                // over.
                root.AddComponent<RtsUnitVisualAnimator>().Initialize(rig);
            }

            // These checks keep a repeated DecorateUnit call from adding a duplicate component.
            if (root.GetComponent<RtsVisualFeedback>() == null)
            {
                root.AddComponent<RtsVisualFeedback>();
            }

            if (root.GetComponent<UnitPortraitBadge>() == null)
            {
                root.AddComponent<UnitPortraitBadge>();
            }
        }
    }
}

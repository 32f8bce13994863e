/*
 * Builds decorative figures from primitive shapes (citizens, supply carts, drilling soldiers and
 * horses) around the player's finished, living buildings, and moves them back and forth every
 * frame. Every four seconds Update calls RefreshIfNeeded, which reduces the building set to a type
 * signature and calls Rebuild only when that signature changes. Rebuild tears down every child of
 * visualRoot and refills the actors list through the Create methods, which all parent their
 * figures via CreateActorRoot. Update then reads daylight and the city alarm flag to decide which
 * figures are visible, how fast they move and where they face.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Lightweight readable city activity layer. It intentionally has no daily
    /// simulation, persistence schema, pathfinding, or economy contract.
    /// </summary>
    public sealed class CityLifeActivityController : MonoBehaviour
    {
        /// <summary>
        /// Per-figure animation state: the figure moves between the from and to endpoints, and the
        /// cart and soldier flags change its visibility, speed and bobbing.
        /// </summary>
        private sealed class AmbientActor
        {
            public Transform root;
            public Vector3 from;
            public Vector3 to;
            public float speed;
            /// <summary>
            /// Offset added to the ping-pong input, sway and bob, so figures with equal speed do
            /// not move in step.
            /// </summary>
            public float phase;
            public bool cart;
            public bool soldier;
            public bool civilian;
            public bool horse;
        }

        private readonly List<AmbientActor> actors = new List<AmbientActor>();
        private Transform visualRoot;
        /// <summary>
        /// Time.time of the next building scan; it starts at 0, so the first Update scans at once.
        /// </summary>
        private float nextRebuild;
        /// <summary>
        /// Starts at 0, which is also the signature of an empty building list, so no buildings
        /// means no rebuild.
        /// </summary>
        private int lastSignature;

        private void Awake()
        {
            visualRoot = new GameObject("City Life Ambient V1").transform;
            // Keeps identity local transform under the controller, so figure world positions are
            // set directly.
            visualRoot.SetParent(transform, false);
        }

        private void OnDestroy()
        {
            // Also removes the figures when only this component is destroyed and its GameObject
            // remains.
            if (visualRoot != null)
                Destroy(visualRoot.gameObject);
        }

        private void Update()
        {
            if (Time.time >= nextRebuild)
            {
                // Throttles the scene-wide FindObjectsByType scan to once per four seconds.
                nextRebuild = Time.time + 4f;
                RefreshIfNeeded();
            }

            float now = Time.time;
            // Without a day/night controller the city counts as full daylight.
            float daylight = DayNightController.Instance != null ? DayNightController.Instance.Daylight01 : 1f;
            bool night = daylight < 0.25f;
            bool alarm = RtsBuilding.CityAlarmActive;
            for (int i = 0; i < actors.Count; i++)
            {
                AmbientActor actor = actors[i];
                if (actor == null || actor.root == null)
                    continue;
                // Soldiers always show; other figures hide during an alarm or when daylight is
                // below 0.25, and carts also need daylight above 0.38, so at 0.3 citizens walk but
                // carts are hidden.
                bool active = actor.soldier || (!alarm && !night && (!actor.cart || daylight > 0.38f));
                // Calls SetActive only on a change, not every frame.
                if (actor.root.gameObject.activeSelf != active)
                    actor.root.gameObject.SetActive(active);
                if (!active)
                    continue;
                // Alarm soldiers run at 1.35; otherwise soldiers scale from 0.7 to 1 and others
                // from 0.35 to 1 with daylight.
                float speedFactor = actor.soldier
                    ? (alarm ? 1.35f : Mathf.Lerp(0.7f, 1f, daylight))
                    : Mathf.Lerp(0.35f, 1f, daylight);
                // PingPong turns the growing time value into a 0→1→0 wave; a citizen with speed
                // 0.055 in full daylight takes about 18 seconds per leg.
                float loop = Mathf.PingPong(now * actor.speed * speedFactor + actor.phase, 1f);
                Vector3 point = Vector3.Lerp(actor.from, actor.to, loop);
                if (actor.soldier)
                {
                    // Soldiers drift up to 0.35 on world x and 0.18 on z around their lerped
                    // point.
                    float sway = Mathf.Sin(now * 2.2f + actor.phase) * 0.35f;
                    point += new Vector3(sway, 0f, Mathf.Cos(now * 1.8f + actor.phase) * 0.18f);
                }
                actor.root.position = point;

                Vector3 travel = loop < 0.5f ? actor.to - actor.from : actor.from - actor.to;
                // Flattened so the figure only turns around the vertical axis.
                travel.y = 0f;
                // Skips a near-zero direction, when the endpoints lie within 0.1 units, because
                // LookRotation needs a usable vector.
                if (travel.sqrMagnitude > 0.01f)
                {
                    Quaternion target = Quaternion.LookRotation(travel.normalized, Vector3.up);
                    // Eases toward the heading instead of snapping.
                    actor.root.rotation = Quaternion.Slerp(actor.root.rotation, target, Time.deltaTime * 5f);
                }

                // Non-cart figures hop between 0 and 0.035 units about twice a second; carts stay
                // flat.
                float bob = actor.cart ? 0f : Mathf.Abs(Mathf.Sin(now * 6f + actor.phase)) * 0.035f;
                Vector3 local = actor.root.localPosition;
                // Replaces the lerped height, so figures sit at the parent's height plus bob
                // rather than at the buildings' heights.
                local.y = bob;
                actor.root.localPosition = local;
            }
        }

        private void RefreshIfNeeded()
        {
            // Only finished, living player buildings count.
            List<RtsBuilding> buildings = UnityEngine.Object.FindObjectsByType<RtsBuilding>()
                .Where(b => b != null && b.Team == RtsTeam.Player && b.IsAlive && !b.IsUnderConstruction)
                .ToList();
            // Count and types folded with factor 31; types 0 and 3 give (2*31+0)*31+3 = 1925.
            // Positions are ignored, so moved buildings do not trigger a rebuild.
            int signature = buildings.Count;
            foreach (RtsBuilding building in buildings)
                signature = (signature * 31) + (int)building.Type;
            if (signature == lastSignature)
                return;
            lastSignature = signature;
            Rebuild(buildings);
        }

        private void Rebuild(List<RtsBuilding> buildings)
        {
            // Walks children backwards; Destroy is deferred, so old figures stay until the end of
            // the frame.
            for (int i = visualRoot.childCount - 1; i >= 0; i--)
                Destroy(visualRoot.GetChild(i).gameObject);
            actors.Clear();

            // Only the first building of each type is used; duplicates change the signature but
            // add no figures.
            RtsBuilding center = buildings.FirstOrDefault(b => b.Type == RtsBuildingType.TownCenter);
            RtsBuilding market = buildings.FirstOrDefault(b => b.Type == RtsBuildingType.Market);
            RtsBuilding granary = buildings.FirstOrDefault(b => b.Type == RtsBuildingType.Granary);
            RtsBuilding lumber = buildings.FirstOrDefault(b => b.Type == RtsBuildingType.LumberCamp);
            RtsBuilding mining = buildings.FirstOrDefault(b => b.Type == RtsBuildingType.MiningCamp);
            RtsBuilding barracks = buildings.FirstOrDefault(b => b.Type == RtsBuildingType.Barracks);
            RtsBuilding stable = buildings.FirstOrDefault(b => b.Type == RtsBuildingType.Stable);
            RtsBuilding armory = buildings.FirstOrDefault(b => b.Type == RtsBuildingType.Armory);

            List<RtsBuilding> homes = new RtsBuilding[] { center, market, granary, lumber, mining }
                .Where(b => b != null).ToList();
            // Two citizens per home, clamped to 2..10; the loop runs only with at least two homes.
            // With 3 homes, i=0..5 pair 0→1, 1→2, 2→1, 0→2, and i=4 and i=5 pick the same home
            // twice and are skipped, giving 4 citizens.
            int citizens = Mathf.Min(10, Mathf.Max(2, homes.Count * 2));
            for (int i = 0; i < citizens && homes.Count >= 2; i++)
            {
                RtsBuilding a = homes[i % homes.Count];
                RtsBuilding b = homes[(i + 1 + i / 2) % homes.Count];
                if (a == b)
                    continue;
                // Different offset indices spread the start and end points around each building.
                Vector3 from = a.transform.position + Offset(i, 0.9f);
                Vector3 to = b.transform.position + Offset(i + 3, 0.9f);
                CreateCitizen(i, from, to);
            }

            if (market != null)
            {
                // Each of up to three depots, armory included, gets a cart shuttling from the
                // market.
                List<RtsBuilding> depots = new RtsBuilding[] { granary, lumber, mining, armory }
                    .Where(b => b != null).Take(3).ToList();
                for (int i = 0; i < depots.Count; i++)
                    CreateCart(i, market.transform.position + Offset(i, 1.2f), depots[i].transform.position + Offset(i + 5, 1.2f));
            }

            if (barracks != null)
            {
                // Six soldiers in a row spaced 0.72 apart, x from -1.8 to 1.8, marching between z
                // -3.2 and -1.6; without barracks an armory hosts four.
                for (int i = 0; i < 6; i++)
                    CreateDrillSoldier(i, barracks.transform.position + new Vector3((i - 2.5f) * 0.72f, 0f, -3.2f),
                        barracks.transform.position + new Vector3((i - 2.5f) * 0.72f, 0f, -1.6f));
            }
            else if (armory != null)
            {
                for (int i = 0; i < 4; i++)
                    CreateDrillSoldier(i, armory.transform.position + new Vector3((i - 1.5f) * 0.72f, 0f, -2.8f),
                        armory.transform.position + new Vector3((i - 1.5f) * 0.72f, 0f, -1.4f));
            }

            if (stable != null)
            {
                // Two horses side by side at x -1.2 and 1.2.
                for (int i = 0; i < 2; i++)
                    CreateHorse(i, stable.transform.position + new Vector3(-1.2f + i * 2.4f, 0f, -3.2f),
                        stable.transform.position + new Vector3(-1.2f + i * 2.4f, 0f, -1.6f));
            }
        }

        /// <summary>
        /// Point on a circle at index × 137°, close to the golden angle, so successive indices
        /// spread evenly; index 1 with radius 0.9 gives about (-0.66, 0, 0.61).
        /// </summary>
        private static Vector3 Offset(int index, float radius)
        {
            float angle = index * 137f * Mathf.Deg2Rad;
            return new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
        }

        private void CreateCitizen(int index, Vector3 from, Vector3 to)
        {
            Transform root = CreateActorRoot("Ambient Citizen " + index);
            CreatePart(root, PrimitiveType.Cylinder, "Body", new Vector3(0f, 0.48f, 0f),
                new Vector3(0.16f, 0.48f, 0.16f), new Color(0.44f, 0.25f, 0.12f));
            CreatePart(root, PrimitiveType.Sphere, "Head", new Vector3(0f, 1.02f, 0f),
                Vector3.one * 0.24f, new Color(0.67f, 0.51f, 0.35f));
            CreatePart(root, PrimitiveType.Cube, "Cloth", new Vector3(0f, 0.55f, -0.1f),
                new Vector3(0.38f, 0.58f, 0.08f), index % 2 == 0 ? new Color(0.25f, 0.37f, 0.20f) : new Color(0.36f, 0.25f, 0.17f));
            // Speed rises with index, from 0.055 for index 0 to 0.082 for index 9.
            actors.Add(new AmbientActor { root = root, from = from, to = to,
                speed = 0.055f + index * 0.003f, phase = index * 0.17f, civilian = true });
        }

        private void CreateDrillSoldier(int index, Vector3 from, Vector3 to)
        {
            Transform root = CreateActorRoot("Ambient Drill Soldier " + index);
            CreatePart(root, PrimitiveType.Cylinder, "Body", new Vector3(0f, 0.52f, 0f),
                new Vector3(0.18f, 0.52f, 0.18f), new Color(0.34f, 0.13f, 0.06f));
            CreatePart(root, PrimitiveType.Sphere, "Head", new Vector3(0f, 1.08f, 0f),
                Vector3.one * 0.24f, new Color(0.64f, 0.48f, 0.32f));
            CreatePart(root, PrimitiveType.Cylinder, "Spear", new Vector3(0.24f, 0.72f, 0f),
                new Vector3(0.025f, 0.78f, 0.025f), new Color(0.31f, 0.24f, 0.15f));
            actors.Add(new AmbientActor { root = root, from = from, to = to,
                speed = 0.2f, phase = index * 0.11f, soldier = true });
        }

        private void CreateHorse(int index, Vector3 from, Vector3 to)
        {
            Transform root = CreateActorRoot("Ambient Stable Horse " + index);
            Color brown = new Color(0.31f, 0.18f, 0.09f);
            CreatePart(root, PrimitiveType.Cube, "Horse Body", new Vector3(0f, 0.62f, 0f), new Vector3(0.72f, 0.45f, 0.32f), brown);
            CreatePart(root, PrimitiveType.Cube, "Horse Neck", new Vector3(0f, 0.86f, 0.30f), new Vector3(0.24f, 0.52f, 0.24f), brown).transform.localRotation = Quaternion.Euler(-20f, 0f, 0f);
            CreatePart(root, PrimitiveType.Sphere, "Horse Head", new Vector3(0f, 1.08f, 0.48f), new Vector3(0.32f, 0.25f, 0.38f), brown);
            // Four legs, one per corner from the ±1 combinations of sx and sz.
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                    CreatePart(root, PrimitiveType.Cylinder, "Horse Leg", new Vector3(sx * 0.22f, 0.27f, sz * 0.20f), new Vector3(0.055f, 0.32f, 0.055f), new Color(0.24f, 0.13f, 0.06f));
            actors.Add(new AmbientActor { root = root, from = from, to = to,
                speed = 0.08f, phase = index * 0.35f, horse = true });
        }

        private void CreateCart(int index, Vector3 from, Vector3 to)
        {
            Transform root = CreateActorRoot("Ambient Supply Cart " + index);
            CreatePart(root, PrimitiveType.Cube, "Cart Bed", new Vector3(0f, 0.42f, 0f), new Vector3(1.05f, 0.18f, 0.68f), new Color(0.34f, 0.18f, 0.07f));
            for (int side = -1; side <= 1; side += 2)
            {
                GameObject wheel = CreatePart(root, PrimitiveType.Cylinder, "Wheel",
                    new Vector3(side * 0.56f, 0.30f, 0f), new Vector3(0.34f, 0.08f, 0.34f), new Color(0.22f, 0.11f, 0.045f));
                // A Unity cylinder's axis is local Y; turning it 90° about Z lays it on its side
                // as a wheel.
                wheel.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            }
            for (int i = -1; i <= 1; i++)
                CreatePart(root, PrimitiveType.Cube, "Supply Box", new Vector3(i * 0.28f, 0.64f, 0f), new Vector3(0.24f, 0.28f, 0.28f), new Color(0.42f, 0.25f, 0.10f));
            actors.Add(new AmbientActor { root = root, from = from, to = to,
                speed = 0.035f + index * 0.004f, phase = index * 0.23f, cart = true });
        }

        /// <summary>
        /// Parenting under visualRoot lets Rebuild's child sweep remove the whole figure.
        /// </summary>
        private Transform CreateActorRoot(string name)
        {
            Transform root = new GameObject(name).transform;
            root.SetParent(visualRoot, false);
            return root;
        }

        private static GameObject CreatePart(Transform parent, PrimitiveType primitive, string name,
            Vector3 localPosition, Vector3 localScale, Color color)
        {
            GameObject part = GameObject.CreatePrimitive(primitive);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = localScale;
            // CreatePrimitive adds a collider; destroying it keeps the decorative figures out of
            // physics and raycasts.
            Collider collider = part.GetComponent<Collider>();
            if (collider != null)
                Destroy(collider);
            Renderer renderer = part.GetComponent<Renderer>();
            if (renderer != null)
                renderer.material.color = color;
            return part;
        }
    }
}

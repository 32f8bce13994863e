/*
 * Gives a siege unit one of three modes, each with its own damage scaling, on-hit special and
 * decorative model. Initialize finds the sibling RtsUnit, configures it for the mode and rebuilds
 * the model. OnBuildingHit and the ladder transfer read owner.Team, so Initialize must run before
 * any hit. ModifyBuildingDamage scales damage before it lands. OnBuildingHit then runs the
 * catapult splash or the ladder wall transfer, and both specials share one cooldown.
 */
namespace RtsPrototype
{
    using System.Linq;
    using UnityEngine;
    using UnityEngine.AI;

    public sealed class SiegeEngineSpecialization : MonoBehaviour
    {
        private RtsUnit owner;
        /// <summary>
        /// Shared cooldown deadline for both specials; it starts at zero, so the first qualifying
        /// hit always fires.
        /// </summary>
        private float nextSpecialTime;

        public SiegeEngineMode Mode { get; private set; } = SiegeEngineMode.Catapult;
        /// <summary>
        /// Any mode other than ram or catapult falls through to the ladder label.
        /// </summary>
        public string DisplayName => Mode == SiegeEngineMode.BatteringRam ? "XE PHÁ CỔNG" : Mode == SiegeEngineMode.Catapult ? "MÁY BẮN ĐÁ" : "THANG CÔNG THÀNH";

        public void Initialize(SiegeEngineMode mode)
        {
            owner = GetComponent<RtsUnit>();
            Mode = mode;
            // If no RtsUnit is attached, unit configuration is skipped but the model is still
            // rebuilt.
            owner?.ConfigureSiegeSpecialization(mode);
            RebuildVisual();
        }

        // Ram phá cổng nặng hơn; thang chỉ gây ít sát thương lên công trình không phải tường.
        public float ModifyBuildingDamage(RtsBuilding building, float resolvedDamage)
        {
            if (building == null) return resolvedDamage;
            // Each rule lookup falls back to 1 when absent, so an unconfigured mode leaves damage
            // unchanged.
            float multiplier = ThreeKingdomsGameData.GetSiegeRule(Mode == SiegeEngineMode.BatteringRam ? "ram_damage_multiplier" : Mode == SiegeEngineMode.Catapult ? "catapult_damage_multiplier" : "ladder_damage_multiplier", 1f);
            // With defaults, a ram hitting a gate gets 1 × 1.55, so 100 damage becomes 155.
            if (Mode == SiegeEngineMode.BatteringRam && building.Type == RtsBuildingType.Gate) multiplier *= ThreeKingdomsGameData.GetSiegeRule("ram_gate_multiplier", 1.55f);
            // A ladder hitting anything but a wall keeps 35%, so 100 becomes 35.
            if (Mode == SiegeEngineMode.AssaultLadder && building.Type != RtsBuildingType.Wall) multiplier *= 0.35f;
            // The 0.1 floor keeps at least 10% of the resolved damage even if a rule is set to
            // zero or below.
            return resolvedDamage * Mathf.Max(0.1f, multiplier);
        }

        public void OnBuildingHit(RtsBuilding building, float appliedDamage)
        {
            // The cooldown is checked before the mode, and a ladder hitting a non-wall does not
            // start it.
            if (building == null || Time.time < nextSpecialTime) return;
            if (Mode == SiegeEngineMode.Catapult)
            {
                nextSpecialTime = Time.time + ThreeKingdomsGameData.GetSiegeRule("catapult_splash_cooldown", 2.8f);
                // With defaults, a 100-damage hit splashes 32 onto each nearby enemy building.
                float splash = appliedDamage * ThreeKingdomsGameData.GetSiegeRule("catapult_splash_ratio", .32f);
                foreach (RtsBuilding other in FindObjectsByType<RtsBuilding>())
                {
                    if (other == null || other == building || !other.IsAlive || other.Team == owner.Team) continue;
                    // The squared limit is about 4.2 units from the struck building; the building
                    // that was hit and the engine's own team are excluded.
                    if ((other.transform.position - building.transform.position).sqrMagnitude <= 17.639997f)
                        other.TakeSiegeDamage(splash, 1f);
                }
            }
            else if (Mode == SiegeEngineMode.AssaultLadder && building.Type == RtsBuildingType.Wall)
            {
                nextSpecialTime = Time.time + ThreeKingdomsGameData.GetSiegeRule("ladder_assault_cooldown", 8f);
                TransferInfantryAcrossWall(building);
            }
        }

        private void TransferInfantryAcrossWall(RtsBuilding wall)
        {
            // Defaults to 3 units per assault; the rule value is rounded to the nearest whole
            // number.
            int count = Mathf.RoundToInt(ThreeKingdomsGameData.GetSiegeRule("ladder_units_per_assault", 3f));
            Vector3 towardEnemy = wall.transform.position - transform.position;
            towardEnemy.y = 0f;
            // When the engine sits almost on the wall's centre, its facing replaces the degenerate
            // direction.
            if (towardEnemy.sqrMagnitude < 0.1f) towardEnemy = transform.forward;
            towardEnemy.Normalize();
            // The landing point lies 3.4 units past the wall centre, on the side away from the
            // engine.
            Vector3 destination = wall.transform.position + towardEnemy * 3.4f;
            int moved = 0;
            // Candidates are friendly foot units within 6.5 units of the engine, taken nearest the
            // wall first.
            foreach (RtsUnit unit in FindObjectsByType<RtsUnit>().Where(u => u != null && u.Exists && u.Team == owner.Team
                && u.Role != RtsUnitRole.Siege && u.Role != RtsUnitRole.Cavalry && u.Role != RtsUnitRole.SteppeLancer
                && (u.transform.position - transform.position).sqrMagnitude <= 42.25f).OrderBy(u => (u.transform.position - wall.transform.position).sqrMagnitude))
            {
                if (moved >= count) break;
                // Slots spread per success: 0 → (−0.7, 0), 1 → (0, 0.6), 2 → (0.7, 0). A failed
                // sample or relocation does not advance moved, so the next unit retries the same
                // slot.
                if (NavMesh.SamplePosition(destination + new Vector3((moved - 1) * .7f, 0f, moved % 2 * .6f), out NavMeshHit hit, 2.5f, NavMesh.AllAreas) && unit.RelocateForSiege(hit.position))
                { FloatingCombatText.Show(wall.transform.position + Vector3.up * 1.8f, "LEO THÀNH", new Color(1f, .72f, .18f)); moved++; }
            }
            if (moved > 0) GameEventLog.Instance?.Add("Thang công thành đưa " + moved + " bộ binh vượt tuyến tường.");
        }

        private void RebuildVisual()
        {
            // Removing the previous model keeps repeated Initialize calls from stacking parts.
            Transform old = transform.Find("Siege Specialization Visual");
            if (old != null) Destroy(old.gameObject);
            GameObject root = new GameObject("Siege Specialization Visual"); root.transform.SetParent(transform, false);
            Color wood = new Color(.31f, .16f, .065f), iron = new Color(.24f, .25f, .24f);
            if (Mode == SiegeEngineMode.BatteringRam)
            { Create(root.transform, PrimitiveType.Cube, "Ram Beam", new Vector3(0, -.05f, .65f), new Vector3(.32f, .32f, 2.4f), wood); Create(root.transform, PrimitiveType.Cube, "Iron Head", new Vector3(0, -.05f, 1.85f), new Vector3(.42f, .42f, .38f), iron); }
            else if (Mode == SiegeEngineMode.Catapult)
            { Create(root.transform, PrimitiveType.Cube, "Throw Arm", new Vector3(0, .55f, .2f), new Vector3(.18f, 1.8f, .18f), wood).transform.localRotation = Quaternion.Euler(32, 0, 0); Create(root.transform, PrimitiveType.Sphere, "Stone Shot", new Vector3(0, 1.25f, -.25f), Vector3.one * .42f, new Color(.35f, .34f, .31f)); }
            else
            { Create(root.transform, PrimitiveType.Cube, "Ladder Left", new Vector3(-.38f, .45f, .15f), new Vector3(.12f, 2.5f, .12f), wood); Create(root.transform, PrimitiveType.Cube, "Ladder Right", new Vector3(.38f, .45f, .15f), new Vector3(.12f, 2.5f, .12f), wood); for (int i = -3; i <= 3; i++) Create(root.transform, PrimitiveType.Cube, "Ladder Rung", new Vector3(0, .45f + i * .34f, .15f), new Vector3(.88f, .08f, .08f), wood); }
        }
        /// <summary>
        /// Colliders are destroyed so decorative parts add no physics shapes, and setting
        /// material.color gives each part its own material instance.
        /// </summary>
        private static GameObject Create(Transform parent, PrimitiveType primitive, string name, Vector3 position, Vector3 scale, Color color)
        { GameObject g = GameObject.CreatePrimitive(primitive); g.name = name; g.transform.SetParent(parent, false); g.transform.localPosition = position; g.transform.localScale = scale; Destroy(g.GetComponent<Collider>()); g.GetComponent<Renderer>().material.color = color; return g; }
    }
}

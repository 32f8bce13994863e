/*
 * Turns a unit count, spacing, facing direction and formation type into world-space slot positions
 * on the horizontal plane around a center point. CreateFormation scales spacing by the formation's
 * visual-spacing record, then builds a line, a grid (via CreateGrid), goose or crane wings, or a
 * trailing V. CreateDirectedFormation first clamps a desired frontage width, derives a spacing
 * from it, and sends all types except Grid back through CreateFormation; Grid goes to
 * CreateDirectedGrid. Facing is flattened to the horizontal plane, and right is taken as up ×
 * forward.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public static class FormationPlanner
    {
        public static IReadOnlyList<Vector3> CreateFormation(Vector3 center, int count, float spacing, Vector3 forward, RtsFormationType type)
        {
            // The record's multiplier is clamped to 0.65–1.8 before use, so a missing record
            // leaves spacing unchanged.
            FormationVisualSpacingDataRecord visual = ThreeKingdomsGameData.GetFormationVisualSpacing(type);
            if (visual != null)
            {
                spacing *= Mathf.Clamp(visual.spacing_multiplier, 0.65f, 1.8f);
            }

            if (type == RtsFormationType.Grid)
            {
                return CreateGrid(center, count, spacing, forward);
            }

            List<Vector3> positions = new List<Vector3>(Mathf.Max(0, count));
            Vector3 forwardOnPlane = Vector3.ProjectOnPlane(forward, Vector3.up).normalized;
            // A vertical or zero facing projects to near zero, so world forward is used to keep
            // right and the offsets defined.
            if (forwardOnPlane.sqrMagnitude < 0.001f)
            {
                forwardOnPlane = Vector3.forward;
            }

            Vector3 right = Vector3.Cross(Vector3.up, forwardOnPlane).normalized;
            if (type == RtsFormationType.Line)
            {
                // Despite its name, this holds the full line width; the slots run from -width/2 to
                // +width/2, e.g. count 3 and spacing 2 give offsets -2, 0, 2.
                float halfWidth = (count - 1) * spacing;
                for (int i = 0; i < count; i++)
                {
                    positions.Add(center + right * (i * spacing - halfWidth * 0.5f));
                }

                return positions;
            }

            if (type == RtsFormationType.GooseWing || type == RtsFormationType.CraneWing)
            {
                if (count <= 0)
                {
                    return positions;
                }

                positions.Add(center);
                for (int i = 1; i < count; i++)
                {
                    // Slots alternate left then right with growing rank: i = 1, 2, 3, 4 give side
                    // 1, 1, 2, 2 and signs -1, +1, -1, +1.
                    int side = (i + 1) / 2;
                    float sideSign = i % 2 == 1 ? -1f : 1f;
                    // Goose wings sweep back by 0.55 × side × spacing and crane wings reach
                    // forward by 0.45; for spacing 2 at i = 3, the slot is 4 left and 2.2 behind.
                    float alongForward = type == RtsFormationType.GooseWing ? -side * spacing * 0.55f : side * spacing * 0.45f;
                    positions.Add(center + right * sideSign * side * spacing + forwardOnPlane * alongForward);
                }

                return positions;
            }

            positions.Add(center);
            for (int i = 1; i < count; i++)
            {
                int side = (i + 1) / 2;
                float sideSign = i % 2 == 1 ? -1f : 1f;
                // Each rank steps back as far as it steps sideways, giving a V at 45 degrees
                // behind the center.
                positions.Add(center + right * sideSign * side * spacing + forwardOnPlane * (-side) * spacing);
            }

            return positions;
        }

        public static IReadOnlyList<Vector3> CreateDirectedFormation(Vector3 center, int count, float spacing, Vector3 forward, RtsFormationType type, float desiredWidth)
        {
            if (count <= 0)
            {
                return new List<Vector3>();
            }

            Vector3 forwardOnPlane = Vector3.ProjectOnPlane(forward, Vector3.up).normalized;
            if (forwardOnPlane.sqrMagnitude < 0.001f)
            {
                forwardOnPlane = Vector3.forward;
            }

            // For count 5 and spacing 2, minWidth is 4 and maxWidth is 8, so a desired width of 12
            // is clamped to 8.
            float minWidth = Mathf.Max(spacing, spacing * Mathf.Min(count - 1, 2));
            float maxWidth = Mathf.Max(minWidth, spacing * Mathf.Max(2, count - 1));
            float clampedWidth = Mathf.Clamp(desiredWidth, minWidth, maxWidth);
            if (type == RtsFormationType.Line)
            {
                // With width 8 over 4 gaps, the line spacing is 2, held within 0.75–2.4 × spacing;
                // CreateFormation then applies the visual multiplier to this value.
                float lineSpacing = count <= 1 ? spacing : Mathf.Clamp(clampedWidth / (count - 1), spacing * 0.75f, spacing * 2.4f);
                return CreateFormation(center, count, lineSpacing, forwardOnPlane, type);
            }

            if (type == RtsFormationType.Grid)
            {
                // The multiplier is applied here because CreateDirectedGrid does not go through
                // CreateFormation; clampedWidth was already computed from the unscaled spacing.
                FormationVisualSpacingDataRecord gridVisual = ThreeKingdomsGameData.GetFormationVisualSpacing(type);
                if (gridVisual != null)
                {
                    spacing *= Mathf.Clamp(gridVisual.spacing_multiplier, 0.65f, 1.8f);
                }

                return CreateDirectedGrid(center, count, spacing, forwardOnPlane, clampedWidth);
            }

            // Rank count on each side; count 5 gives 2, so width 8 spreads over 4 slots, giving a
            // spacing of 2, held within 0.8–2.0 × spacing.
            int estimatedSideSlots = Mathf.Max(1, Mathf.CeilToInt((count - 1) * 0.5f));
            float wingSpacing = Mathf.Clamp(clampedWidth / Mathf.Max(1, estimatedSideSlots * 2), spacing * 0.8f, spacing * 2.0f);
            return CreateFormation(center, count, wingSpacing, forwardOnPlane, type);
        }

        private static IReadOnlyList<Vector3> CreateDirectedGrid(Vector3 center, int count, float spacing, Vector3 forward, float desiredWidth)
        {
            List<Vector3> positions = new List<Vector3>(Mathf.Max(0, count));
            if (count <= 0)
            {
                return positions;
            }

            // Column count is the number of spacing steps that fit the width, plus one, capped at
            // count; spacing is floored at 0.1 to avoid dividing by zero.
            int columns = Mathf.Clamp(Mathf.RoundToInt(desiredWidth / Mathf.Max(0.1f, spacing)) + 1, 1, count);
            int rows = Mathf.CeilToInt(count / (float)columns);
            // forward is used as given, because CreateDirectedFormation already flattened and
            // normalized it.
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
            float depth = (rows - 1) * spacing;
            for (int i = 0; i < count; i++)
            {
                int row = i / columns;
                int col = i % columns;
                // Each row is centered on its own item count, so a short last row sits in the
                // middle: count 7 with 3 columns puts the seventh slot on the center line.
                int itemsInRow = Mathf.Min(columns, count - row * columns);
                float rowWidth = (itemsInRow - 1) * spacing;
                float right01 = col * spacing - rowWidth * 0.5f;
                // Row 0 gets the most negative forward offset, so filling starts at the rear rank.
                float forward01 = row * spacing - depth * 0.5f;
                positions.Add(center + right * right01 + forward * forward01);
            }

            return positions;
        }

        public static IReadOnlyList<Vector3> CreateGrid(Vector3 center, int count, float spacing, Vector3 forward)
        {
            List<Vector3> positions = new List<Vector3>(Mathf.Max(0, count));
            if (count <= 0)
            {
                return positions;
            }

            // Columns are ceil(sqrt(count)); count 5 gives 3 columns and 2 rows.
            int columns = Mathf.CeilToInt(Mathf.Sqrt(count));
            int rows = Mathf.CeilToInt(count / (float)columns);
            Vector3 forwardOnPlane = Vector3.ProjectOnPlane(forward, Vector3.up).normalized;
            if (forwardOnPlane.sqrMagnitude < 0.001f)
            {
                forwardOnPlane = Vector3.forward;
            }

            Vector3 right = Vector3.Cross(Vector3.up, forwardOnPlane).normalized;
            float width = (columns - 1) * spacing;
            float depth = (rows - 1) * spacing;

            for (int i = 0; i < count; i++)
            {
                int row = i / columns;
                int col = i % columns;
                // Offsets use the full column width, so a short last row is left-aligned: count 5
                // puts its last two slots at -spacing and 0.
                Vector3 offset = right * (col * spacing - width * 0.5f) + forwardOnPlane * (row * spacing - depth * 0.5f);
                positions.Add(center + offset);
            }

            return positions;
        }
    }
}

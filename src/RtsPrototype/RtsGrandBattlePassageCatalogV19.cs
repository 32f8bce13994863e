/*
 * Holds fixed world positions for eight compass directions around the origin. Each direction pairs
 * a city center and an arrival point with two city-side lane gates and two matching gates near
 * CENTRAL. Layouts are looked up by direction index, which must equal their array position.
 * Validate checks that rule, that there are exactly eight layouts, and that each pair of lane
 * gates is at least one unit apart.
 */
using System;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Authoritative V19 geometry for the 8 strategic gorges.
    /// Every city has exactly two gates; CENTRAL has exactly two reciprocal
    /// gates for each city.
    /// </summary>
    public static class RtsGrandBattlePassageCatalogV19
    {
        /// <summary>
        /// Serializable so Unity can show and store a copy of it; the fields are public and
        /// mutable.
        /// </summary>
        [Serializable]
        public sealed class Layout
        {
            public int DirectionIndex;
            public string DirectionName;
            public Vector3 CityCenter;
            public Vector3 CityArrival;
            public Vector3 CityLane1Gate;
            public Vector3 CityLane2Gate;
            public Vector3 CentralLane1Gate;
            public Vector3 CentralLane2Gate;

            public Layout(int directionIndex, string directionName,
                          Vector3 cityCenter, Vector3 cityArrival,
                          Vector3 cityLane1Gate, Vector3 cityLane2Gate,
                          Vector3 centralLane1Gate, Vector3 centralLane2Gate)
            {
                DirectionIndex = directionIndex;
                DirectionName = directionName;
                CityCenter = cityCenter;
                CityArrival = cityArrival;
                CityLane1Gate = cityLane1Gate;
                CityLane2Gate = cityLane2Gate;
                CentralLane1Gate = centralLane1Gate;
                CentralLane2Gate = centralLane2Gate;
            }
        }

        /// <summary>
        /// City centers lie 10000 from the origin: index 0 on +Z, 2 on +X, 4 on -Z, 6 on -X, and
        /// the diagonals at 7071.068 per axis (10000/√2). Arrivals sit 9492 out along the same ray,
        /// city gates at 9552 with a ±54 sideways offset, and CENTRAL gates about 1920 out with
        /// ±120.
        /// </summary>
        static readonly Layout[] layouts = new[]
        {
            new Layout(0, "BẮC",       new Vector3(0f, 0f, 10000f), new Vector3(0f, 0f, 9492f), new Vector3(-54f, 0f, 9552f), new Vector3(54f, 0f, 9552f), new Vector3(-120f, 0f, 1920f), new Vector3(120f, 0f, 1920f)),
            new Layout(1, "ĐÔNG BẮC",  new Vector3(7071.068f, 0f, 7071.068f), new Vector3(6711.858f, 0f, 6711.858f), new Vector3(6716.100f, 0f, 6792.468f), new Vector3(6792.468f, 0f, 6716.100f), new Vector3(1272.792f, 0f, 1442.498f), new Vector3(1442.498f, 0f, 1272.792f)),
            new Layout(2, "ĐÔNG",      new Vector3(10000f, 0f, 0f), new Vector3(9492f, 0f, 0f), new Vector3(9552f, 0f, 54f), new Vector3(9552f, 0f, -54f), new Vector3(1920f, 0f, 120f), new Vector3(1920f, 0f, -120f)),
            new Layout(3, "ĐÔNG NAM",  new Vector3(7071.068f, 0f, -7071.068f), new Vector3(6711.858f, 0f, -6711.858f), new Vector3(6792.468f, 0f, -6716.100f), new Vector3(6716.100f, 0f, -6792.468f), new Vector3(1442.498f, 0f, -1272.792f), new Vector3(1272.792f, 0f, -1442.498f)),
            new Layout(4, "NAM",       new Vector3(0f, 0f, -10000f), new Vector3(0f, 0f, -9492f), new Vector3(54f, 0f, -9552f), new Vector3(-54f, 0f, -9552f), new Vector3(120f, 0f, -1920f), new Vector3(-120f, 0f, -1920f)),
            new Layout(5, "TÂY NAM",   new Vector3(-7071.068f, 0f, -7071.068f), new Vector3(-6711.858f, 0f, -6711.858f), new Vector3(-6716.100f, 0f, -6792.468f), new Vector3(-6792.468f, 0f, -6716.100f), new Vector3(-1272.792f, 0f, -1442.498f), new Vector3(-1442.498f, 0f, -1272.792f)),
            new Layout(6, "TÂY",       new Vector3(-10000f, 0f, 0f), new Vector3(-9492f, 0f, 0f), new Vector3(-9552f, 0f, -54f), new Vector3(-9552f, 0f, 54f), new Vector3(-1920f, 0f, -120f), new Vector3(-1920f, 0f, 120f)),
            new Layout(7, "TÂY BẮC",   new Vector3(-7071.068f, 0f, 7071.068f), new Vector3(-6711.858f, 0f, 6711.858f), new Vector3(-6792.468f, 0f, 6716.100f), new Vector3(-6716.100f, 0f, 6792.468f), new Vector3(-1442.498f, 0f, 1272.792f), new Vector3(-1272.792f, 0f, 1442.498f))
        };

        /// <summary>
        /// Always 8 for this array, the count that Validate requires.
        /// </summary>
        public static int Count { get { return layouts.Length; } }

        public static bool TryGetByDirection(int directionIndex, out Layout layout)
        {
            layout = null;
            // Out-of-range indexes return false with layout null instead of throwing.
            if (directionIndex < 0 || directionIndex >= layouts.Length) return false;
            var item = layouts[directionIndex];
            // A layout whose stored DirectionIndex disagrees with its slot is refused rather than
            // returned under the wrong direction.
            if (item == null || item.DirectionIndex != directionIndex) return false;
            layout = item;
            return true;
        }

        /// <summary>Integrity check of the catalog.</summary>
        public static bool Validate(out string reason)
        {
            if (layouts == null || layouts.Length != 8)
            {
                reason = "Passage catalog must contain exactly 8 strategic directions.";
                return false;
            }
            for (int i = 0; i < layouts.Length; i++)
            {
                var layout = layouts[i];
                if (layout == null) { reason = "Null layout at strategic direction " + i + "."; return false; }
                if (layout.DirectionIndex != i) { reason = "Direction index mismatch at catalog position " + i + "."; return false; }
                // sqrMagnitude < 1 means the gates are less than one world unit apart; the
                // catalog's city gates are 108 apart.
                if ((layout.CityLane1Gate - layout.CityLane2Gate).sqrMagnitude < 1f) { reason = "City lane 1 and lane 2 overlap at direction " + i + "."; return false; }
                if ((layout.CentralLane1Gate - layout.CentralLane2Gate).sqrMagnitude < 1f) { reason = "CENTRAL lane 1 and lane 2 overlap at direction " + i + "."; return false; }
            }
            reason = "PASS";
            return true;
        }
    }
}

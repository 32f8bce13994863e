/*
 * An immutable order that moves a set of units to one destination point, carrying a sequence
 * number and a flag for whether the order is queued.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public readonly struct MoveCommand
    {
        public readonly uint Sequence;
        public readonly IReadOnlyList<int> UnitIds;
        public readonly Vector3 Destination;
        public readonly bool Queued;

        /// <summary>
        /// queued defaults to false. The unit id list is stored as given, so the caller should not
        /// change it afterwards.
        /// </summary>
        public MoveCommand(uint sequence, IReadOnlyList<int> unitIds, Vector3 destination, bool queued = false)
        {
            Sequence = sequence;
            UnitIds = unitIds;
            Destination = destination;
            Queued = queued;
        }
    }
}

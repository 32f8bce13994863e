/*
 * An immutable attack order that carries a sequence number, the ids of the ordered units and the
 * combat id of their target.
 */
using System.Collections.Generic;

namespace RtsPrototype
{
    /// <summary>
    /// Attack Command
    /// Target cua lenh tan cong.
    /// </summary>
    public readonly struct AttackCommand
    {
        public readonly uint Sequence;
        public readonly IReadOnlyList<int> UnitIds;
        public readonly int TargetCombatId;

        public AttackCommand(
            uint sequence,
            IReadOnlyList<int> unitIds,
            int targetCombatId)
        {
            Sequence = sequence;
            UnitIds = unitIds;
            TargetCombatId = targetCombatId;
        }
    }
}

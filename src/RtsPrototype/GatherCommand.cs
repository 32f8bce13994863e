using System.Collections.Generic;

namespace RtsPrototype
{
    /// <summary>
    /// An immutable gather order. NodeId and ResourceType are those of the node that was clicked,
    /// even when the workers were spread across the nodes around it. UnitIds is stored by
    /// reference, so changes the caller makes to that list later remain visible through this
    /// struct.
    /// </summary>
    public readonly struct GatherCommand
    {
        public readonly uint Sequence;
        public readonly IReadOnlyList<int> UnitIds;
        public readonly int NodeId;
        public readonly ResourceType ResourceType;

        public GatherCommand(uint sequence, IReadOnlyList<int> unitIds, int nodeId, ResourceType resourceType)
        {
            Sequence = sequence;
            UnitIds = unitIds;
            NodeId = nodeId;
            ResourceType = resourceType;
        }
    }
}

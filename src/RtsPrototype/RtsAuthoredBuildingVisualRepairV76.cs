using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Authored building visual repair V76, created at start by RtsBootstrap.CreateRuntime; no member
    /// of it is used.
    /// </summary>
    public sealed class RtsAuthoredBuildingVisualRepairV76 : MonoBehaviour { }
}

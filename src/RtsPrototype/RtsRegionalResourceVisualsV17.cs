using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Regional resource visuals V17, switched off by RtsExistingAssetVisualPolicyV25 when present;
    /// nothing in the game creates one.
    /// </summary>
    public sealed class RtsRegionalResourceVisualsV17 : MonoBehaviour { }
}

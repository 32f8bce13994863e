using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// The V48.4 periodic coordinator that RtsV485FiftyUpgradePack switches off when present; nothing
    /// in the game creates one.
    /// </summary>
    public sealed class RtsV484FiftyUpgradePack : MonoBehaviour { }
}

using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Governor administration, created by RtsBootstrap in every mode; no member of it is used
    /// (governors are appointed in TerritorialAdministrationController).
    /// </summary>
    public sealed class GovernorAdministrationController : MonoBehaviour { }
}

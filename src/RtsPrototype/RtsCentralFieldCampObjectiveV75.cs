using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Marks the objective building of a CENTRAL field camp (RtsCentralFieldCampControllerV75); a
    /// building carrying it never trains units.
    /// </summary>
    public sealed class RtsCentralFieldCampObjectiveV75 : MonoBehaviour { }
}

/*
 * Empty tag component that marks buildings as part of the castle objective.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsXiangyangCastleMarkerV1 : MonoBehaviour
    {
    }
}

using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Small Vector3 helpers shared by the game scripts.
    /// </summary>
    public static class RtsVectorExtensions
    {
        /// <summary>
        /// Returns a copy with y replaced; WithY(0f) flattens an offset onto the ground plane, so
        /// its sqrMagnitude is the horizontal distance squared.
        /// </summary>
        public static Vector3 WithY(this Vector3 v, float y) => new Vector3(v.x, y, v.z);
    }
}

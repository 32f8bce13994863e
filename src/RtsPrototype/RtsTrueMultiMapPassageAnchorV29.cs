/*
 * Holds passage data that only Configure sets and other classes can only read, and draws an editor
 * marker at the object's position.
 */
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Điểm neo cửa/cầu/tàu của true multi-map, không ghi đè class raw cũ.
    /// </summary>
    public sealed class RtsTrueMultiMapPassageAnchorV29 : MonoBehaviour
    {
        public string PassageId { get; private set; }
        public string FromMap { get; private set; }
        public string ToMap { get; private set; }
        public string Kind { get; private set; }

        public void Configure(string id, string from, string to, string kind)
        {
            PassageId = id;
            FromMap = from;
            ToMap = to;
            Kind = kind;
        }

        private void OnDrawGizmosSelected()
        {
            // Drawn only while the object is selected: a 1.25-unit wire sphere with a 3-unit
            // vertical line above it.
            Gizmos.DrawWireSphere(transform.position, 1.25f);
            Gizmos.DrawLine(transform.position, transform.position + Vector3.up * 3f);
        }
    }
}

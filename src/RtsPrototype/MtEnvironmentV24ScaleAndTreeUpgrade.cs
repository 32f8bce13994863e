using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// V24 step of the V22 resource port, called once a resource's port visual exists (after the
    /// V23 decoration). Its scale and tree changes are not written yet, so the visual is left as
    /// it is.
    /// </summary>
    public static class MtEnvironmentV24ScaleAndTreeUpgrade
    {
        public static void Decorate(ResourceNode node, GameObject visual, string category)
        {
        }
    }
}

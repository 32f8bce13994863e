using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// V25 step of the V22 resource port, called once a resource's port visual exists (after
    /// V24). The large mine model it adds is not written yet, so the visual is left as it is.
    /// </summary>
    public static class MtEnvironmentV25LargeMineVisual
    {
        public static void Attach(ResourceNode node, GameObject visual, string category)
        {
        }
    }
}

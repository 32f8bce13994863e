/*
 * Finds ParticleSystem components through a type looked up by name at runtime, so the helpers
 * still work and return empty results when that module is absent. Counting and toggling both go
 * through GetComponents.
 */
using System;
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    /// <summary>
    /// V7 runtime budget helpers: reflection keeps this compatible even before a particle package exists.
    /// </summary>
    public static class MTLandscapeOptionalParticles
    {
        static Type _particleType;
        static bool _resolved;
        /// <summary>
        /// The lookup runs only once; a failed lookup is cached as null and is not retried.
        /// </summary>
        public static Type ParticleType { get { if (!_resolved) { _resolved = true; _particleType = Type.GetType("UnityEngine.ParticleSystem, UnityEngine.ParticleSystemModule", false); } return _particleType; } }
        public static Component[] GetComponents(Component root, bool includeInactive=true) { Type t = ParticleType; if (!root || t == null) return Array.Empty<Component>(); return root.GetComponentsInChildren(t, includeInactive); }
        public static int Count(Component root, bool includeInactive=true) => GetComponents(root,includeInactive).Length;
        public static int CountActive(Component root) { int n=0; foreach (Component c in GetComponents(root)) if (c && c.gameObject.activeInHierarchy) n++; return n; }
        public static int SetActive(Component root, bool active, Func<Transform,bool> skip=null)
        {
            int changed=0;
            foreach (Component c in GetComponents(root, true))
            {
                if (c == null) continue;
                if (skip != null && skip(c.transform)) continue;
                // Toggles the component's whole GameObject rather than the component. Only objects
                // whose own active flag actually changes are counted, so a second identical call
                // returns 0.
                if (c.gameObject.activeSelf != active) { c.gameObject.SetActive(active); changed++; }
            }
            return changed;
        }
    }
}

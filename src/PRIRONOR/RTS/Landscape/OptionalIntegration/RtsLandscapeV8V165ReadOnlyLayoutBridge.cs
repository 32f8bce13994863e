using UnityEngine;

namespace PRIRONOR.RTS.Landscape.OptionalIntegration
{
    /// <summary>
    /// Optional read-only bridge template. Copy into a project scene only after verifying your V165 layout type and members.
    /// It intentionally uses reflection and never writes authority state.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RtsLandscapeV8V165ReadOnlyLayoutBridge : MonoBehaviour
    {
        public string AuthorityTypeName = "RtsPrototype.RtsFactionBattlefieldLayout";
        public bool ReadOnly = true;
        public bool NeverWriteAuthority = true;
        public string LastStatus = "Not queried";

        /// <summary>
        /// Runs in the editor on every inspector change, so both flags snap back to true.
        /// </summary>
        void OnValidate()
        {
            ReadOnly = true;
            NeverWriteAuthority = true;
        }
        public void ProbeAuthorityType()
        {
            var t = default(System.Type);
            foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                // Assembly.GetType needs the namespace-qualified name; a bare name only matches a
                // type in the global namespace.
                t = assembly.GetType(AuthorityTypeName);
                if (t != null) break;
            }
            // Stops at the first assembly that has the type. The result is only recorded as text.
            LastStatus = t != null ? "V165 layout authority found read-only; no mutation path exists in V8 bridge." : "V165 layout type not found; no action taken.";
        }
    }
}

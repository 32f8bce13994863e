/*
 * Builds a small landscape scene by hand: an audited root with one tree renderer under it, a
 * separate protected zone and a layout bridge on the root. It then checks the audit's start-up
 * result and log line and the status the bridge reports after probing for the layout type.
 */
using PRIRONOR.RTS.Landscape;
using PRIRONOR.RTS.Landscape.OptionalIntegration;
using UnityEngine;
using Xunit;

namespace RtsPrototype.Tests
{
    /// <summary>J53: the landscape components are placed on GameObjects by a scene, as a level designer would.</summary>
    public class LandscapeTests
    {
        [Fact]
        public void J53_PlacedAuditSamplesItsDressingAndTheBridgeFindsTheLayoutType()
        {
            Game.Boot();
            var root = new GameObject("Landscape Dressing");
            var audit = root.AddComponent<MTLandscapeRuntimeAuditV9>();
            audit.LogOnStart = true;
            var tree = new GameObject("Tree");
            tree.AddComponent<MeshRenderer>();
            tree.transform.SetParent(root.transform);
            new GameObject("Keep Clear").AddComponent<MTLandscapeProtectedZoneV6>();
            var bridge = root.AddComponent<RtsLandscapeV8V165ReadOnlyLayoutBridge>();
            // The wait lets the components run their start-up, where LogOnStart makes the audit
            // log its counts: one renderer under the root and no colliders.
            Game.Wait(2);

            Assert.True(audit.Last.Pass);
            Assert.True(Game.Logged("Landscape V9 Audit: renderers=1/600, colliders=0/0"));
            bridge.ProbeAuthorityType();
            Assert.StartsWith("V165 layout authority found", bridge.LastStatus);
        }
    }
}

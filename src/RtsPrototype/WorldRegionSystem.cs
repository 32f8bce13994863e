/*
 * Portals poll every 0.2 seconds for a living player unit close enough to trigger, then ask the
 * shared WorldRegionController to move the party to TargetRegion. Each portal also draws an
 * on-screen label whose text depends on nearby unit counts from that controller.
 * WorldSpriteLibrary loads textures from Resources as pixel-art sprites and caches them by path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class WorldRegionPortal : MonoBehaviour
    {
        private WorldRegionController controller;
        /// <summary>
        /// Starts at zero, so the first Update after Initialize scans right away.
        /// </summary>
        private float nextCheckTime;
        public RtsWorldRegion TargetRegion { get; private set; }
        public Vector3 TargetEntryPoint { get; private set; }
        public string PortalLabel { get; private set; }

        /// <summary>
        /// Until this runs, controller is null and both Update and OnGUI return early.
        /// </summary>
        public void Initialize(WorldRegionController worldController, RtsWorldRegion targetRegion, Vector3 targetEntryPoint, string label)
        {
            controller = worldController;
            TargetRegion = targetRegion;
            TargetEntryPoint = targetEntryPoint;
            PortalLabel = label;
        }

        private void Update()
        {
            if (controller == null || controller.IsTransitioning || Time.time < nextCheckTime)
                return;
            nextCheckTime = Time.time + 0.2f;
            // 9.61 is 3.1 squared, so this is a 3.1-unit radius (height included) checked without
            // a square root. Every RtsUnit in the scene is scanned on each check.
            if (UnityEngine.Object.FindObjectsByType<RtsUnit>().Any(unit => unit != null && unit.IsAlive && unit.Team == RtsTeam.Player && (unit.transform.position - transform.position).sqrMagnitude <= 9.61f))
                controller.RequestTransition(this);
        }

        private void OnGUI()
        {
            if (controller == null || controller.IsTransitioning || Camera.main == null) return;
            Vector3 gateScreen = Camera.main.WorldToScreenPoint(transform.position + Vector3.up * 2.1f);
            // A z of zero or less means the gate is behind the camera.
            if (gateScreen.z <= 0f) return;
            float x = gateScreen.x;
            // Flips the y axis, because GUI coordinates run from the top while screen points run
            // from the bottom.
            float y = Screen.height - gateScreen.y;
            int selectedCount = controller.GetSelectedPartyCountNear(transform.position, 9f);
            int playerCount = controller.GetPlayerCountNear(transform.position, 3.3f);
            string header = "→ " + PortalLabel;
            // Selected units within 9 take priority over player units within 3.3.
            string status = selectedCount > 0 ? "EXPEDITION READY: " + selectedCount + " selected" :
                playerCount > 0 ? "TRAVEL READY: " + playerCount : "Move selected units here";
            GUIStyle capsule = new GUIStyle(GUI.skin.box) { fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            capsule.normal.textColor = (selectedCount > 0 || playerCount > 0) ? new Color(1f, 0.88f, 0.32f) : new Color(0.78f, 0.90f, 1f);
            // For example, a 20-character status gives 20 * 7.2 + 22 = 166, which is clamped up to
            // 170.
            float boxWidth = Mathf.Clamp(Mathf.Max(header.Length, status.Length) * 7.2f + 22f, 170f, 330f);
            GUI.Box(new Rect(x - boxWidth * 0.5f, y - 32f, boxWidth, 42f), header + "\n" + status, capsule);
        }
    }

    public static class WorldSpriteLibrary
    {
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

        public static Sprite Load(string resourcePath, float pixelsPerUnit = 64f)
        {
            // Only successful loads are cached, so a missing texture is looked up again on every
            // call. The first call's pixelsPerUnit is kept for that path.
            if (Sprites.TryGetValue(resourcePath, out Sprite cached)) return cached;
            Texture2D texture = Resources.Load<Texture2D>(resourcePath);
            if (texture == null) return null;
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            // The pivot sits at the horizontal centre, 4% above the bottom edge.
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.04f), pixelsPerUnit);
            sprite.name = resourcePath.Replace('/', '_');
            Sprites[resourcePath] = sprite;
            return sprite;
        }
    }
}

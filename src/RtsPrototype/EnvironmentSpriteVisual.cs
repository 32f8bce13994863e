/*
 * Builds decorative scenery as a root object holding one child sprite, sized to a requested height
 * with width and brightness that vary by position. Each frame the child is turned to face the main
 * camera, and grass sprites sway. Trees, bushes, rice sheaves and rocks also get a trigger
 * collider and a resource node. Create, OnEnable and LateUpdate all feed the same harvestable
 * setup, which adds at most one node per object.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class EnvironmentSpriteVisual : MonoBehaviour
    {
        private Transform billboard;
        private float baseY;
        private float swayOffset;

        /// <summary>
        /// Returns null when neither the scenery catalog nor the environment sprite folder yields
        /// the sprite. Otherwise it returns the root, whose world position is set after parenting
        /// so it equals the given position whatever the parent's transform.
        /// </summary>
        public static GameObject Create(string spriteName, Vector3 position, float height, Transform parent)
        {
            Sprite sprite = ThreeKingdomsEnvironmentCatalog.LoadScenery(spriteName);
            if (sprite == null)
                sprite = WorldSpriteLibrary.Load("Sprites/Environment/" + spriteName, 64f);
            if (sprite == null) return null;
            
            var root = new GameObject("Decoration " + spriteName);
            root.transform.SetParent(parent, false);
            root.transform.position = position;
            
            var spriteObj = new GameObject("Sprite");
            spriteObj.transform.SetParent(root.transform, false);
            var renderer = spriteObj.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.sortingOrder = 0;
            
            // Scale to match height
            float scale = height / Mathf.Max(0.1f, sprite.bounds.size.y);
            
            // Add a bit of position-based width variation
            float widthVar = 0.9f + Mathf.Abs(Mathf.Sin(position.x * 0.21f + position.z * 0.37f)) * 0.22f;
            spriteObj.transform.localScale = new Vector3(scale * widthVar, scale, scale);
            
            float light = 0.9f + Mathf.Abs(Mathf.Sin(position.x * 0.11f - position.z * 0.19f)) * 0.1f;
            renderer.color = new Color(light, light, light, 1f);

            // If the root is active, Unity runs OnEnable inside AddComponent, before the fields
            // below are set. The resource node is then created there from world-scale sizes, and
            // the EnsureHarvestable call below returns early.
            var visual = root.AddComponent<EnvironmentSpriteVisual>();
            visual.billboard = spriteObj.transform;
            visual.baseY = position.y;
            visual.swayOffset = Mathf.Abs(position.x * 0.17f + position.z * 0.31f);
            float visibleWidth = Mathf.Max(0.8f, sprite.bounds.size.x * scale * widthVar);
            visual.EnsureHarvestable(spriteName, height, visibleWidth, spriteObj);
            
            return root;
        }

        private void OnEnable()
        {
            RecoverSceneryReferences();
        }

        /// <summary>
        /// Takes the sprite name from the root's name after the "Decoration " prefix, falling back
        /// to the sprite asset name, so the same prefix rules apply as in Create.
        /// </summary>
        private void RecoverSceneryReferences()
        {
            if (billboard == null)
            {
                var existingRenderer = GetComponentInChildren<SpriteRenderer>(true);
                if (existingRenderer != null)
                    billboard = existingRenderer.transform;
            }
            if (billboard == null)
                return;

            var renderer = billboard.GetComponent<SpriteRenderer>();
            if (renderer == null || renderer.sprite == null)
                return;

            string spriteName = name.StartsWith("Decoration ", System.StringComparison.Ordinal)
                ? name.Substring("Decoration ".Length)
                : renderer.sprite.name;
            // Lossy scale folds in any parent scaling, and both sizes are floored at 0.8.
            float height = Mathf.Max(0.8f, renderer.sprite.bounds.size.y * Mathf.Abs(billboard.lossyScale.y));
            float width = Mathf.Max(0.8f, renderer.sprite.bounds.size.x * Mathf.Abs(billboard.lossyScale.x));
            EnsureHarvestable(spriteName, height, width, billboard.gameObject);
        }

        private void EnsureHarvestable(string spriteName, float height, float visibleWidth, GameObject visual)
        {
            bool tree = spriteName.StartsWith("Tree", System.StringComparison.Ordinal);
            bool bush = spriteName.StartsWith("Bush", System.StringComparison.Ordinal)
                || spriteName.Equals("RiceSheaves", System.StringComparison.Ordinal);
            bool rock = spriteName.StartsWith("Rock", System.StringComparison.Ordinal);
            // && binds before ||, so this returns for any other sprite name or when a ResourceNode
            // already exists, which keeps repeated enables from stacking nodes.
            if (!tree && !bush && !rock || GetComponent<ResourceNode>() != null)
                return;
            var col = GetComponent<BoxCollider>();
            if (col == null)
                col = gameObject.AddComponent<BoxCollider>();
            // Example: height 3 and width 2 give center y 1.44 and size 1.56 by 2.82 by 0.9, since
            // 0.84 is below the 0.9 depth floor.
            col.center = new Vector3(0f, height * 0.48f, 0f);
            col.size = new Vector3(
                visibleWidth * 0.78f,
                height * 0.94f,
                Mathf.Max(0.9f, visibleWidth * 0.42f));
            col.isTrigger = true;
            // Tree wins when several prefixes match; yields are 260 wood, 180 food or 320 stone.
            var type = tree ? ResourceType.Wood : bush ? ResourceType.Food : ResourceType.Stone;
            int amount = tree ? 260 : bush ? 180 : 320;
            gameObject.AddComponent<ResourceNode>().InitializeScenery(type, amount, visual);
        }

        private void LateUpdate()
        {
            if (billboard == null) 
            {
                RecoverSceneryReferences();
                if (billboard == null) return;
            }
            if (Camera.main == null) return;
            
            // Billboard to camera
            billboard.rotation = Camera.main.transform.rotation;
            
            // Add gentle swaying for grass
            var renderer = billboard.GetComponent<SpriteRenderer>();
            if (renderer != null && renderer.sprite != null && renderer.sprite.name.Contains("Grass"))
            {
                // Swings up to 2 degrees either way, about every 5.2 seconds. The world rotation
                // is reset from the camera first each frame, so the tilt never accumulates.
                float sway = Mathf.Sin(Time.time * 1.2f + swayOffset) * 2f;
                billboard.localRotation *= Quaternion.Euler(0, 0, sway);
            }
        }
    }
}

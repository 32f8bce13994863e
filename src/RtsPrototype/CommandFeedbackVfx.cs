using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// A short ground ring where a command lands: it widens and fades over Lifetime seconds, then
    /// removes itself. The colour tells the order: yellow move (as the move marker), red attack,
    /// the resource's colour for gathering.
    /// </summary>
    public sealed class CommandFeedbackVfx : MonoBehaviour
    {
        const float Lifetime = 0.6f;
        Renderer ring;
        Color color;
        float age;

        public static void Show(Vector3 worldPosition, CommandFeedbackType type)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = "Command Feedback " + type;
            // Lifted a few centimetres to avoid z-fighting with the ground; the collider is
            // removed so the ring never catches selection or command raycasts.
            go.transform.position = worldPosition + Vector3.up * 0.05f;
            go.transform.localScale = new Vector3(0.5f, 0.01f, 0.5f);
            Collider collider = go.GetComponent<Collider>(); if (collider != null) Destroy(collider);
            CommandFeedbackVfx vfx = go.AddComponent<CommandFeedbackVfx>();
            vfx.ring = go.GetComponent<Renderer>(); vfx.color = ColorFor(type);
            if (vfx.ring != null) vfx.ring.material.color = vfx.color;
        }

        /// <summary>
        /// Unscaled time, so feedback still plays out while the game is paused.
        /// </summary>
        void Update()
        {
            age += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(age / Lifetime);
            float size = Mathf.Lerp(0.5f, 1.6f, t);
            transform.localScale = new Vector3(size, 0.01f, size);
            if (ring != null) ring.material.color = new Color(color.r, color.g, color.b, 1f - t);
            if (t >= 1f) Destroy(gameObject);
        }

        static Color ColorFor(CommandFeedbackType type)
        {
            switch (type)
            {
                case CommandFeedbackType.Move: return new Color(1f, 0.82f, 0.1f);
                case CommandFeedbackType.Attack: return new Color(1f, 0.08f, 0.04f);
                case CommandFeedbackType.GatherFood: return GameplayVisualDataRuntime.ResourceColor(ResourceType.Food);
                case CommandFeedbackType.GatherWood: return GameplayVisualDataRuntime.ResourceColor(ResourceType.Wood);
                case CommandFeedbackType.GatherGold: return GameplayVisualDataRuntime.ResourceColor(ResourceType.Gold);
                case CommandFeedbackType.Build: return new Color(0.95f, 0.62f, 0.2f);
                case CommandFeedbackType.Repair: return new Color(0.25f, 1f, 0.35f);
                case CommandFeedbackType.DropOff: return new Color(0.3f, 0.8f, 1f);
                case CommandFeedbackType.Farm: return new Color(0.62f, 0.48f, 0.16f);
                case CommandFeedbackType.Garrison: return new Color(0.6f, 0.65f, 0.95f);
                default: return Color.white;
            }
        }
    }
}

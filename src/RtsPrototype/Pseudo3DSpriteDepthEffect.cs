/*
 * Fakes depth behind a flat sprite by adding two darkened, semi-transparent copies of its mesh as
 * child objects. Configure creates each layer only when it is missing, so repeated calls do not
 * duplicate layers.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class Pseudo3DSpriteDepthEffect : MonoBehaviour
    {
        private GameObject backA;
        private GameObject backB;

        public void Configure(MeshRenderer source)
        {
            if (source == null)
            {
                return;
            }

            if (backA == null)
            {
                // The farther layer sits deeper along local Z and is more transparent: the first
                // is at 0.035 with alpha 0.72, the second at 0.07 with alpha 0.48.
                backA = CreateLayer("Pseudo3D Back A", source, 0.035f, 0.72f);
            }
            if (backB == null)
            {
                backB = CreateLayer("Pseudo3D Back B", source, 0.070f, 0.48f);
            }
        }

        private GameObject CreateLayer(string name, MeshRenderer source, float depth, float alpha)
        {
            var layer = new GameObject(name);
            layer.transform.SetParent(transform, false);
            layer.transform.localPosition = new Vector3(0f, 0f, depth);

            var sourceFilter = source.GetComponent<MeshFilter>();
            var filter = layer.AddComponent<MeshFilter>();
            // If the source has no MeshFilter, the layer gets no mesh and draws nothing.
            filter.sharedMesh = sourceFilter != null ? sourceFilter.sharedMesh : null;

            var renderer = layer.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = source.sharedMaterial;
            // In Unity, reading renderer.material gives the renderer its own material instance, so
            // the tint below leaves the source's shared material unchanged.
            if (renderer.material != null)
            {
                var c = renderer.material.color;
                // RGB is scaled to 55%, so white becomes (0.55, 0.55, 0.55), and the alpha
                // argument replaces the original alpha.
                c = new Color(c.r * 0.55f, c.g * 0.55f, c.b * 0.55f, Mathf.Clamp01(alpha));
                renderer.material.color = c;
            }

            return layer;
        }
    }
}

/*
 * Installs one persistent component after scene load that sweeps every transform twice, inactive
 * ones included. Each sweep destroys objects whose names mark them as demo or ambient decoration,
 * including the V26 city animal groups and animals. Objects carrying a ResourceNode are kept. No
 * PlayerPrefs flag gates this installer.
 */
using System.Collections;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class MtEnvironmentV28BattlefieldCleanup : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (FindAnyObjectByType<MtEnvironmentV28BattlefieldCleanup>() != null) return;
            GameObject go = new GameObject("MT ENV V28 BATTLEFIELD CLEANUP");
            DontDestroyOnLoad(go);
            go.AddComponent<MtEnvironmentV28BattlefieldCleanup>();
        }

        private IEnumerator Start()
        {
            // Waits one frame and then one real second before the first sweep; the second sweep,
            // three real seconds later, catches objects created in between.
            yield return null;
            yield return new WaitForSecondsRealtime(1.0f);
            Sweep();
            yield return new WaitForSecondsRealtime(3.0f);
            Sweep();
        }

        private static void Sweep()
        {
            Transform[] all = Object.FindObjectsByType<Transform>(FindObjectsInactive.Include);
            int removed = 0;
            for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                if (t == null) continue;
                string n = t.name;
                bool oldDemo =
                    n.StartsWith("MT ENV V22 DEMO") ||
                    n.StartsWith("MT ENV V25 DEMO") ||
                    n.StartsWith("V22 Demo ") ||
                    n.StartsWith("V25 Demo ") ||
                    n.Contains("LARGE GOLD MINE DEMO");
                // These prefix matches are case-sensitive.
                bool ambient =
                    n.StartsWith("MT ENV V23 AMBIENT") ||
                    n.StartsWith("V23 Ambient ") ||
                    n.StartsWith("MT ENV V26 CITY ANIMALS") ||
                    n.StartsWith("V26 City ");
                if (!oldDemo && !ambient) continue;

                // Never touch actual resource entities.
                ResourceNode resource = t.GetComponent<ResourceNode>();
                if (resource != null) continue;

                // Destroying the GameObject also removes its children, at the end of the frame.
                Object.Destroy(t.gameObject);
                removed++;
            }
            if (removed > 0) Debug.Log("[MT ENV V28 CLEANUP] removed demo/ambient objects=" + removed);
        }
    }
}

/*
 * Installs one persistent checker that logs how many objects named "MT ENV V22 PORT VISUAL" carry
 * an LODGroup, and how many of those have any collider below them.
 */
using System.Collections;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class MtEnvironmentV22PortAudit : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (FindAnyObjectByType<MtEnvironmentV22PortAudit>() != null) return;
            var g = new GameObject("MT Environment V22 Port Audit");
            DontDestroyOnLoad(g);
            g.AddComponent<MtEnvironmentV22PortAudit>();
        }

        /// <summary>
        /// Waits 4 real seconds, unaffected by time scale, before scanning, including inactive
        /// objects. A group counts once toward violations however many colliders it holds.
        /// </summary>
        IEnumerator Start()
        {
            yield return new WaitForSecondsRealtime(4.0f);
            var groups = FindObjectsByType<LODGroup>(FindObjectsInactive.Include);
            int v22 = 0;
            int colliders = 0;
            foreach (var group in groups)
            {
                if (group == null || group.transform == null || group.transform.name != "MT ENV V22 PORT VISUAL") continue;
                v22++;
                if (group.GetComponentsInChildren<Collider>(true).Length > 0) colliders++;
            }
            Debug.Log($"[MT ENV V22 PORT AUDIT] visuals={v22} • visualColliderViolations={colliders} • expectedColliders=0 • addOnly=YES");
        }
    }
}

// Stand-in for the part of the Unity engine API that the game's scripts call.
// Camera: a perspective camera over the whole 1920x1080 screen; screen points are pixels from the bottom left,
// and z is the distance in front of the camera.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        static Camera cachedMain;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);

        float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1920f / 1080f;
        float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        // The first enabled camera tagged MainCamera, or else the first enabled camera.
        public static Camera main
        {
            get
            {
                if (cachedMain != null && cachedMain.isActiveAndEnabled && cachedMain.CompareTagMain()) return cachedMain;
                Camera first = null;
                cachedMain = null;
                foreach (var c in Object.FindObjectsByType<Camera>())
                {
                    if (c == null || !c.isActiveAndEnabled) continue;
                    if (c.CompareTagMain()) { cachedMain = c; return c; }
                    if (first == null) first = c;
                }
                return first;
            }
        }

        bool CompareTagMain() => gameObject.tag == "MainCamera";

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 v = Quaternion.Inverse(t.rotation) * (position - t.position);
            float th = TanHalf;
            return new Vector3(0.5f + 0.5f * v.x / (v.z * th * aspect), 0.5f + 0.5f * v.y / (v.z * th), v.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }

        public Ray ViewportPointToRay(Vector3 position)
        {
            float th = TanHalf;
            Vector3 local = new Vector3((position.x * 2f - 1f) * th * aspect, (position.y * 2f - 1f) * th, 1f);
            Transform t = transform;
            Vector3 dir = t.rotation * local;
            return new Ray(t.position + dir * nearClipPlane, dir);
        }

        public Ray ScreenPointToRay(Vector3 position)
            => ViewportPointToRay(new Vector3(position.x / Screen.width, position.y / Screen.height, position.z));
    }
}

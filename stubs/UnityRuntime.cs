// Stand-in for the engine's runtime services (UnityEngine): physics queries against box colliders, animation
// curves, time, application and quality settings, logging and scene loading.
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public Collider collider;
    }

    // Rays are tested against the axis-aligned bounds of the enabled box colliders on active objects; a ray
    // that starts inside a box does not hit it. Layer masks are not modelled: every collider is on the default
    // layer.
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Raycast(origin, direction, out _, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query) => Raycast(origin, direction, out _, maxDistance, layerMask, query);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Raycast(start, end - start, out _, (end - start).magnitude, layerMask, QueryTriggerInteraction.UseGlobal);

        /// <summary>
        /// The query argument is ignored, so trigger boxes count even under Ignore, unlike Unity,
        /// which skips trigger colliders there.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            float best = maxDistance;
            bool any = false;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>().Where(b => b.enabled))
            {
                Bounds b = box.bounds;
                float[] o = { origin.x, origin.y, origin.z }, dir = { d.x, d.y, d.z }, lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
                float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
                int axis = -1;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (System.Math.Abs(dir[i]) < 1e-8f) { miss = o[i] < lo[i] || o[i] > hi[i]; continue; }
                    float t1 = (lo[i] - o[i]) / dir[i], t2 = (hi[i] - o[i]) / dir[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > tNear) { tNear = t1; axis = i; }
                    if (t2 < tFar) tFar = t2;
                    miss = tNear > tFar;
                }
                if (miss || axis < 0 || tNear < 0f || tNear > best) continue;
                best = tNear; any = true;
                float[] n = new float[3];
                n[axis] = dir[axis] > 0f ? -1f : 1f;
                hitInfo = new RaycastHit { point = origin + d * tNear, normal = new Vector3(n[0], n[1], n[2]), collider = box };
            }
            return any;
        }
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    // Evaluates linearly between keys and holds the end values outside them.
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys.OrderBy(k => k.time).ToArray(); }

        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, (time - keys[i - 1].time) / (keys[i].time - keys[i - 1].time));
            return keys[keys.Length - 1].value;
        }
    }

    public static class Time
    {
        /// <summary>
        /// These are plain fields that tests set by hand; in Unity both are read-only and advanced
        /// by the engine each frame.
        /// </summary>
        public static float time, deltaTime = 0.02f;
    }

    public static class Application
    {
        /// <summary>
        /// This is settable here so a test can fake losing focus; in Unity it is read-only.
        /// </summary>
        public static bool isFocused = true;
        public static int targetFrameRate = -1;
    }

    public static class QualitySettings
    {
        public static ShadowResolution shadowResolution = ShadowResolution.Medium;
    }

    public static class Debug
    {
        public static void Log(object message) { System.Console.Error.WriteLine(message); }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        private static Scene active = new Scene { name = "SampleScene" };
        public static Scene GetActiveScene() => active;

        // Makes the named scene active and destroys every object that was not kept.
        public static void LoadScene(string sceneName)
        {
            // Destruction and the scene switch happen at once here, whereas Unity's LoadScene
            // completes on the next frame; no objects of the new scene are created.
            foreach (GameObject go in GameObject.Live.Where(g => !g.kept && g.transform.parent == null).ToArray()) Object.Destroy(go);
            active = new Scene { name = sceneName };
        }
    }
}

// Stand-in for the engine's object model (UnityEngine): a live list of game objects and their components,
// destroyed objects that compare equal to null, scenes, materials, textures, meshes and settable statics.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Quad }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum ShadowResolution { Low, Medium, High, VeryHigh }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Object
    {
        private static int nextId = 1;
        private readonly int id = nextId++;
        internal bool destroyed;
        public string name = "";
        public int GetInstanceID() => id;

        // A destroyed object compares equal to null, as the engine's objects do.
        public static bool operator ==(Object a, Object b) => (a is null || a.destroyed) ? (b is null || b.destroyed) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => id;

        public static void Destroy(Object obj)
        {
            // Unity destroys objects at the end of the frame, but this stub marks and unlinks them
            // at once, so the object compares equal to null right after the call.
            if (obj is null || obj.destroyed) return;
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                GameObject.Live.Remove(go);
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                go.transform.parent?.children.Remove(go.transform);
                foreach (Component c in go.components) c.destroyed = true;
            }
            else if (obj is Component c) c.gameObject.components.Remove(c);
        }

        public static void DontDestroyOnLoad(Object obj) { if (obj is GameObject go) go.kept = true; else if (obj is Component c) c.gameObject.kept = true; }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Live.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Unlike in the engine, no OnEnable or OnDisable runs here.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        // Adds the component and runs its Awake, as the engine does.
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            components.Add(c);
            // The engine would also call OnEnable and later Start, but this stub runs no other
            // callback.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        // A primitive has a mesh, a renderer and a box collider of its unit size.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Unity gives a sphere a SphereCollider and a quad a MeshCollider, each with a
            // built-in mesh, but here every primitive gets an empty mesh and a BoxCollider.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>().size = type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f) : Vector3.one;
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.components.OfType<T>());
                foreach (Transform child in t.children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
    }

    // Positions follow the parent's position; rotation and scale are kept per object.
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPosition;
        public Transform parent { get; private set; }
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            // Unity's world position also applies the parent's rotation and scale, but this one
            // only adds the parent's position, and rotation is never combined with the parent's.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { position = pos; rotation = rot; }
        public void LookAt(Vector3 target) { if ((target - position).sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(target - position, Vector3.up); }
        public void Rotate(float x, float y, float z) { rotation = rotation * Quaternion.Euler(x, y, z); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Camera : Behaviour
    {
        public float farClipPlane = 1000f;
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f;
        public LightShadows shadows = LightShadows.None;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Unity returns null for a shader name it cannot find, but this stub always returns a new
        /// shader with that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public class Texture2D : Texture
    {
        private readonly Color[] pixels;
        public int width { get; }
        public int height { get; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
        /// <summary>
        /// Out-of-range coordinates are always clamped here, while Unity clamps or repeats them
        /// according to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void Apply() { }
    }

    // Keeps every property that is set; a property exists once it has been set.
    public class Material : Object
    {
        private readonly Dictionary<string, object> props;
        private readonly HashSet<string> keywords;
        public int renderQueue = 2000;

        /// <summary>
        /// The shader is ignored, so unlike in Unity no property exists from the shader and
        /// HasProperty stays false until a setter is called.
        /// </summary>
        public Material(Shader shader) { props = new Dictionary<string, object>(); keywords = new HashSet<string>(); }
        public Material(Material source) { name = source.name; renderQueue = source.renderQueue; props = new Dictionary<string, object>(source.props); keywords = new HashSet<string>(source.keywords); }

        public bool HasProperty(string prop) => props.ContainsKey(prop);
        public void SetColor(string prop, Color c) { props[prop] = c; }
        public Color GetColor(string prop) => props.TryGetValue(prop, out var v) && v is Color c ? c : Color.clear;
        public void SetFloat(string prop, float f) { props[prop] = f; }
        public float GetFloat(string prop) => props.TryGetValue(prop, out var v) && v is float f ? f : 0f;
        public void SetTexture(string prop, Texture t) { props[prop] = t; }
        public Texture GetTexture(string prop) => props.TryGetValue(prop, out var v) ? v as Texture : null;
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Vector3[] normals = new Vector3[0];

        // Each vertex normal is the normalised sum of the faces that share it.
        public void RecalculateNormals()
        {
            normals = new Vector3[vertices.Length];
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
                Vector3 n = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                normals[a] += n; normals[b] += n; normals[c] += n;
            }
            for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        public bool enabled = true, receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
        // Like the engine, reading gives a copy of the array.
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
    }

    public class MeshRenderer : Renderer { }

    public class PhysicMaterial : Object { }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public PhysicMaterial sharedMaterial;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    // An axis-aligned box around the object's position, scaled by its local scale.
    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero, size = Vector3.one;
        /// <summary>
        /// Unlike the engine's bounds, this box ignores rotation and does not scale center.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position + center, new Vector3(size.x * transform.localScale.x, size.y * transform.localScale.y, size.z * transform.localScale.z));
    }

    public class CharacterController : Collider
    {
        /// <summary>
        /// Moves with no collision and returns nothing, while the engine's Move stops at colliders
        /// and returns collision flags.
        /// </summary>
        public void Move(Vector3 motion) { transform.position += motion; }
    }
}

// Stand-in for the Unity engine (UnityEngine, UnityEngine.Networking), which no registry serves: only the
// members that the plugin and the example call. Engine plays Unity's player loop: AddComponent runs Awake,
// each tick (1/60 s) runs Start once, then FixedUpdate and Update on every live behaviour, a repaint runs
// OnGUI, Destroy runs OnDisable and OnDestroy. What Unity would draw is written as one line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>Every line the stand-ins write goes through here, so a test can capture them.</summary>
        public static Action<string> Output = Console.WriteLine;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static float lastRepaint;

        public static void Write(string line) => Output(line);

        public static void Tick()
        {
            Time.time += Time.fixedDeltaTime;
            foreach (MonoBehaviour b in Live())
            {
                if (!b.started)
                {
                    b.started = true;
                    Call(b, "Start");
                }
            }
            foreach (MonoBehaviour b in Live()) Call(b, "FixedUpdate");
            foreach (MonoBehaviour b in Live()) Call(b, "Update");
        }

        public static void Repaint()
        {
            Time.unscaledDeltaTime = Time.time - lastRepaint;
            lastRepaint = Time.time;
            Event.current.type = EventType.Repaint;
            foreach (MonoBehaviour b in Live()) Call(b, "OnGUI");
        }

        internal static List<T> Live<T>() => objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToList();

        private static List<MonoBehaviour> Live() => Live<MonoBehaviour>();

        internal static void Call(Object target, string method)
        {
            if (target)
            {
                target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(target, null);
            }
        }
    }

    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        public static implicit operator bool(Object o) => o is object && !o.destroyed;

        public static T Instantiate<T>(T original) where T : Object =>
            original is GameObject g ? (T)(Object)Instantiate(g, null) : (T)original.MemberwiseClone();

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>();
            GameObject copy = Copy(original, map);
            // Fields that point inside the copied hierarchy are pointed at the copies, as Unity does.
            foreach (Component c in map.Values.OfType<Component>())
                for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is object v && !(v is ValueType) && map.TryGetValue(v, out object mapped)) f.SetValue(c, mapped);
            copy.name = original.name + "(Clone)";
            copy.transform.parent = null;
            copy.transform.SetParent(parent, false);
            if (copy.activeInHierarchy)
                foreach (Component c in copy.GetComponentsInChildren<Component>(true)) Engine.Call(c, "Awake");
            return copy;
        }

        private static GameObject Copy(GameObject original, Dictionary<object, object> map)
        {
            var copy = (GameObject)original.MemberwiseClone();
            map[original] = copy;
            copy.components = original.components.Select(c =>
            {
                var k = (Component)c.MemberwiseClone();
                k.gameObject = copy;
                map[c] = k;
                return k;
            }).ToList();
            copy.transform = (Transform)map[original.transform];
            copy.transform.children = original.transform.children.Select(ch => Copy(ch.gameObject, map).transform).ToList();
            foreach (Transform ch in copy.transform.children) ch.parent = copy.transform;
            Engine.objects.Add(copy);
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Live<T>().ToArray();

        /// <summary>
        /// Destruction happens at once here, while Unity's Destroy waits until the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);

        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            if (o is GameObject g)
            {
                foreach (Transform child in g.transform.children.ToList()) DestroyImmediate(child.gameObject);
                g.transform.SetParent(null, true);
                foreach (Component c in g.components.ToList()) DestroyImmediate(c);
                Engine.objects.Remove(g);
            }
            else if (o is Component c)
            {
                if (c.gameObject.activeInHierarchy) Engine.Call(c, "OnDisable");
                Engine.Call(c, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        public Transform transform;
        public int layer;
        public bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.objects.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes: unlike Unity, no OnEnable or OnDisable is called on the
        /// components.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            // Unlike Unity, no OnEnable follows Awake here.
            if (activeInHierarchy) Engine.Call(c, "Awake");
            return c;
        }

        /// <summary>
        /// The includeInactive argument is ignored: inactive children are always searched, while
        /// Unity skips them when it is false.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            components.OfType<T>().Concat(transform.children.SelectMany(ch => ch.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t; t = t.parent)
            {
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
    }

    public class Transform : Component
    {
        public Transform parent;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            // Only the parent's position is added: its rotation and scale are ignored, unlike
            // Unity.
            get => parent ? parent.position + localPosition : localPosition;
            set => localPosition = parent ? value - parent.position : value;
        }

        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;

        /// <summary>
        /// worldPositionStays is ignored: localPosition is kept as it is, while Unity adjusts it to
        /// keep the world position when the flag is true.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (parent) parent.children.Remove(this);
            parent = p;
            if (p) p.children.Add(this);
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here; Unity's CreateInstance also calls Awake and OnEnable.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type);
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component { }

    public class MeshRenderer : Renderer { }

    public class ParticleSystem : Component { }

    public class Collider : Component { }

    public class Animator : Component
    {
        public List<string> layers = new List<string>();
        public int GetLayerIndex(string layerName) => layers.IndexOf(layerName);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    /// <summary>A plain stand-in: it keeps the direction it looks along.</summary>
    public struct Quaternion
    {
        public Vector3 forward;
        public static Quaternion identity => LookRotation(Vector3.forward);
        public static Quaternion LookRotation(Vector3 forward) => new Quaternion { forward = forward.normalized };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public override string ToString() => $"rgba({r:0.##},{g:0.##},{b:0.##},{a:0.##})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>The world is flat ground at y = 0 on the world layer, and the colliders of live objects.</summary>
    public static class Physics
    {
        internal const int GroundLayer = 11;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            direction = direction.normalized;
            // Only the ground plane can be hit: unlike Unity, colliders are never tested and
            // queryTriggerInteraction is ignored. For example, a ray from y = 2 straight down hits
            // at distance 2, but only if the mask includes layer 11.
            if ((layerMask & (1 << GroundLayer)) == 0 || direction.y >= 0f || origin.y < 0f) return false;
            float distance = origin.y / -direction.y;
            if (distance > maxDistance) return false;
            hitInfo.distance = distance;
            hitInfo.point = origin + direction * distance;
            return true;
        }

        /// <summary>
        /// A collider counts when its transform's position is within the radius, and its size and
        /// shape are not considered, unlike Unity, which tests the collider's own volume; triggers
        /// are never filtered.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Engine.Live<Collider>().Where(c => (layerMask & (1 << c.gameObject.layer)) != 0 && (c.transform.position - position).magnitude <= radius).ToArray();
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
    }

    public static class Time
    {
        public static float fixedDeltaTime = 1f / 60f;
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1920 by 1080 pixels here.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum EventType { Layout, Repaint }

    public class Event
    {
        public static Event current = new Event();
        public EventType type;
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static void DrawTexture(Rect position, Texture image) =>
            Engine.Write($"draw {position.x:0.#},{position.y:0.#} {position.width:0.#}×{position.height:0.#} {color}");
    }

    public class Texture : Object { }

    public enum TextureFormat { RGBA32 }

    public enum FilterMode { Point, Bilinear }

    public class Texture2D : Texture
    {
        internal Color[] pixels;
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        /// <summary>Would upload the pixels to the graphics card; there is none here.</summary>
        public void Apply() { }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's size from its header and resizes the texture to it.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            // The pixels are not decoded and stay at their default colour, while Unity fills the
            // texture with the image.
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            tex.pixels = new Color[tex.width * tex.height];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect and pivot are ignored; only the texture is kept.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>The example is host and server at once.</summary>
        public static bool active => true;
    }

    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
    }
}

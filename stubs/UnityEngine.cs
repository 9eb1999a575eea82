// Stand-in for the Unity engine (namespace UnityEngine), not the engine: input fed by the host,
// plain maths, and game objects kept in a scene list without any rendering.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None,
        Escape,
        E,
        Q,
        R,
        LeftShift,
        RightShift,
        LeftControl,
        RightControl,
    }

    /// <summary>The devices' state; the host sets it between frames and calls EndFrame after each.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_keysHeld = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_keysPressed = new HashSet<KeyCode>();
        private static readonly HashSet<int> s_buttonsHeld = new HashSet<int>();
        private static readonly HashSet<int> s_buttonsPressed = new HashSet<int>();
        private static float s_scroll;

        public static bool GetKey(KeyCode key) => s_keysHeld.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_keysPressed.Contains(key);
        public static bool GetMouseButton(int button) => s_buttonsHeld.Contains(button);
        public static bool GetMouseButtonDown(int button) => s_buttonsPressed.Contains(button);
        /// <summary>
        /// Only the axis named MouseScroll gives a value and any other name gives 0, whereas Unity
        /// throws for an axis that is not set up in its input manager.
        /// </summary>
        public static float GetAxis(string axisName) => axisName == "MouseScroll" ? s_scroll : 0f;

        public static void SetKey(KeyCode key, bool down)
        {
            if (down && s_keysHeld.Add(key))
                s_keysPressed.Add(key);
            if (!down)
                s_keysHeld.Remove(key);
        }

        public static void SetMouseButton(int button, bool down)
        {
            if (down && s_buttonsHeld.Add(button))
                s_buttonsPressed.Add(button);
            if (!down)
                s_buttonsHeld.Remove(button);
        }

        public static void SetScroll(float delta) => s_scroll = delta;

        /// <summary>Presses and the scroll last one frame.</summary>
        public static void EndFrame()
        {
            s_keysPressed.Clear();
            s_buttonsPressed.Clear();
            s_scroll = 0f;
        }

        public static void Reset()
        {
            s_keysHeld.Clear();
            s_buttonsHeld.Clear();
            EndFrame();
        }
    }

    public static class Mathf
    {
        public const float Rad2Deg = 57.29578f;
        public static float Round(float value) => (float)Math.Round(value, MidpointRounding.ToEven);
        public static int RoundToInt(float value) => (int)Math.Round(value, MidpointRounding.ToEven);
        public static int CeilToInt(float value) => (int)Math.Ceiling(value);
        public static int FloorToInt(float value) => (int)Math.Floor(value);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public struct Vector2
    {
        public float x;
        public float y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float b) => new Vector3(a.x * b, a.y * b, a.z * b);
        /// <summary>
        /// Trailing zeros are dropped, giving (1, 2.5, 0), unlike Unity, which prints a fixed count
        /// of decimals.
        /// </summary>
        public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##}, {z:0.##})");
    }

    public struct Quaternion
    {
        /// <summary>
        /// Only the Euler angles are stored, with no rotation maths, unlike Unity's quaternion of
        /// four components.
        /// </summary>
        public readonly Vector3 EulerAngles;
        private Quaternion(Vector3 eulerAngles) { EulerAngles = eulerAngles; }
        public static Quaternion identity => default;
        public static Quaternion Euler(float x, float y, float z) => new Quaternion(new Vector3(x, y, z));
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color red => new Color(1f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
        /// <summary>
        /// Unity prints RGBA with three fixed decimals; this drops trailing zeros.
        /// </summary>
        public override string ToString() => FormattableString.Invariant($"rgba({r:0.##}, {g:0.##}, {b:0.##}, {a:0.##})");
    }

    public enum PrimitiveType
    {
        Cube,
    }

    /// <summary>Like Unity's objects, a destroyed one compares equal to null.</summary>
    public class Object
    {
        public string name;
        internal bool IsDestroyed;

        /// <summary>
        /// Destruction takes effect at once, whereas Unity delays it until after the current update
        /// loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
                return;
            obj.IsDestroyed = true;
            if (obj is GameObject gameObject)
            {
                Scene.Remove(gameObject);
                foreach (Transform child in gameObject.transform.Children.ToList())
                    Destroy(child.gameObject);
                gameObject.transform.SetParent(null, false);
            }
            else if (obj is Component component)
            {
                component.gameObject.RemoveComponent(component);
            }
        }

        /// <summary>Kept when the host loads another game.</summary>
        public static void DontDestroyOnLoad(Object obj)
        {
            // A component passed here is ignored, whereas Unity keeps the component's game object.
            if (obj is GameObject gameObject)
                gameObject.KeptOnLoad = true;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.IsDestroyed;
            bool bNull = ReferenceEquals(b, null) || b.IsDestroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object obj) => obj is Object other && this == other;
        public override int GetHashCode() => base.GetHashCode();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public sealed class Transform : Component
    {
        private Transform m_parent;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => m_parent;

        public Vector3 position
        {
            // Only the parent's position is added; Unity would also apply the parent's rotation
            // and scale.
            get => m_parent == null ? localPosition : m_parent.position + localPosition;
            set => localPosition = m_parent == null ? value : value - m_parent.position;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            m_parent?.Children.Remove(this);
            m_parent = parent;
            m_parent?.Children.Add(this);
            if (worldPositionStays)
                position = world;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly string[] s_builtIn = { "Standard", "Unlit/Color" };
        public static Shader Find(string name) => s_builtIn.Contains(name) ? new Shader { name = name } : null;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        public readonly Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
            m_colors["_Color"] = Color.white;
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        /// <summary>
        /// True only for _Color and names set through SetColor, whereas Unity answers from the
        /// shader's properties.
        /// </summary>
        public bool HasProperty(string propertyName) => m_colors.ContainsKey(propertyName);
        public Color GetColor(string propertyName) => m_colors[propertyName];
        public void SetColor(string propertyName, Color value) => m_colors[propertyName] = value;
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        /// <summary>
        /// Returns the shared material itself, whereas Unity's materials getter hands out copies
        /// for this renderer.
        /// </summary>
        public Material[] materials => sharedMaterial == null ? new Material[0] : new[] { sharedMaterial };
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class BoxCollider : Component
    {
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();
        public readonly Transform transform;
        public bool activeSelf { get; private set; } = true;
        internal bool KeptOnLoad;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Scene.Add(this);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject gameObject = new GameObject(type.ToString());
            gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            gameObject.AddComponent<BoxCollider>();
            return gameObject;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            m_components.Add(component);
            return component;
        }

        internal void RemoveComponent(Component component) => m_components.Remove(component);

        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() where T : Component => m_components.OfType<T>().FirstOrDefault();

        public Component GetComponent(string typeName) => m_components.FirstOrDefault(c => c.GetType().Name == typeName);

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            List<T> result = new List<T>();
            if (includeInactive || activeSelf)
            {
                result.AddRange(m_components.OfType<T>());
                foreach (Transform child in transform.Children)
                    result.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            }

            return result.ToArray();
        }
    }

    /// <summary>The live game objects, in the order they were made.</summary>
    public static class Scene
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();

        public static IReadOnlyList<GameObject> Objects => s_objects;

        internal static void Add(GameObject gameObject) => s_objects.Add(gameObject);
        internal static void Remove(GameObject gameObject) => s_objects.Remove(gameObject);

        /// <summary>What loading another game does: destroys every object not kept on load.</summary>
        public static void Unload()
        {
            foreach (GameObject gameObject in s_objects.ToList())
                if (gameObject.transform.parent == null && !gameObject.KeptOnLoad)
                    Object.Destroy(gameObject);
        }

        public static void Clear()
        {
            foreach (GameObject gameObject in s_objects.ToList())
                Object.Destroy(gameObject);
        }
    }
}

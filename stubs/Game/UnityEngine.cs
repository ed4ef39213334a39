// Stand-in for the Unity engine: objects, components and transforms hold their state so it can be
// read back; nothing is drawn.
namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b)
        {
            this.r = r; this.g = g; this.b = b; a = 1f;
        }

        public static Color gray => new(0.5f, 0.5f, 0.5f);
        public static Color cyan => new(0f, 1f, 1f);
        public static Color white => new(1f, 1f, 1f);
        public static Color green => new(0f, 1f, 0f);
        public static Color yellow => new(1f, 0.92f, 0.016f);
        public static Color red => new(1f, 0f, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x; this.y = y; this.z = z;
        }

        public override string ToString() => $"({x:0.###}, {y:0.###}, {z:0.###})";
    }

    /// <summary>Holds the Euler angles it was made from.</summary>
    public struct Quaternion
    {
        public Vector3 eulerAngles;

        public static Quaternion Euler(float x, float y, float z) => new() { eulerAngles = new Vector3(x, y, z) };

        public override string ToString() => eulerAngles.ToString();
    }

    public class Object
    {
        public string name = "";

        /// <summary>Takes the object out of its parent, so it is no longer found on the rig.</summary>
        public static void Destroy(Object obj)
        {
            // Unity destroys the object at the end of the frame. Here it stays alive, and any
            // object that is not a GameObject is left as it is.
            if (obj is GameObject go) go.transform.SetParent(null, false);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            // The component's name is copied once here. In Unity, a component's name is always its
            // GameObject's current name.
            var component = new T { gameObject = this, name = name };
            _components.Add(component);
            return component;
        }

        public T? GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new();

        public Transform? parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; }
        public Vector3 localScale { get; set; } = new(1f, 1f, 1f);

        /// <summary>
        /// worldPositionStays is ignored here. Unity with true adjusts the local pose so the world
        /// pose is kept.
        /// </summary>
        public void SetParent(Transform? parent, bool worldPositionStays)
        {
            this.parent?._children.Remove(this);
            this.parent = parent;
            parent?._children.Add(this);
        }

        /// <summary>
        /// Only an exact direct child name matches. Unity also follows paths containing '/'.
        /// </summary>
        public Transform? Find(string name) => _children.FirstOrDefault(c => c.name == name);
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a shader here. Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, int> _ints;

        public Material(Shader shader, params string[] properties)
        {
            this.shader = shader;
            _ints = properties.ToDictionary(p => p, _ => 0);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 3000;

        public bool HasProperty(string name) => _ints.ContainsKey(name);

        public void SetInt(string name, int value) => _ints[name] = value;
    }
}

namespace UnityEngine.UI
{
    /// <summary>Nothing in this namespace is called; the type lets the mod's using compile.</summary>
    public class Graphic : Component { }
}

namespace Il2CppTMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Center }

    public class TextMeshPro : Component
    {
        private Material? _fontMaterial;

        public string text { get; set; } = "";
        public Color color { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public float fontSize { get; set; }
        public bool enableWordWrapping { get; set; }
        public bool richText { get; set; }
        public int sortingOrder { get; set; }

        /// <summary>The text's own material, made on first use from the distance field shader.</summary>
        public Material fontMaterial => _fontMaterial ??= new Material(Shader.Find("TextMeshPro/Distance Field"), "unity_GUIZTestMode");
    }
}

namespace Il2CppSLZ.Marrow
{
    using UnityEngine;

    public class RigManager : Component
    {
        public string avatarID = "";
    }

    public class Hand : Component
    {
        public Transform? palmPositionTransform;
    }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : UnityEngine.Component
    {
        public float handSizeMult = 1f;
        public float heightPercent = 1f;
    }
}

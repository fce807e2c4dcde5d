// A plain stand-in for the Unity engine, used only to build and test TrueOverdraw here: it holds
// just the members that the code, its tests and the example call, and renders nothing.

using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        public string name { get; set; } = "";

        /// <summary>
        /// Unity delays Destroy until after the current frame's update. This stub flags the object
        /// at once.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if ((object) obj != null) obj._destroyed = true;
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object x, Object y) => IsNull(x) ? IsNull(y) : ReferenceEquals(x, y);

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other is Object obj && this == obj;

        public override int GetHashCode() => base.GetHashCode();

        private static bool IsNull(Object obj) => (object) obj == null || obj._destroyed;
    }

    public class Renderer : Object
    {
        private Material[] _sharedMaterials = new Material[0];

        // The getter hands out a copy, so a change to it counts only once it is assigned back.
        public Material[] sharedMaterials
        {
            get => (Material[]) _sharedMaterials.Clone();
            set => _sharedMaterials = (Material[]) value.Clone();
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();

        /// <summary>
        /// The shader argument is ignored here. A Unity material takes its properties from its
        /// shader.
        /// </summary>
        public Material(Shader shader)
        {
        }

        public Material(Material source)
        {
            name = source.name;
            _ints = new Dictionary<int, int>(source._ints);
            _colors = new Dictionary<int, Color>(source._colors);
        }

        public void SetInt(int nameID, int value) => _ints[nameID] = value;

        public int GetInt(int nameID) => _ints.TryGetValue(nameID, out var value) ? value : 0;

        public void SetColor(int nameID, Color value) => _colors[nameID] = value;

        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out var value) ? value : default(Color);
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> _propertyIds = new Dictionary<string, int>();
        private static readonly HashSet<string> _globalKeywords = new HashSet<string>();
        private static readonly Dictionary<int, float> _globalFloats = new Dictionary<int, float>();

        private Shader()
        {
        }

        /// <summary>
        /// Unity returns null for a shader name it cannot find. This stub returns a new Shader for
        /// any name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };

        public static int PropertyToID(string name)
        {
            // The ids are sequential, starting at 1 in the order names are first seen. Unity gives
            // its own ids.
            if (!_propertyIds.TryGetValue(name, out var id)) _propertyIds[name] = id = _propertyIds.Count + 1;

            return id;
        }

        public static void EnableKeyword(string keyword) => _globalKeywords.Add(keyword);

        public static void DisableKeyword(string keyword) => _globalKeywords.Remove(keyword);

        public static bool IsKeywordEnabled(string keyword) => _globalKeywords.Contains(keyword);

        public static void SetGlobalFloat(int nameID, float value) => _globalFloats[nameID] = value;

        public static float GetGlobalFloat(int nameID) => _globalFloats.TryGetValue(nameID, out var value) ? value : 0f;
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Unity sends this to its console. This stub writes it to standard output, which the tests
        /// capture.
        /// </summary>
        public static void LogWarning(object message) => System.Console.WriteLine(message);
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        Zero = 0,
        One = 1
    }

    public enum BlendOp
    {
        Add = 0
    }
}

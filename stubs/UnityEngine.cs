// Stand-in for Unity's UnityEngine (the engine is not served here): plain objects, components and
// transforms with real vector, quaternion and matrix maths, a frame step that calls Update, keys the
// host presses, and flat ground at height 0 for rays. Only the members that RuneTraps, the example
// host and the tests call. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum KeyCode { None = 0, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum MaterialGlobalIlluminationFlags { None = 0 }

    public class Object
    {
        private static readonly List<Object> Pending = new List<Object>();
        private bool _destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(Alive(a), Alive(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();
        private static Object Alive(Object o) => o is null || o._destroyed ? null : o;

        // Deferred to the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj != null) Pending.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj != null) obj.Destroyed();
        }

        internal virtual void Destroyed() => _destroyed = true;

        internal static void FlushDestroyed()
        {
            while (Pending.Count > 0)
            {
                var o = Pending[0];
                Pending.RemoveAt(0);
                DestroyImmediate(o);
            }
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = original.Clone(null);
            copy.name += "(Clone)";
            copy.transform.localPosition = position;
            copy.transform.localRotation = rotation;
            copy.Wake();
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copy = original.Clone(parent);
            copy.name += "(Clone)";
            copy.Wake();
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Searches only behaviours that have had Awake and are not destroyed, inactive ones
            // included. Unity skips inactive objects and also finds non-behaviour types such as
            // Transform, which give nothing here.
            return MonoBehaviour.Live.OfType<T>().Where(o => o != null).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            _active = value;
            Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy && c is MonoBehaviour b) b.Awaken();
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            var found = new List<T>(GetComponents<T>());
            foreach (Transform child in transform)
            {
                found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            }
            return found.ToArray();
        }

        // Awake for every behaviour that is now active and has not had it.
        internal void Wake()
        {
            foreach (var b in GetComponentsInChildren<MonoBehaviour>())
            {
                b.Awaken();
            }
        }

        // Unity copies a whole hierarchy on Instantiate; each component copies its own data.
        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name) { layer = layer, _active = _active };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var c in Components.Where(c => !(c is Transform)))
            {
                copy.Attach(c.Copy());
            }
            foreach (Transform child in transform)
            {
                child.gameObject.Clone(copy.transform);
            }
            return copy;
        }

        internal override void Destroyed()
        {
            if (this == null) return;
            foreach (Transform child in transform)
            {
                child.gameObject.Destroyed();
            }
            foreach (var c in Components.ToArray())
            {
                c.Destroyed();
            }
            transform.SetParent(null, false);
            base.Destroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal Component Copy()
        {
            // MemberwiseClone copies every field, private ones too, and references into the
            // original hierarchy still point at the originals. Unity copies serialized fields only
            // and remaps such references to the copies.
            var c = (Component)MemberwiseClone();
            c.Copied();
            return c;
        }

        internal virtual void Copied()
        {
        }

        internal override void Destroyed()
        {
            gameObject.Components.Remove(this);
            base.Destroyed();
        }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private bool _awake;

        internal void Awaken()
        {
            if (_awake) return;
            _awake = true;
            Live.Add(this);
            // Awake is called but not OnEnable, which Unity calls right after it on an active
            // behaviour.
            Call("Awake");
        }

        internal void Call(string method)
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        internal override void Copied() => _awake = false;

        internal override void Destroyed()
        {
            if (_awake && Live.Remove(this)) Call("OnDestroy");
            base.Destroyed();
        }
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> _children = new List<Transform>();
        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored: the local values stay, so the world position can change.
        /// Unity with true adjusts the local values to keep it.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?._children.Remove(this);
            parent = p;
            p?._children.Add(this);
        }

        /// <summary>
        /// Looks only at direct children with the exact name; Unity also takes paths such as "a/b".
        /// </summary>
        public Transform Find(string n) => _children.FirstOrDefault(c => c.name == n);
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        public bool IsChildOf(Transform t)
        {
            for (var x = this; x != null; x = x.parent)
            {
                if (x == t) return true;
            }
            return false;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var local = Matrix4x4.InverseTRS(localPosition, localRotation, localScale);
                return parent == null ? local : local * parent.worldToLocalMatrix;
            }
        }

        public Vector3 position
        {
            get => TransformPoint(Vector3.zero);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public float this[int i]
        {
            get => i == 0 ? x : i == 1 ? y : z;
            set
            {
                if (i == 0) x = value;
                else if (i == 1) y = value;
                else z = value;
            }
        }

        public float magnitude => (float)Math.Sqrt(Dot(this, this));
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            double half = degrees * Math.PI / 360.0;
            var a = axis.normalized * (float)Math.Sin(half);
            return new Quaternion(a.x, a.y, a.z, (float)Math.Cos(half));
        }

        // Unity's order: around z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            from = from.normalized;
            to = to.normalized;
            float d = Vector3.Dot(from, to);
            if (d < -0.99999f)
            {
                var axis = Vector3.Cross(Vector3.right, from);
                return AngleAxis(180f, axis.magnitude > 1e-3f ? axis : Vector3.Cross(Vector3.up, from));
            }
            var c = Vector3.Cross(from, to);
            var q = new Quaternion(c.x, c.y, c.z, 1f + d);
            float n = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }
    }

    public struct Matrix4x4
    {
        /// <summary>
        /// A default Matrix4x4 has no array here, so using one throws; in Unity it is all zeros.
        /// </summary>
        private float[] _m; // row-major

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new float[16];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    for (int k = 0; k < 4; k++) r[i * 4 + j] += a._m[i * 4 + k] * b._m[k * 4 + j];
                }
            }
            return new Matrix4x4 { _m = r };
        }

        public Vector3 MultiplyPoint3x4(Vector3 p)
        {
            var v = new Vector3();
            for (int i = 0; i < 3; i++) v[i] = _m[i * 4] * p.x + _m[i * 4 + 1] * p.y + _m[i * 4 + 2] * p.z + _m[i * 4 + 3];
            return v;
        }

        // Column j of the rotation, i.e. where the rotation sends axis j.
        private static Vector3 Axis(Quaternion r, int j)
        {
            var e = Vector3.zero;
            e[j] = 1f;
            return r * e;
        }

        // Translation * rotation * scale.
        public static Matrix4x4 TRS(Vector3 t, Quaternion r, Vector3 s)
        {
            var m = new float[16];
            for (int j = 0; j < 3; j++)
            {
                var col = Axis(r, j) * s[j];
                for (int i = 0; i < 3; i++) m[i * 4 + j] = col[i];
            }
            for (int i = 0; i < 3; i++) m[i * 4 + 3] = t[i];
            m[15] = 1f;
            return new Matrix4x4 { _m = m };
        }

        // The inverse of TRS(t, r, s): scale⁻¹ * rotation⁻¹ * translation⁻¹.
        internal static Matrix4x4 InverseTRS(Vector3 t, Quaternion r, Vector3 s)
        {
            var m = new float[16];
            for (int i = 0; i < 3; i++)
            {
                var row = Axis(r, i) / s[i];
                for (int j = 0; j < 3; j++) m[i * 4 + j] = row[j];
                m[i * 4 + 3] = -Vector3.Dot(row, t);
            }
            m[15] = 1f;
            return new Matrix4x4 { _m = m };
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Vector3 extents => size * 0.5f;
    }

    public static class Mathf
    {
        public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }

        // Stand-in only: one frame of the given length. Update runs on every active behaviour, then
        // the destroys of the frame happen and pressed keys are released.
        public static void Step(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            foreach (var b in MonoBehaviour.Live.ToArray())
            {
                // Only Update runs in this stub; Unity also calls Start before a behaviour's first
                // Update, as well as LateUpdate and FixedUpdate.
                if (b != null && b.gameObject.activeInHierarchy) b.Call("Update");
            }
            Object.FlushDestroyed();
            Input.Released();
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        // Stand-in only: the host presses a key; it is down for the next frame.
        public static void Press(KeyCode key) => Down.Add(key);
        internal static void Released() => Down.Clear();
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
    }

    public struct LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "static_solid", "terrain", "piece" };

        /// <summary>
        /// Layers are just positions in this list; Unity reads them from the project's layer
        /// settings.
        /// </summary>
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(i => i >= 0).Sum(i => 1 << i);
    }

    public static class Physics
    {
        // The stand-in world has one thing to hit: flat terrain at height 0.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            var dir = direction.normalized;
            if ((layerMask & (1 << LayerMask.NameToLayer("terrain"))) == 0 || dir.y >= 0f) return false;
            float t = origin.y / -dir.y;
            if (t < 0f || t > maxDistance) return false;
            hitInfo.point = origin + dir * t;
            hitInfo.point.y = 0f;
            hitInfo.distance = t;
            return true;
        }
    }

    public class Mesh : Object
    {
        /// <summary>
        /// A plain field, so reading it gives the mesh's own array; Unity's vertices property
        /// returns a copy.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals;
        public Vector2[] uv;
        public int[] triangles;
        public Rendering.IndexFormat indexFormat;
        public Bounds bounds { get; private set; }
        public int vertexCount => vertices.Length;

        public void RecalculateBounds()
        {
            // A mesh without vertices throws here; Unity gives empty bounds.
            var min = vertices.Aggregate(vertices[0], Vector3.Min);
            var max = vertices.Aggregate(vertices[0], Vector3.Max);
            bounds = new Bounds { center = (min + max) * 0.5f, size = max - min };
        }

        // Tangents only matter to a renderer, and there is none here.
        public void RecalculateTangents()
        {
        }
    }

    public class Shader : Object
    {
        // Every shader is there in the stand-in.
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object
    {
        public int width, height, anisoLevel;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            // Format, mip chain and linear are ignored, and only the size is kept; Unity uses them
            // for the texture's storage.
            this.width = width;
            this.height = height;
        }

        // Pixels only matter to a renderer, and there is none here.
        public void SetPixels32(Color32[] colors)
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public static class ImageConversion
    {
        // PNG and JPEG, decoded by StbImageSharp.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            try
            {
                // Only the size is taken from the decoded image and the pixels are dropped; Unity
                // loads them into the texture.
                var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                tex.width = image.Width;
                tex.height = image.Height;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, name = texture.name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public int renderQueue;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        /// <summary>
        /// globalIlluminationFlags is not copied, unlike Unity, which copies the whole source
        /// material.
        /// </summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            _props = new Dictionary<string, object>(source._props);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; }
        public Color color { get => _props.TryGetValue("_Color", out var c) ? (Color)c : new Color(1f, 1f, 1f); set => _props["_Color"] = value; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>
        /// True only for properties set on this material; Unity answers from the shader's property
        /// list.
        /// </summary>
        public bool HasProperty(string n) => _props.ContainsKey(n);
        public void SetTexture(string n, Texture t) => _props[n] = t;
        public Texture GetTexture(string n) => _props.TryGetValue(n, out var t) ? (Texture)t : null;
        public void SetFloat(string n, float v) => _props[n] = v;
        public void SetColor(string n, Color c) => _props[n] = c;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Renderer : Component
    {
        private Material _own;
        public bool enabled = true;
        public bool receiveShadows;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode;

        // The first read gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                // The copy keeps the source's name; Unity's copy gets " (Instance)" appended.
                if (_own == null) sharedMaterial = _own = new Material(sharedMaterial);
                return _own;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class LODGroup : Component
    {
    }

    public class Collider : Component
    {
    }

    public class Rigidbody : Component
    {
    }

    public class Light : Component
    {
        public LightType type;
        public LightShadows shadows;
        public float range, intensity;
        public Color color;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}

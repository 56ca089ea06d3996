// Stand-in for UnityEngine, the engine, which is not rebuilt: objects, the hierarchy, components with
// Awake/Start/Update/OnDestroy called as Unity calls them, transforms, materials and pixels, so that
// the plug-in's code runs through them. Nothing is drawn. The host drives frames with Engine.Frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Object
    {
        private static int lastId;
        private int id = ++lastId;
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public int GetInstanceID() => id;
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static GameObject Instantiate(GameObject original, Transform parent = null) =>
            Instantiate(original, parent, original.transform.localPosition, original.transform.localRotation);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
            Instantiate(original, null, position, rotation);

        private static GameObject Instantiate(GameObject original, Transform parent, Vector3 position, Quaternion rotation)
        {
            GameObject clone = Clone(original, parent, original.name + "(Clone)");
            clone.transform.localPosition = position;
            clone.transform.localRotation = rotation;
            if (clone.activeInHierarchy) Engine.Wake(clone);
            return clone;
        }

        // Components are copied field by field, so a clone shares lists and arrays with its original
        // as Unity's serialized copies share assets; lifecycle state starts anew.
        private static GameObject Clone(GameObject source, Transform parent, string name)
        {
            GameObject copy = new(name) { layer = source.layer };
            copy.activeSelf = false;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components.Skip(1))
            {
                Component c = (Component)component.MemberwiseClone();
                c.id = ++lastId;
                c.destroyed = false;
                if (c is MonoBehaviour b) b.awake = b.started = false;
                copy.Attach(c);
            }
            foreach (Transform child in source.transform) Clone(child.gameObject, copy.transform, child.name);
            copy.activeSelf = source.activeSelf;
            return copy;
        }

        /// <summary>
        /// Destroys at once, OnDestroy included. Unity waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);

        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform) DestroyImmediate(child.gameObject);
                foreach (Component c in go.components.ToArray()) if (c is not Transform) DestroyImmediate(c);
                go.transform.parent?.children.Remove(go.transform);
                go.transform.destroyed = true;
                GameObject.All.Remove(go);
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour { awake: true } b) Engine.Call(b, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }

        /// <summary>
        /// sort is ignored, and results follow object creation order. Unity sorts by instance ID
        /// when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object =>
            GameObject.All.Where(g => inactive == FindObjectsInactive.Include || g.activeInHierarchy)
                .SelectMany(g => g.components).OfType<T>().ToArray();
    }

    /// <summary>
    /// The engine's player loop, driven by the host: Frame runs Start once, then Update, on every
    /// enabled behaviour of an active object.
    /// </summary>
    public static class Engine
    {
        internal static void Wake(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour { awake: false } b && b)
                {
                    b.awake = true;
                    Call(b, "Awake");
                }
            foreach (Transform child in go.transform)
                if (child.gameObject.activeSelf) Wake(child.gameObject);
        }

        /// <summary>
        /// Only Start and Update are ever called. Unity's frame also runs FixedUpdate and
        /// LateUpdate.
        /// </summary>
        public static void Frame()
        {
            List<MonoBehaviour> live = GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components)
                .OfType<MonoBehaviour>().Where(b => b.enabled).ToList();
            foreach (MonoBehaviour b in live.Where(b => !b.started))
            {
                b.started = true;
                if (b) Call(b, "Start");
            }
            foreach (MonoBehaviour b in live)
                if (b && b.enabled && b.gameObject.activeInHierarchy) Call(b, "Update");
        }

        internal static void Call(MonoBehaviour b, string method)
        {
            for (Type type = b.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(b, null); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Throw(e.InnerException); }
                return;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        public int layer;
        public bool activeSelf { get; internal set; } = true;
        public Transform transform { get; }

        public GameObject(string name = "")
        {
            this.name = name;
            transform = Attach(new Transform());
            All.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent?.gameObject.activeInHierarchy ?? true);

        /// <summary>
        /// No OnEnable or OnDisable is called on this or any other change. Unity calls them as an
        /// object turns on or off.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (activeInHierarchy) Engine.Wake(this);
        }

        internal T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = Attach(new T());
            if (activeInHierarchy) Engine.Wake(this);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform) child.gameObject.Collect(found, includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    if (t.gameObject.GetComponent<T>() is { } found) return found;
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake, started;
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 keptPosition = position;
            Quaternion keptRotation = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) (position, rotation) = (keptPosition, keptRotation);
            if (gameObject.activeInHierarchy) Engine.Wake(gameObject);
        }

        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * new Vector3(0, 0, 1);

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent ? parent.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(localRotation) * ((parent ? parent.InverseTransformPoint(point) : point) - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();
        public bool enabled = true, forceRenderingOff, isPartOfStaticBatch;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }

        /// <summary>
        /// The world-space box around the mesh of the MeshFilter beside it.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
                Bounds world = new(transform.TransformPoint(local.min), Vector3.zero);
                world.Encapsulate(transform.TransformPoint(local.max));
                return world;
            }
        }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class Mesh : Object { public Bounds bounds; }
    public class Rigidbody : Component { }
    public class Collider : Component { public bool enabled = true, isTrigger; }
    public class BoxCollider : Collider { public Vector3 center, size = Vector3.one; }
    public class Sprite : Object { }
    public class Shader : Object { }

    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;
        public Material(Shader shader) => this.shader = shader;
        public Material(Material source) : this(source.shader) => (name, mainTexture) = (source.name, source.mainTexture);
    }

    public class Texture : Object
    {
        internal Color[] pixels;
        public int width, height, anisoLevel = 1;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;

        protected Texture(int width, int height) => (this.width, this.height, pixels) = (width, height, new Color[width * height]);
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : base(width, height) { }
        /// <summary>
        /// format and mipChain are ignored. Unity uses them for the texture's pixel layout and
        /// mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) { }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) => colors.CopyTo(pixels, 0);

        /// <summary>
        /// Uploads the pixels; the stand-in keeps them where they are, so nothing is left to do.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        private RenderTexture(int width, int height) : base(width, height) { }

        /// <summary>
        /// depth, format and readWrite are ignored, and each call makes a new texture, which
        /// ReleaseTemporary destroys. Unity hands out and takes back pooled textures.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new(width, height);

        public static void ReleaseTemporary(RenderTexture texture) => Object.Destroy(texture);
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies the source's pixels into the target, scaled to its size by nearest pixel.
        /// </summary>
        public static void Blit(Texture source, RenderTexture target)
        {
            for (int y = 0; y < target.height; y++)
                for (int x = 0; x < target.width; x++)
                    target.pixels[y * target.width + x] = source.pixels[y * source.height / target.height * source.width + x * source.width / target.width];
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) => (this.r, this.g, this.b, this.a) = (r, g, b, a);

        public static void RGBToHSV(Color c, out float h, out float s, out float v)
        {
            v = Math.Max(c.r, Math.Max(c.g, c.b));
            float range = v - Math.Min(c.r, Math.Min(c.g, c.b));
            s = v > 0 ? range / v : 0;
            h = range == 0 ? 0 : v == c.r ? (c.g - c.b) / range : v == c.g ? 2 + (c.b - c.r) / range : 4 + (c.r - c.g) / range;
            h = (h / 6 + 1) % 1;
        }
    }

    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string html, out Color color)
        {
            color = default;
            string hex = html.TrimStart('#');
            // Only six or eight hex digits are accepted. Unity's version also takes three- or
            // four-digit forms and colour names such as red.
            if (hex.Length is not (6 or 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
                return false;
            if (hex.Length == 6) value = value << 8 | 0xFF;
            color = new Color((value >> 24) / 255f, (value >> 16 & 0xFF) / 255f, (value >> 8 & 0xFF) / 255f, (value & 0xFF) / 255f);
            return true;
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);
    }

    public static class LayerMask
    {
        /// <summary>
        /// A fixed table: "Default" is 0, "piece" is 10, and any other name is -1. Unity reads the
        /// names from the project's layer settings.
        /// </summary>
        public static int NameToLayer(string layerName) => layerName switch { "Default" => 0, "piece" => 10, _ => -1 };
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator *(float f, Vector3 a) => a * f;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        internal static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new(q.x, q.y, q.z), t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        /// <summary>
        /// Degrees about z, then x, then y, as Unity applies them.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            static Quaternion Axis(float degrees, int axis)
            {
                float half = degrees * MathF.PI / 360f, s = MathF.Sin(half);
                return new Quaternion(axis == 0 ? s : 0, axis == 1 ? s : 0, axis == 2 ? s : 0, MathF.Cos(half));
            }
            return Axis(y, 1) * Axis(x, 0) * Axis(z, 2);
        }

        public Vector3 eulerAngles
        {
            get
            {
                static float Degrees(float radians) => (radians * 180f / MathF.PI + 360f) % 360f;
                float sinX = Math.Clamp(-2f * (y * z - w * x), -1f, 1f);
                return new Vector3(Degrees(MathF.Asin(sinX)), Degrees(MathF.Atan2(2f * (x * z + w * y), 1f - 2f * (x * x + y * y))),
                    Degrees(MathF.Atan2(2f * (x * y + w * z), 1f - 2f * (x * x + z * z))));
            }
        }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) => (this.center, extents) = (center, size * 0.5f);
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 point)
        {
            Vector3 low = Vector3.Min(min, point), high = Vector3.Max(max, point);
            center = (low + high) * 0.5f;
            extents = (high - low) * 0.5f;
        }

        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

// Stand-in for the Unity engine (UnityEngine): objects, components, hierarchy and assets as plain state with a live-object registry.
using System;
using System.Collections.Generic;
using System.Linq;
using UnhollowerBaseLib;
namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object : Il2CppSystem.Object
    {
        static readonly List<Object> lebende = new();
        internal bool zerstoert;
        string eigenerName = "";
        public virtual string name { get => eigenerName; set => eigenerName = value ?? ""; }
        public HideFlags hideFlags;
        static int naechsteId;
        readonly int id = System.Threading.Interlocked.Increment(ref naechsteId);
        public Object() { lock (lebende) lebende.Add(this); }
        public int GetInstanceID() => id;

        internal static List<Object> Lebende() { lock (lebende) return lebende.ToList(); }
        internal static bool Aktiv(Object o) => o is GameObject g ? g.activeInHierarchy : o is not Component c || c.gameObject.activeInHierarchy;
        internal static Il2CppReferenceArray<T> Reihe<T>(IList<T> l) where T : Il2CppObjectBase
        {
            var r = new Il2CppReferenceArray<T>(l.Count);
            for (int i = 0; i < l.Count; i++) r[i] = l[i];
            return r;
        }
        // Objects of a scene at rest count as unloaded: no search finds them.
        internal static bool Ruht(Object o) => (o as GameObject ?? (o as Component)?.gameObject)?.transform.root.gameObject.ruht == true;
        static IEnumerable<Object> Suche(System.Type t, bool alle) => Lebende().Where(o => t.IsInstanceOfType(o) && !Ruht(o) && (alle || Aktiv(o)));

        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type t) => Reihe(Suche(t.Typ, false).ToList());
        public static Object FindObjectOfType(Il2CppSystem.Type t) => Suche(t.Typ, false).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => (T)Suche(typeof(T), false).FirstOrDefault();
        internal static Il2CppReferenceArray<Object> AlleVomTyp(Il2CppSystem.Type t) => Reihe(Suche(t.Typ, true).ToList());

        /// <summary>
        /// Destroys at once, so the object compares equal to null right after the call, unlike
        /// Unity, which delays destruction until after the current update.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is null || o.zerstoert) return;
            o.zerstoert = true;
            lock (lebende) lebende.Remove(o);
            if (o is GameObject g)
            {
                foreach (var k in g.transform.kinder.ToList()) Destroy(k.gameObject);
                g.transform.parent?.kinder.Remove(g.transform);
                foreach (var c in g.teile.ToList()) { c.zerstoert = true; lock (lebende) lebende.Remove(c); }
            }
            else if (o is Component c && c is not Transform) c.gameObject.teile.Remove(c);
        }
        /// <summary>
        /// For a child object this stub marks its root, unlike Unity, which only keeps root objects
        /// and warns for others.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { if (o is GameObject g) g.transform.root.gameObject.bleibt = true; else if (o is Component c) DontDestroyOnLoad(c.gameObject); }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is Component c) return (T)(Object)Instantiate(c.gameObject).GetComponent(c.GetType());
            if (original is not GameObject g) return (T)Kopie(original, new Dictionary<Object, Object>());
            var zuordnung = new Dictionary<Object, Object>();
            var neu = Klonen(g, null, zuordnung);
            foreach (var o in zuordnung.Values) Umbiegen(o, zuordnung);
            return (T)(Object)neu;
        }
        static GameObject Klonen(GameObject g, Transform eltern, Dictionary<Object, Object> zuordnung)
        {
            var n = new GameObject(eltern == null ? g.name + "(Clone)" : g.name);
            zuordnung[g] = n;
            n.aktiv = g.aktiv; n.layer = g.layer;
            var t = n.transform;
            t.lokalPos = eltern == null ? g.transform.position : g.transform.lokalPos; t.lokalDreh = eltern == null ? g.transform.rotation : g.transform.lokalDreh; t.lokalGroesse = g.transform.lokalGroesse;
            zuordnung[g.transform] = t;
            if (eltern != null) { t.eltern = eltern; eltern.kinder.Add(t); }
            foreach (var c in g.teile.Where(c => c is not Transform)) n.Anhaengen((Component)Kopie(c, zuordnung));
            foreach (var k in g.transform.kinder) Klonen(k.gameObject, t, zuordnung);
            return n;
        }
        static Object Kopie(Object o, Dictionary<Object, Object> zuordnung)
        {
            var n = (Object)Activator.CreateInstance(o.GetType());
            for (var t = o.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    f.SetValue(n, f.GetValue(o));
            n.eigenerName = o.eigenerName; n.hideFlags = o.hideFlags;
            zuordnung[o] = n;
            return n;
        }
        static void Umbiegen(Object o, Dictionary<Object, Object> zuordnung)
        {
            for (var t = o.GetType(); t != null && t != typeof(Component) && t != typeof(GameObject); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    if (f.GetValue(o) is Object alt && zuordnung.TryGetValue(alt, out var neu) && f.FieldType.IsInstanceOfType(neu)) f.SetValue(o, neu);
        }

        public static bool operator ==(Object a, Object b) => a is null || a.zerstoert ? b is null || b.zerstoert : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => $"{name} ({GetType().Name})";
    }

    public class GameObject : Object
    {
        internal readonly List<Component> teile = new();
        internal bool aktiv = true, bleibt, ruht;
        // The scene the object was made in; "" before the first scene, which then takes it.
        internal string szene = SceneManagement.SceneManager.GetActiveScene().name;
        public int layer;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; Anhaengen(new Transform()); }
        internal void Anhaengen(Component c) { c.go = this; teile.Add(c); }
        public Transform transform => (Transform)teile[0];
        public bool activeSelf => aktiv;
        public bool activeInHierarchy => aktiv && !ruht && (transform.eltern == null || transform.eltern.gameObject.activeInHierarchy);
        public void SetActive(bool wert) { aktiv = wert; }
        public SceneManagement.Scene scene => transform.root.gameObject.bleibt ? SceneManagement.SceneManager.Bleibende : SceneManagement.SceneManager.GetActiveScene();

        public T AddComponent<T>() where T : Component, new() { var c = new T(); Anhaengen(c); return c; }
        internal Component GetComponent(System.Type t) => teile.FirstOrDefault(t.IsInstanceOfType);
        public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));
        public Il2CppReferenceArray<T> GetComponents<T>() where T : Component => Reihe(teile.OfType<T>().ToList());
        internal IEnumerable<Component> ImBaum(System.Type t, bool auchInaktive)
        {
            if (!auchInaktive && !activeInHierarchy) yield break;
            foreach (var c in teile) if (t.IsInstanceOfType(c)) yield return c;
            foreach (var k in transform.kinder.ToList()) foreach (var c in k.gameObject.ImBaum(t, auchInaktive)) yield return c;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component => (T)ImBaum(typeof(T), includeInactive).FirstOrDefault();
        public Il2CppReferenceArray<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => Reihe(ImBaum(typeof(T), includeInactive).Cast<T>().ToList());
        public Il2CppReferenceArray<Component> GetComponentsInChildren(Il2CppSystem.Type t, bool includeInactive = false) => Reihe(ImBaum(t.Typ, includeInactive).ToList());
        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t != null; t = t.eltern) if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent(typeof(T)) is T c) return c;
            return null;
        }

        /// <summary>
        /// Compares whole names only, unlike Unity, which also walks a slash-separated path through
        /// the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Lebende().OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        public static GameObject CreatePrimitive(PrimitiveType art)
        {
            var g = new GameObject(art.ToString());
            g.AddComponent<Renderer>(); g.AddComponent<Collider>();
            return g;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        /// <summary>
        /// A component made with new gets its own new object on first use here, whereas Unity does
        /// not support making components with new.
        /// </summary>
        public GameObject gameObject { get { if (go == null) new GameObject(GetType().Name).Anhaengen(this); return go; } }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal Component GetComponent(System.Type t) => gameObject.GetComponent(t);
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public Il2CppReferenceArray<T> GetComponents<T>() where T : Component => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentInChildren<T>(includeInactive);
        public Il2CppReferenceArray<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
        public Il2CppReferenceArray<Component> GetComponentsInChildren(Il2CppSystem.Type t, bool includeInactive = false) => gameObject.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();
    }
    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }
    public class MonoBehaviour : Behaviour
    {
        public void StartCoroutine(System.Collections.IEnumerator routine) => Steuerung.Starten(this, routine);
    }

    public class Transform : Component
    {
        internal Transform eltern;
        internal readonly List<Transform> kinder = new();
        internal Vector3 lokalPos, lokalGroesse = Vector3.one;
        internal Quaternion lokalDreh = Quaternion.identity;
        public Transform parent { get => eltern; set => SetParent(value, true); }
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position; Quaternion dreh = rotation;
            eltern?.kinder.Remove(this);
            eltern = p;
            p?.kinder.Add(this);
            if (worldPositionStays) { position = pos; rotation = dreh; }
        }
        public Transform root => eltern == null ? this : eltern.root;
        public int childCount => kinder.Count;
        public Transform GetChild(int i) => kinder[i];
        public int GetSiblingIndex() => eltern == null ? 0 : eltern.kinder.IndexOf(this);
        public Transform Find(string pfad)
        {
            Transform t = this;
            foreach (var teil in pfad.Split('/')) { t = t?.kinder.FirstOrDefault(k => k.gameObject.name == teil); }
            return t;
        }
        public Vector3 lossyScale => eltern == null ? lokalGroesse : Vector3.Scale(eltern.lossyScale, lokalGroesse);
        public Vector3 localPosition { get => lokalPos; set => lokalPos = value; }
        public Quaternion localRotation { get => lokalDreh; set => lokalDreh = value; }
        public Vector3 localScale { get => lokalGroesse; set => lokalGroesse = value; }
        public Vector3 localEulerAngles { get => lokalDreh.eulerAngles; set => lokalDreh = Quaternion.Euler(value); }
        public Vector3 position { get => eltern == null ? lokalPos : eltern.TransformPoint(lokalPos); set => lokalPos = eltern == null ? value : eltern.InverseTransformPoint(value); }
        public Quaternion rotation { get => eltern == null ? lokalDreh : eltern.rotation * lokalDreh; set => lokalDreh = eltern == null ? value : Quaternion.Inverse(eltern.rotation) * value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale; var q = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x == 0 ? 0 : q.x / s.x, s.y == 0 ? 0 : q.y / s.y, s.z == 0 ? 0 : q.z / s.z);
        }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
    }
    public class Renderer : Component
    {
        public bool enabled = true, forceRenderingOff;
        /// <summary>
        /// The same material as sharedMaterial here, unlike Unity, whose material getter hands out
        /// a copy for this renderer alone; sharedMaterials holds at most this one material.
        /// </summary>
        public Material material;
        public Material sharedMaterial { get => material; set => material = value; }
        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => Reihe(material == null ? new List<Material>() : new List<Material> { material });
            set => material = value != null && value.Length > 0 ? value[0] : null;
        }
        /// <summary>
        /// Always false in this stub, unlike Unity, which reports whether a property block was set.
        /// </summary>
        public bool HasPropertyBlock() => false;
        /// <summary>
        /// A box at the position sized by lossyScale, ignoring rotation and mesh, unlike Unity,
        /// which bounds the actual geometry in world space; a scale of (2,1,1) gives extents
        /// (1,0.5,0.5).
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }
    public class Collider : Component
    {
        public bool enabled = true;
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }
    public class Rigidbody : Component { public bool isKinematic; }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        /// <summary>
        /// Takes the first active, enabled camera, unlike Unity, which looks for an enabled camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera main => Lebende().OfType<Camera>().FirstOrDefault(k => k.isActiveAndEnabled);
        public Vector3 WorldToScreenPoint(Vector3 welt)
        {
            var p = Quaternion.Inverse(transform.rotation) * (welt - transform.position);
            float f = Screen.height / 2f / MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            return p.z == 0 ? new Vector3(Screen.width / 2f, Screen.height / 2f, 0) : new Vector3(Screen.width / 2f + p.x / p.z * f, Screen.height / 2f + p.y / p.z * f, p.z);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }
    public static class Physics
    {
        // The nearest enabled, active collider whose bounds box the ray enters within maxDistance.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            var d = direction.normalized;
            bool treffer = false;
            foreach (var c in Object.Lebende().OfType<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy))
            {
                var b = c.bounds;
                float ein = 0f, aus = maxDistance; int achse = -1;
                float[] o = { origin.x, origin.y, origin.z }, r = { d.x, d.y, d.z }, lo = { b.center.x - b.extents.x, b.center.y - b.extents.y, b.center.z - b.extents.z }, hi = { b.center.x + b.extents.x, b.center.y + b.extents.y, b.center.z + b.extents.z };
                for (int i = 0; i < 3 && ein <= aus; i++)
                {
                    if (Math.Abs(r[i]) < 1e-6f) { if (o[i] < lo[i] || o[i] > hi[i]) ein = float.MaxValue; continue; }
                    float t1 = (lo[i] - o[i]) / r[i], t2 = (hi[i] - o[i]) / r[i];
                    if (Math.Min(t1, t2) > ein) { ein = Math.Min(t1, t2); achse = i; }
                    aus = Math.Min(aus, Math.Max(t1, t2));
                }
                if (ein > aus || achse < 0 || (treffer && ein >= hitInfo.distance)) continue;
                var n = new float[3]; n[achse] = r[achse] > 0 ? -1f : 1f;
                hitInfo = new RaycastHit { point = origin + d * ein, normal = new Vector3(n[0], n[1], n[2]), distance = ein, collider = c };
                treffer = true;
            }
            return treffer;
        }
    }

    public static class Random
    {
        static readonly System.Random zufall = new();
        public static float Range(float min, float max) => min + (float)zufall.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : zufall.Next(min, max);
    }

    public class Texture : Object
    {
        public int width, height;
    }
    public class Texture2D : Texture
    {
        static Texture2D weiss;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture => weiss ??= new Texture2D(4, 4) { name = "UnityWhite" };
    }
    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect textureRect;
    }
    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader, unlike Unity, which returns null for a name it does not
        /// know.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }
    public class Material : Object
    {
        readonly Dictionary<string, object> werte = new();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>
        /// True only for names set through this class, unlike Unity, which asks the shader for its
        /// properties.
        /// </summary>
        public bool HasProperty(string name) => werte.ContainsKey(name);
        public void SetColor(string name, Color c) { werte[name] = c; }
        public Color GetColor(string name) => werte.TryGetValue(name, out var w) && w is Color c ? c : default;
        public void SetFloat(string name, float f) { werte[name] = f; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    }

    public class AudioClip : Object
    {
        public float[] daten = new float[0];
        public int samples, channels, frequency;
        public float length => frequency == 0 ? 0 : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, daten = new float[lengthSamples * channels] };
        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            for (int i = 0; i < data.Length && offsetSamples * channels + i < daten.Length; i++) daten[offsetSamples * channels + i] = data[i];
            return true;
        }
    }
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool playOnAwake = true;
        public float volume = 1f, spatialBlend;
        float startZeit = float.NegativeInfinity;
        /// <summary>
        /// Plays no sound, unlike Unity, and only records the start time; isPlaying then stays true
        /// for the clip's length, e.g. 44100 samples at 22050 Hz give 2 seconds.
        /// </summary>
        public void Play() { startZeit = Time.realtimeSinceStartup; }
        public bool isPlaying => clip != null && Time.realtimeSinceStartup - startZeit < clip.length;
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type t) => Object.AlleVomTyp(t);
    }

    public static class Il2CppImageConversionManager
    {
        /// <summary>
        /// No pixels are decoded: only width and height are read from the data, unlike Unity, which
        /// loads the whole image into the texture.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (tex == null || data == null || data.Length < 24 || !data.Take(8).SequenceEqual(png)) return false;
            static int Zahl(byte[] b, int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
            tex.width = Zahl(data, 16); tex.height = Zahl(data, 20);
            return true;
        }
    }

    public static class Application
    {
        public static string version = "";
        /// <summary>
        /// A new temporary folder per process here, unlike Unity, whose path stays the same between
        /// runs.
        /// </summary>
        public static string persistentDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cms21-daten-" + Environment.ProcessId);
        public static string streamingAssetsPath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "StreamingAssets");
    }
    public static class SystemInfo
    {
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string graphicsDeviceName = "";
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    }
    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static bool visible = true;
        public static CursorLockMode lockState;
    }
}
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
        public int handle;
        public bool IsValid() => handle != 0;
        public Il2CppReferenceArray<GameObject> GetRootGameObjects()
        {
            var s = this;
            return Object.Reihe(Object.Lebende().OfType<GameObject>().Where(g => g.transform.parent == null && !g.ruht && g.scene.handle == s.handle).ToList());
        }
    }
    public static class SceneManager
    {
        static Scene aktiv = new Scene { name = "", handle = 1 };
        internal static readonly Scene Bleibende = new Scene { name = "DontDestroyOnLoad", handle = -1 };
        public static Scene GetActiveScene() => aktiv;
        // Loading a scene puts the objects of the other scenes to rest and wakes its own: the
        // workshop built from the save comes back as it was left instead of being loaded anew.
        internal static void Laden(string name)
        {
            aktiv = new Scene { name = name, handle = aktiv.handle + 1 };
            foreach (var g in Object.Lebende().OfType<GameObject>().Where(g => g.transform.parent == null && !g.bleibt))
            {
                if (g.szene == "") g.szene = name;
                g.ruht = g.szene != name;
            }
        }
    }
}
namespace UnityEngine.UI
{
    public class Text : Behaviour { public string text = ""; }
}
namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour { }
}

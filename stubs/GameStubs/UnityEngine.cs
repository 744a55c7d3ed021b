// Stand-in for the parts of Unity's engine (UnityEngine) that RavenRoute calls. Unity cannot be had
// here; these types keep the engine's rules that the mod relies on (a destroyed object equals null,
// AddComponent runs Awake, rect transforms resolve against their parent with the root canvas as the
// screen) and do real maths, but they render nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        public string name { get; set; } = string.Empty;

        /// <summary>
        /// Destruction happens at once here, unlike Unity, where Destroy takes effect only after
        /// the current frame's Update loop, so the object still compares unequal to null until
        /// then.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            obj._destroyed = true;
            switch (obj)
            {
                case GameObject go:
                    GameObject.Live.Remove(go);
                    foreach (Transform child in go.transform.Children.ToList()) Destroy(child.gameObject);
                    foreach (Component c in go.Components.ToList()) Destroy(c);
                    go.transform.SetParent(null);
                    break;
                case Component component:
                    component.OnDestroyed();
                    break;
            }
        }

        /// <summary>
        /// An empty body: this stub has no scene loading, so there is nothing for it to keep alive,
        /// unlike Unity, which moves the object out of the scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Every live component of type T, in the order their objects were created.</summary>
        public static T[] FindObjectsOfType<T>() where T : Component =>
            GameObject.Live.SelectMany(go => go.Components.OfType<T>()).Where(c => c != null).ToArray();

        // Unity compares a destroyed object equal to null; the mod's null checks rely on it.
        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        public override bool Equals(object? other) => other is Object o ? this == o : other is null && this == null;

        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Live.Add(this);
            bool rect = components.Contains(typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
            }
        }

        public Transform transform { get; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here, unlike Unity, which also calls OnEnable or OnDisable on the
        /// object's behaviours and stops or resumes their Update.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, nonPublic: true)!;
            Attach(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.Live.Add(behaviour);
                // Awake runs even when the object is inactive here, unlike Unity, which delays
                // Awake until the object becomes active and also calls OnEnable right after it.
                type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
            }
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault(c => (c as Object) != null)!;

        public T GetComponentInChildren<T>() where T : class
        {
            if (!activeInHierarchy) return null!;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.Children)
            {
                T found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return null!;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();

        internal virtual void OnDestroyed() { }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // Every live behaviour, in the order it was added: the engine loop calls their Update.
        public static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        internal override void OnDestroyed()
        {
            Live.Remove(this);
            GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform? parent { get; private set; }
        /// <summary>
        /// Position and rotation are stored as plain values that ignore the parent, unlike Unity,
        /// where a child's world position and rotation follow its parent and rotation equals the
        /// parent's rotation times localRotation.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 forward => rotation * Vector3.forward;
        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform? newParent) => SetParent(newParent, true);

        /// <summary>
        /// The worldPositionStays argument is ignored here, since nothing is recomputed on
        /// reparenting, unlike Unity, which adjusts the local values so the world pose stays the
        /// same when it is true.
        /// </summary>
        public void SetParent(Transform? newParent, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 max = offsetMax;
                sizeDelta = max - value;
                anchoredPosition = value + Vector2.Scale(sizeDelta, pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 min = offsetMin;
                sizeDelta = value - min;
                anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
            }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in screen pixels (overlay canvases).</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            // Rotation and any canvas scale factor are left out of the corners here, unlike Unity,
            // whose corners follow the rect's rotation too.
            Resolve(out Vector2 pivotWorld, out Vector2 size, out Vector2 scale);
            Vector2 min = pivotWorld - Vector2.Scale(Vector2.Scale(size, pivot), scale);
            Vector2 max = min + Vector2.Scale(size, scale);
            corners[0] = new Vector3(min.x, min.y, 0f);
            corners[1] = new Vector3(min.x, max.y, 0f);
            corners[2] = new Vector3(max.x, max.y, 0f);
            corners[3] = new Vector3(max.x, min.y, 0f);
        }

        // The root of a hierarchy is a canvas covering the screen; every other rect is laid out
        // inside its parent's rect by anchors, pivot, anchoredPosition and sizeDelta.
        private void Resolve(out Vector2 pivotWorld, out Vector2 size, out Vector2 scale)
        {
            if (!(parent is RectTransform parentRect))
            {
                size = new Vector2(Screen.width, Screen.height);
                pivotWorld = Vector2.Scale(size, pivot);
                scale = Vector2.one;
                return;
            }

            parentRect.Resolve(out Vector2 parentPivot, out Vector2 parentSize, out Vector2 parentScale);
            Vector2 parentMin = -Vector2.Scale(parentSize, parentRect.pivot);
            Vector2 aMin = parentMin + Vector2.Scale(parentSize, anchorMin);
            Vector2 aMax = parentMin + Vector2.Scale(parentSize, anchorMax);
            size = aMax - aMin + sizeDelta;
            Vector2 localPivot = aMin + Vector2.Scale(aMax - aMin, pivot) + anchoredPosition;
            pivotWorld = parentPivot + Vector2.Scale(localPivot, parentScale);
            scale = Vector2.Scale(parentScale, new Vector2(localScale.x, localScale.y));
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera? cam)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return screenPoint.x >= corners[0].x && screenPoint.x <= corners[2].x
                && screenPoint.y >= corners[0].y && screenPoint.y <= corners[2].y;
        }

        // Overlay canvases live in screen space, so a world point is already a screen point.
        public static Vector2 WorldToScreenPoint(Camera? cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }

    public static class Time
    {
        public static int frameCount { get; set; }
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>Keyboard, mouse and joystick keys; the host presses and releases them.</summary>
    public static class Input
    {
        private static readonly Dictionary<KeyCode, int> Held = new Dictionary<KeyCode, int>();

        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) => Held.ContainsKey(key);

        // True only on the frame that the key went down.
        public static bool GetKeyDown(KeyCode key) => Held.TryGetValue(key, out int frame) && frame == Time.frameCount;

        public static void SetKey(KeyCode key, bool down)
        {
            if (!down) Held.Remove(key);
            else if (!Held.ContainsKey(key)) Held[key] = Time.frameCount;
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Settable here, unlike Unity, where main is read-only and gives the first enabled camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera? main { get; set; }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera? worldCamera { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform? t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.gameObject.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>Only its size is kept: with no renderer, nothing reads the pixels.</summary>
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public void SetPixels(Color[] colors) { }
        public void SetPixels32(Color32[] colors) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// The sprite keeps neither the texture nor the rect here, unlike Unity, whose
        /// Sprite.Create keeps both for drawing.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite();

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite();
    }

    public class AudioClip : Object
    {
        private float[] _samples = Array.Empty<float>();

        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, frequency = frequency, _samples = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _samples, offsetSamples, Math.Min(data.Length, _samples.Length - offsetSamples));
            return true;
        }

        public float Peak() => _samples.Length == 0 ? 0f : _samples.Max(Math.Abs);
    }

    /// <summary>Stands in for the sound device: it prints what it plays.</summary>
    public class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            System.Console.WriteLine($"[Audio] PlayOneShot '{clip.name}' {clip.length:F2}s peak={clip.Peak():F2} volume={volumeScale:F2}");
        }
    }
}

// Stand-in for the Unity engine (UnityEngine, its SceneManagement and Input System, UnityEngine.UI,
// TextMeshPro and Unity.Collections): the scene's objects, their messages in Unity's order and the
// frame loop that the console start drives. Nothing is drawn; the start prints the screen as text.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }

    public class Object
    {
        public string name;

        /// <summary>
        /// Only a GameObject is ever destroyed here, and always at the end of the next
        /// PlayerLoop.Tick whatever t is. Unity also destroys components and other objects, and
        /// waits t seconds.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f) { if (obj is GameObject go) PlayerLoop.doomed.Add(go); }
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            return PlayerLoop.components.OfType<T>().FirstOrDefault(c => (c as Component)?.gameObject.activeInHierarchy != false);
        }

        /// <summary>Copies the object with its children and components; references inside the copy point at the copies.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent = null)
        {
            var map = new Dictionary<object, object>();
            GameObject Shell(GameObject src, Transform into)
            {
                var go = new GameObject(src.name, false);
                go.transform.SetParent(into);
                map[src] = go; map[src.transform] = go.transform;
                foreach (var c in src.components.Where(c => c is not Transform)) map[c] = go.Add((Component)Activator.CreateInstance(c.GetType()), false);
                foreach (var child in src.transform.children) Shell(child.gameObject, go.transform).activeSelf = child.gameObject.activeSelf;
                return go;
            }
            var copy = Shell(original, null);
            copy.name += "(Clone)";
            foreach (var (src, dst) in map.Where(e => e.Key is Component and not Transform)) CopyFields(src, dst, map);
            copy.transform.SetParent(parent);
            copy.SetActive(original.activeSelf);
            return copy;
        }

        // As Unity does, only serialized fields (public or [SerializeField]) are copied; plain classes such as events and settings are copied anew.
        private static object CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (var t = src.GetType(); t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                    object v = f.GetValue(src);
                    f.SetValue(dst, v switch
                    {
                        Object o => map.TryGetValue(o, out var c) ? c : o,
                        null or string or ValueType or Array or Delegate => v,
                        _ => CopyFields(v, Activator.CreateInstance(v.GetType()), map)
                    });
                }
            }
            return dst;
        }

        public override string ToString() { return name; }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; internal set; }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "New Game Object") : this(name, true) { }

        internal GameObject(string name, bool active)
        {
            this.name = name;
            activeSelf = active;
            transform = (Transform)Add(new Transform(), false);
        }

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            activeSelf = value;
            if (was != activeInHierarchy) PlayerLoop.Activate(this, !was);
        }

        public Component AddComponent(Type type) { return Add((Component)Activator.CreateInstance(type), true); }
        public T AddComponent<T>() where T : Component, new() { return (T)Add(new T(), true); }

        internal Component Add(Component c, bool wake)
        {
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            PlayerLoop.components.Add(c);
            if (wake && activeInHierarchy && c is MonoBehaviour m) PlayerLoop.Enable(m);
            return c;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(type.IsInstanceOfType); }

        public T GetComponentInChildren<T>()
        {
            // Components on inactive objects are found too, whereas Unity's GetComponentInChildren
            // skips inactive objects unless asked to include them.
            return GetComponent<T>() is T own ? own : transform.children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(); }
        /// <summary>What the component shows, for the start's screen print.</summary>
        internal virtual string Shows => "";
    }

    public class Transform : Component
    {
        public Transform parent { get; private set; }
        internal readonly List<Transform> children = new List<Transform>();

        public void SetParent(Transform newParent)
        {
            bool was = gameObject.activeInHierarchy;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (was != gameObject.activeInHierarchy) PlayerLoop.Activate(gameObject, !was);
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// There is no enabled flag, so a single component cannot be switched off as in Unity; only
        /// its GameObject's activity counts.
        /// </summary>
        internal bool awoken, started;
    }

    /// <summary>The player's frame loop: Unity's messages, deferred destruction and quitting.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<GameObject> doomed = new List<GameObject>();
        private static readonly ConcurrentQueue<SendOrPostCallback> posted = new ConcurrentQueue<SendOrPostCallback>();
        public static bool Quitting { get; internal set; }

        // Async continuations run on the main thread between frames, as with Unity's synchronization context.
        private class Context : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) { posted.Enqueue(_ => d(state)); }
        }

        internal static void Send(MonoBehaviour m, string message)
        {
            try { m.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(m, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Enable(MonoBehaviour m)
        {
            if (!m.awoken) { m.awoken = true; Send(m, "Awake"); }
            Send(m, "OnEnable");
        }

        internal static void Activate(GameObject go, bool on)
        {
            if (!go.activeSelf) return;
            foreach (var m in go.components.OfType<MonoBehaviour>().ToArray())
            {
                if (on) Enable(m); else Send(m, "OnDisable");
            }
            foreach (var child in go.transform.children.ToArray()) Activate(child.gameObject, on);
        }

        public static void Tick()
        {
            if (SynchronizationContext.Current == null) SynchronizationContext.SetSynchronizationContext(new Context());
            while (posted.TryDequeue(out var d))
            {
                try { d(null); } catch (Exception e) { Debug.LogException(e); }
            }
            var live = components.OfType<MonoBehaviour>().Where(m => m.gameObject.activeInHierarchy).ToArray();
            foreach (var m in live.Where(m => !m.started)) { m.started = true; Send(m, "Start"); }
            foreach (var m in live) Send(m, "Update");
            foreach (var go in doomed.Distinct().ToArray())
            {
                // Destroyed objects get OnDisable but never OnDestroy, which Unity sends.
                if (go.activeInHierarchy) Activate(go, false);
                go.transform.SetParent(null);
                Forget(go);
            }
            doomed.Clear();
        }

        private static void Forget(GameObject go)
        {
            components.RemoveAll(c => c.gameObject == go);
            foreach (var child in go.transform.children) Forget(child.gameObject);
        }

        /// <summary>Closes the window as the OS would: OnApplicationQuit, latest objects first.</summary>
        public static void Quit()
        {
            // Only OnApplicationQuit is sent here; Unity then also disables and destroys the
            // objects, sending OnDisable and OnDestroy.
            foreach (var m in components.OfType<MonoBehaviour>().Reverse().Where(m => m.gameObject.activeInHierarchy).ToArray()) Send(m, "OnApplicationQuit");
        }
    }

    public static class Application
    {
        /// <summary>
        /// Only the flag is set, so nothing shuts down and no message is sent, whereas Unity's
        /// player begins quitting.
        /// </summary>
        public static void Quit() { PlayerLoop.Quitting = true; }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
        public static void LogException(Exception e) { LogError(e); }
    }

    public record struct Color(float r, float g, float b, float a = 1f)
    {
        public static Color white => new Color(1, 1, 1);
        public static Color red => new Color(1, 0, 0);
        public static Color green => new Color(0, 1, 0);
        public static Color cyan => new Color(0, 1, 1);
        public override string ToString()
        {
            // The four named colors print by name, whereas Unity prints every Color as RGBA with
            // three decimals.
            return this == white ? "white" : this == red ? "red" : this == green ? "green" : this == cyan ? "cyan" : $"RGBA({r}, {g}, {b}, {a})";
        }
    }

    public record struct Rect(float x, float y, float width, float height);

    public enum TextureFormat { RGBA32 }

    public class Texture2D : Object
    {
        public int width, height;
        private byte[] data;
        /// <summary>
        /// Format and mipmap flag are ignored, and LoadRawTextureData keeps the array without
        /// checking its size, where Unity raises an error for too little data.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public void LoadRawTextureData(byte[] data) { this.data = data; }
        public void Apply() { }
    }

    public class AudioClip : Object
    {
        internal float[] samples;
        internal int frequency;
        /// <summary>
        /// The channel count is not kept, so a two-channel clip reports twice the length Unity
        /// would, since Unity counts samples per channel.
        /// </summary>
        public float length => samples.Length / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = new float[lengthSamples * channels], frequency = frequency };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples, Math.Min(data.Length, samples.Length - offsetSamples));
            return true;
        }
    }

    /// <summary>No sound is played: PlayOneShot prints what it would play.</summary>
    public class AudioSource : Component
    {
        public float spatialBlend;
        public void PlayOneShot(AudioClip clip)
        {
            Debug.Log($"[AudioSource] {gameObject.name} plays {clip.samples.Length} samples at {clip.frequency} Hz, peak {clip.samples.Select(Math.Abs).DefaultIfEmpty().Max():0.0000}");
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name { get; internal set; } }
    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static void RaiseSceneLoaded(string name) { sceneLoaded?.Invoke(new Scene { name = name }, LoadSceneMode.Single); }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private Action calls;
        public void AddListener(Action call) { calls += call; }
        public void RemoveAllListeners() { calls = null; }
        public void Invoke() { calls?.Invoke(); }
    }

    public class UnityEvent<T0>
    {
        private Action<T0> calls;
        public void AddListener(Action<T0> call) { calls += call; }
        public void Invoke(T0 arg) { calls?.Invoke(arg); }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        internal override string Shows => interactable ? " (enabled)" : " (disabled)";
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class Image : MonoBehaviour
    {
        public Color color = Color.white;
        internal override string Shows => " " + color;
    }

    public class RawImage : MonoBehaviour
    {
        public Texture2D texture;
        public Rect uvRect = new Rect(0, 0, 1, 1);
        internal override string Shows => texture == null ? " (no image)" : $" (image {texture.width}x{texture.height})";
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.Events;

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text = "";
        public Color color = Color.white;
        internal override string Shows => $" \"{text}\" {color}";
    }

    public class TMP_InputField : MonoBehaviour
    {
        [SerializeField] private string m_Text = "";
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();

        public string text
        {
            get => m_Text;
            set { if (m_Text == (value ?? "")) return; m_Text = value ?? ""; onValueChanged.Invoke(m_Text); }
        }

        /// <summary>
        /// Does nothing, whereas Unity focuses the field for typing.
        /// </summary>
        public void ActivateInputField() { }
        internal override string Shows => $" [{m_Text}]";
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public struct CallbackContext { }

        private static readonly List<InputAction> all = new List<InputAction>();
        private readonly string binding;
        private bool enabled;
        public event Action<CallbackContext> performed, canceled;

        public InputAction(string name = null, string binding = null) { this.binding = binding; all.Add(this); }
        public void Enable() { enabled = true; }
        public void Disable() { enabled = false; }

        internal static void Key(string key, bool down)
        {
            foreach (var a in all.Where(a => a.enabled && string.Equals(a.binding, "<Keyboard>/" + key, StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                (down ? a.performed : a.canceled)?.Invoke(new CallbackContext());
            }
        }
    }

    /// <summary>The keyboard that the start presses and releases.</summary>
    public static class Keyboard
    {
        public static void Press(string key) { InputAction.Key(key, true); }
        public static void Release(string key) { InputAction.Key(key, false); }
    }
}

namespace Unity.Collections
{
    public struct FixedString64Bytes
    {
        private string value;
        public static implicit operator FixedString64Bytes(string s) { return new FixedString64Bytes { value = s }; }
        /// <summary>
        /// A string of any length is kept, whereas the library's type holds at most 61 bytes of
        /// UTF-8.
        /// </summary>
        public override string ToString() { return value ?? ""; }
    }

    public struct FixedString128Bytes
    {
        private string value;
        public static implicit operator FixedString128Bytes(string s) { return new FixedString128Bytes { value = s }; }
        public override string ToString() { return value ?? ""; }
    }
}

// Stand-in for the Unity engine (not Unity itself): one world of live objects, scenes, frames and
// coroutines, with only the members the plug-in and its host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        bool destroyed;
        public virtual string name { get; set; }
        public HideFlags hideFlags;
        internal virtual bool Alive => !destroyed;

        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, b) || !((object)a != null && a.Alive) && !((object)b != null && b.Alive);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        /// <summary>
        /// Marks the object dead at once, whereas Unity destroys it only after the current frame's
        /// updates.
        /// </summary>
        public static void Destroy(Object o) => o.destroyed = true;
        /// <summary>
        /// Accepts any object, whereas Unity applies DontDestroyOnLoad only to root GameObjects.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) => ((o as Component)?.gameObject ?? (GameObject)o).ownScene = Scene.DontDestroy;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        readonly List<Component> components = new List<Component>();
        internal Scene ownScene = SceneManager.GetActiveScene();
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public RectTransform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<RectTransform>();
            all.Add(this);
        }

        // Stand-in only: setting default(Scene) models an asset that belongs to no loaded scene.
        public Scene scene { get => transform.parent ? transform.parent.gameObject.scene : ownScene; set => ownScene = value; }
        internal override bool Alive => base.Alive && (transform.parent == null || transform.parent.gameObject.Alive);
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            // Only Awake is called; Unity also calls OnEnable here and Start before the first
            // Update.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        internal IEnumerable<Object> WithComponents() => new Object[] { this }.Concat(components);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public RectTransform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal override bool Alive => base.Alive && gameObject.Alive;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Returns nothing, where Unity returns a Coroutine handle.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) { if (routine.MoveNext()) Engine.coroutines.Add((this, routine)); }
    }

    public class Transform : Component
    {
        public Transform parent { get; private set; }
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation;
        /// <summary>
        /// worldPositionStays is ignored; Unity, given true, adjusts the local position, rotation
        /// and scale to keep the world pose.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays) => parent = p;
        public void Rotate(float x, float y, float z) => localRotation *= Quaternion.Euler(x, y, z);
    }

    // Every transform is a RectTransform; rect follows the anchors, sizeDelta and the parent's rect,
    // and a root canvas spans the 1920x1080 screen.
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 100);

        public Rect rect
        {
            get
            {
                var canvas = GetComponent<Canvas>();
                Vector2 size = canvas && canvas.isRootCanvas ? new Vector2(1920, 1080) : sizeDelta;
                if (!(canvas && canvas.isRootCanvas) && parent)
                {
                    var p = ((RectTransform)parent).rect;
                    size += new Vector2(p.width * (anchorMax.x - anchorMin.x), p.height * (anchorMax.y - anchorMin.y));
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
            set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = value + new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y); }
        }
        public Vector2 offsetMax
        {
            get => offsetMin + sizeDelta;
            set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = min + new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y); }
        }
    }

    public static class Resources
    {
        // Every live object of type T, inactive ones and those outside any scene included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.all.Where(g => g.Alive).SelectMany(g => g.WithComponents()).OfType<T>().ToArray();
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public class YieldInstruction { internal virtual bool keepWaiting => false; }

    public class WaitForSecondsRealtime : YieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float seconds) => until = Time.unscaledTime + seconds;
        internal override bool keepWaiting => Time.unscaledTime < until;
    }

    public class AsyncOperation : YieldInstruction { }

    // Stand-in only: the host's game loop.
    public static class Engine
    {
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> coroutines = new List<(MonoBehaviour, IEnumerator)>();

        // One frame: advances time, calls Update on enabled components of active objects, resumes
        // coroutines and lets playing audio run out.
        public static void Frame(float dt)
        {
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            foreach (var b in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
                if (b && b.isActiveAndEnabled)
                    b.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null);
            foreach (var c in coroutines.ToArray())
                if (!c.owner || !(c.routine.Current is YieldInstruction y && y.keepWaiting))
                    if (!c.owner || !c.routine.MoveNext()) coroutines.Remove(c);
            foreach (var a in Resources.FindObjectsOfTypeAll<AudioSource>()) a.Advance(dt);
        }
    }
}

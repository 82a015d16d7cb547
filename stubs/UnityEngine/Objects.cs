// Stand-in for Unity's object model: Object, GameObject, Component, Transform, RectTransform,
// Behaviour, MonoBehaviour and SceneManager. Nothing is rendered; objects live in one list, and
// positions and rotations are plain world values that parents don't propagate.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        internal bool destroyed;  // set by Destroy; a destroyed object equals null
        internal bool keptOnLoad; // set by DontDestroyOnLoad

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public static void Destroy(Object obj)
        {
            // Takes effect at once, whereas Unity destroys the object after the current frame's
            // update.
            if (obj != null) obj.Release();
        }

        internal virtual void Release()
        {
            destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // Marks only the object given, so for a component its GameObject stays unmarked and
            // LoadScene still destroys it; Unity keeps the component's root GameObject.
            target.keptOnLoad = true;
        }

        // The live components of type T, on active GameObjects unless includeInactive is set.
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Component
        {
            return GameObject.live.Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<T>()).ToArray();
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            return IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && IsNull(this);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
            AddComponent<Transform>();
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag; Unity also runs OnEnable and OnDisable.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            // An object has one Transform: adding a RectTransform turns the plain one into it.
            if (transform is T same) return same;
            var c = new T { gameObject = this };
            if (c is Transform t)
            {
                if (transform != null) transform.MoveTo(t);
                transform = t;
            }
            components.Add(c);
            if (c.needsRect) AddComponent<RectTransform>();
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            return components.OfType<T>().FirstOrDefault();
        }

        // The object itself first, then its children, depth first.
        public T GetComponentInChildren<T>() where T : class
        {
            T c = GetComponent<T>();
            for (int i = 0; c == null && i < transform.childCount; i++)
                c = transform.GetChild(i).gameObject.GetComponentInChildren<T>();
            return c;
        }

        // The object itself first, then each parent up to the root.
        public T GetComponentInParent<T>() where T : class
        {
            T c = GetComponent<T>();
            Transform p = transform.parent;
            return c != null || p == null ? c : p.gameObject.GetComponentInParent<T>();
        }

        internal override void Release()
        {
            base.Release();
            live.Remove(this);
            foreach (Component c in components) c.destroyed = true;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Release();
            if (transform.parent != null) transform.parent.children.Remove(transform);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        internal virtual bool needsRect => false; // UI parts need a RectTransform

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        internal override void Release()
        {
            base.Release();
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => children.Count;
        public Vector3 eulerAngles => rotation.eulerAngles;

        /// <summary>
        /// Returns the same value as rotation; in Unity localRotation is relative to the parent.
        /// </summary>
        public Quaternion localRotation
        {
            get { return rotation; }
            set { rotation = value; }
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        /// <summary>
        /// worldPositionStays is ignored, since positions here are stored as world values either
        /// way.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (parent != null) parent.children.Remove(this);
            parent = p;
            if (p != null) p.children.Add(this);
        }

        /// <summary>
        /// Uses only this transform's own scale, where Unity also applies the scale and pose
        /// inherited from parents.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point)
        {
            return position + rotation * Vector3.Scale(point, localScale);
        }

        // Hands this transform's place, pose and children over to its replacement.
        internal void MoveTo(Transform t)
        {
            t.position = position; t.rotation = rotation; t.localScale = localScale;
            if (parent != null) parent.children[parent.children.IndexOf(this)] = t;
            t.parent = parent;
            t.children.AddRange(children);
            foreach (Transform child in children) child.parent = t;
            Release();
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // A new scene: every root object not kept by DontDestroyOnLoad is destroyed.
        public static void LoadScene(string sceneName)
        {
            // Runs at once and loads nothing; Unity's LoadScene completes on the next frame and
            // loads the scene's objects.
            foreach (GameObject go in GameObject.live.ToArray())
                if (go.transform.parent == null && !go.keptOnLoad) Object.Destroy(go);
        }
    }
}

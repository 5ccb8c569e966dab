// Stand-in for Unity's engine core: Object, GameObject, Component, Transform and Behaviour, with
// Unity's lifecycle (Awake, OnEnable, Start, OnDisable, OnDestroy) run by EngineHost.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private string _name;
        internal bool destroyed;

        public string name
        {
            get => this is Component c && c.gameObject is not null ? c.gameObject.name : _name;
            set { if (this is Component c && c.gameObject is not null) c.gameObject.name = value; else _name = value; }
        }

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static void Destroy(Object obj) => EngineHost.destroyQueue.Add(obj);
        /// <summary>
        /// A child is accepted and its root marked, unlike Unity, which applies this only to root
        /// objects and warns otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) => (obj as GameObject ?? ((Component)obj).gameObject).transform.root.gameObject.dontDestroy = true;
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            EngineHost.objects.Where(g => g && g.activeInHierarchy).SelectMany(g => g.components.Prepend<Object>(g)).OfType<T>().Where(o => o).ToArray();

        public static T Instantiate<T>(T original, Transform parent = null) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copy = Serial.CloneTree(source, parent);
            if (!EngineHost.building) EngineHost.Wake(copy);
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool active = true, dontDestroy, asset;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; internal set; }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            asset = EngineHost.assetDepth > 0;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            if (!asset) EngineHost.objects.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            if (c is Transform t)
            {
                // A RectTransform takes the place of the plain Transform, keeping the hierarchy.
                var old = transform;
                t.parentT = old.parentT; t.children.AddRange(old.children);
                foreach (var child in t.children) child.parentT = t;
                if (old.parentT is not null) old.parentT.children[old.parentT.children.IndexOf(old)] = t;
                components[components.IndexOf(old)] = t;
                transform = t;
                return t;
            }
            components.Add(c);
            if (!asset && !EngineHost.building && activeInHierarchy) EngineHost.Wake(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t is not null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }

        internal IEnumerable<GameObject> Tree() => transform.children.SelectMany(c => c.gameObject.Tree()).Prepend(this);

        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = Tree().Where(g => g.activeInHierarchy).ToList();
            active = value;
            if (asset || EngineHost.building) return;
            if (value) EngineHost.Wake(this);
            else foreach (var g in before) foreach (var b in g.components.OfType<Behaviour>()) EngineHost.Disable(b);
        }

        /// <summary>Calls the named method on every component that has it.</summary>
        public void SendMessage(string methodName, object value = null)
        {
            // A message no component handles is silently ignored, unlike Unity, whose default
            // RequireReceiver option logs an error.
            foreach (var c in components.ToList()) EngineHost.Call(c, methodName, value);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag => gameObject.tag;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) is not null;
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;
        internal bool awoken, started, live;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (!awoken) return;
                if (value && gameObject.activeInHierarchy) EngineHost.Enable(this);
                else if (!value) EngineHost.Disable(this);
            }
        }
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine is null) throw new NullReferenceException("routine is null");
            // Starts and runs the first step even on an inactive GameObject, unlike Unity, which
            // logs an error and returns null.
            var c = new Coroutine(this, routine);
            EngineHost.coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (routine is null) throw new NullReferenceException("routine is null");
            foreach (var c in EngineHost.coroutines.Where(c => c.owner == this && c.root == routine)) c.done = true;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object; Unity's CreateInstance also calls Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new();
        public Vector3 position, localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get => parentT; set => SetParent(value); }
        public Transform root => parentT is null ? this : parentT.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored and position and localPosition stay as they were, unlike
        /// Unity, which derives each from the other and by default recomputes the local one.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parentT?.children.Remove(this);
            parentT = newParent;
            newParent?.children.Add(this);
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) is null) return null;
            return t;
        }

        /// <summary>
        /// Ignores relativeTo and always puts the new turn on the left of localRotation; Unity's
        /// default Space.Self puts it on the right.
        /// </summary>
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self) =>
            localRotation = Quaternion.AngleAxis(angle, axis) * localRotation;

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition, sizeDelta, pivot = new(0.5f, 0.5f);
        public override string ToString() => $"position {(Vector2)position}, anchored {anchoredPosition}, size {sizeDelta}";
    }
}

// Stand-in for Unity's engine: Object, GameObject, Component, Behaviour, MonoBehaviour and the inspector attributes.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string m_name;

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        internal static bool Dead(Object o)
        {
            return o is null || o.destroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xd = Dead(x), yd = Dead(y);
            if (xd || yd) return xd && yd;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return this == (Object)other;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return destroyed ? "null" : name + " (" + GetType().FullName + ")";
        }

        internal Object CloneAsset()
        {
            return (Object)MemberwiseClone();
        }

        public static void Destroy(Object obj)
        {
            Engine.Destroy(obj);
        }

        public static void DestroyObject(Object obj)
        {
            Engine.Destroy(obj);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Engine.Instantiate(original, null, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Engine.Instantiate(original, null, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Engine.Instantiate(original, parent, false, Vector3.zero, Quaternion.identity);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (GameObject go in Engine.objects)
            {
                if (!go.activeInHierarchy || !go.inScene) continue;
                foreach (Component c in go.components)
                {
                    if (c is T t) return t;
                }
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool m_active = true;
        internal bool isPrefab;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            Engine.objects.Add(this);
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
            }
        }

        public string tag { get; set; } = "Untagged";

        public Transform transform { get; }

        public GameObject gameObject
        {
            get { return this; }
        }

        public bool activeSelf
        {
            get { return m_active; }
        }

        public bool activeInHierarchy
        {
            get { return m_active && (transform.m_parent is null || transform.m_parent.gameObject.activeInHierarchy); }
        }

        internal bool inScene
        {
            get
            {
                Transform t = transform;
                while (t.m_parent is not null) t = t.m_parent;
                return !t.gameObject.isPrefab;
            }
        }

        /// <summary>
        /// In this stub, deactivating only clears the flag. Unity also sends OnDisable to the
        /// object's enabled behaviours when a GameObject goes inactive.
        /// </summary>
        public void SetActive(bool value)
        {
            m_active = value;
            if (value) Engine.AwakeTree(this);
        }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        internal Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // This stub sends only Awake, and only when the object is active in a scene. Unity's
            // AddComponent on an active GameObject also calls OnEnable right after Awake.
            if (c is MonoBehaviour mb && activeInHierarchy && inScene)
            {
                mb.awoken = true;
                Engine.Send(mb, "Awake");
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t) return t;
            }
            return default;
        }

        private void Collect(Type type, List<Component> into)
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components)
            {
                if (type.IsInstanceOfType(c)) into.Add(c);
            }
            foreach (Transform child in transform.children) child.gameObject.Collect(type, into);
        }

        public Component[] GetComponentsInChildren(Type type)
        {
            var list = new List<Component>();
            Collect(type, list);
            return list.ToArray();
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in Engine.objects)
            {
                // Names are compared whole here, so a name with '/' finds only an object with that
                // exact name. Unity's GameObject.Find treats '/' as a hierarchy path.
                if (go.name == name && go.activeInHierarchy && go.inScene) return go;
            }
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject
        {
            get { return m_gameObject; }
        }

        public Transform transform
        {
            get { return m_gameObject.transform; }
        }

        public override string name
        {
            get { return m_gameObject.name; }
            set { m_gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public Component[] GetComponentsInChildren(Type type)
        {
            return m_gameObject.GetComponentsInChildren(type);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Engine.StartCoroutine(this, routine);
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            Engine.AddInvoke(this, methodName, time, repeatRate);
        }

        public void CancelInvoke(string methodName)
        {
            Engine.CancelInvokes(this, methodName);
        }

        public static void print(object message)
        {
            Debug.Log(message);
        }
    }

    public sealed class HideInInspector : Attribute
    {
    }

    public sealed class SerializeField : Attribute
    {
    }
}

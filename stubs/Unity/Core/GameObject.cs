// Stand-in for Unity's GameObject: components, activation, tags, layers, scene membership and lookup by name or path.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t) { m_Type0 = t; }
        public RequireComponent(Type t0, Type t1) { m_Type0 = t0; m_Type1 = t1; }
        public RequireComponent(Type t0, Type t1, Type t2) { m_Type0 = t0; m_Type1 = t1; m_Type2 = t2; }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> ComponentList = new List<Component>();
        internal SceneData sceneData;
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            Attach(rect ? new RectTransform() : new Transform());
            sceneData = SceneManager.ActiveData;
            sceneData?.roots.Add(this);
            foreach (Type t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public Transform transform => (Transform)ComponentList[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is stored here, whereas in Unity setting a tag that is not defined in the Tag
        /// Manager throws.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is kept here, whereas Unity accepts only layers 0 to 31 and logs an error
        /// otherwise.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(transform.root.gameObject.sceneData);
        internal bool InScene => transform.root.gameObject.sceneData != null && !destroyed;

        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (active == value) return;
            List<Behaviour> before = EngineLoop.ActiveBehaviours(this);
            active = value;
            EngineLoop.ActivationChanged(this, before);
        }

        internal void Attach(Component c) { c.gameObjectRef = this; ComponentList.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && !t.IsAbstract && GetComponent(t) == null) AddComponent(t);
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            EngineLoop.ComponentAdded(c);
            return c;
        }

        internal void MoveToScene(SceneData data)
        {
            GameObject root = transform.root.gameObject;
            root.sceneData?.roots.Remove(root);
            root.sceneData = data;
            data?.roots.Add(root);
        }

        public Component GetComponent(Type type) => ComponentList.FirstOrDefault(c => type.IsInstanceOfType(c) && c);
        public T GetComponent<T>() => (T)(object)ComponentList.FirstOrDefault(c => c is T && c);
        public Component GetComponent(string type) => ComponentList.FirstOrDefault(c => c.GetType().Name == type && c);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() => ComponentList.Where(c => c is T && c).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => ComponentList.Where(c => type.IsInstanceOfType(c) && c).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.Children.ToList())
                foreach (GameObject g in child.gameObject.Tree(includeInactive)) yield return g;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
            => Tree(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren<T>(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }

        IEnumerable<GameObject> Ancestors(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInParent(Type type) => Ancestors(false).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => Ancestors(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

        /// <summary>
        /// options is ignored here, whereas under RequireReceiver Unity logs an error when no
        /// component has the method.
        /// </summary>
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (Component c in ComponentList.ToList())
                if (c is MonoBehaviour mb) EngineLoop.CallMessage(mb, methodName, value);
        }

        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                string path = name.TrimStart('/');
                string rootName = path.Split('/')[0];
                string rest = path.Length > rootName.Length ? path.Substring(rootName.Length + 1) : "";
                foreach (GameObject root in SceneManager.LoadedRoots())
                {
                    if (root.name != rootName || !root.activeInHierarchy) continue;
                    Transform t = rest == "" ? root.transform : root.transform.Find(rest);
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return EngineLoop.SceneObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        /// <summary>
        /// A tag that is not defined gives an empty array here, unlike Unity, which throws.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
            => EngineLoop.SceneObjects().Where(g => g.tag == tag && g.activeInHierarchy).ToArray();
    }
}

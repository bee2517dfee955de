// Stand-in for Unity's Component, Behaviour and MonoBehaviour (coroutines, Invoke), with the lifecycle run by EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject gameObjectRef;
        public GameObject gameObject => gameObjectRef;
        public Transform transform => gameObjectRef?.transform;
        public override string name { get => gameObjectRef?.name; set => gameObjectRef.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.CompareTag(t);

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
            => gameObject.SendMessage(methodName, value, options);
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal bool awoken, started, enabledCalled;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                EngineLoop.EnabledChanged(this);
            }
        }
        public bool isActiveAndEnabled => isEnabled && gameObject != null && gameObject.activeInHierarchy && enabledCalled;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Nothing in this stub reads this flag and the loop never sends OnGUI, so setting it
        /// changes nothing; in Unity it turns off the layout pass of OnGUI.
        /// </summary>
        public bool useGUILayout { get; set; }
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            // As in Unity, a value for a routine that takes no parameter fails the call, and nothing starts.
            if (value != null && EngineLoop.ParameterCount(this, methodName) == 0)
            {
                Debug.LogError("Failed to call function " + methodName + " of class " + GetType().Name + ": called with 1 parameter but the function requires 0.");
                return null;
            }
            Coroutine co = StartCoroutine((IEnumerator)EngineLoop.CallMessage(this, methodName, value));
            if (co != null) co.methodName = methodName;
            return co;
        }
        public void StopCoroutine(string methodName) => EngineLoop.StopCoroutine(this, methodName);
        public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutine(this, routine);
        public void StopCoroutine(IEnumerator routine) => EngineLoop.StopCoroutine(this, routine);
        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this);
        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => EngineLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvoke(this, methodName);
        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);
        public bool IsInvoking() => EngineLoop.IsInvoking(this, null);
        public static void print(object message) => Debug.Log(message);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.CallMessage(so, "Awake", null);
            EngineLoop.CallMessage(so, "OnEnable", null);
            return so;
        }
    }
}

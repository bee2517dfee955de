// Stand-in for Unity's Instantiate: copies the object tree and the serialized fields of its components, remapping
// references inside the tree, as Unity copies a prefab.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly Type[] engineBases = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(GameObject) };

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if ((object)original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                ScriptableObject copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                CopyFields(so, copy, new Dictionary<object, object>());
                copy.name = so.name + "(Clone)";
                return copy;
            }
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<object, object>();
            GameObject root;
            using (EngineLoop.Defer())
            {
                root = CopyTree(source, map);
                root.name = source.name + "(Clone)";
                foreach (var pair in map.ToList())
                    if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map);
                root.MoveToScene(SceneManagement.SceneManager.ActiveData);
                if (position.HasValue) { root.transform.position = position.Value; root.transform.rotation = rotation.Value; }
                if (parent != null) root.transform.SetParent(parent, position.HasValue || worldPositionStays);
            }
            return original is GameObject ? root : (Object)map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            GameObject copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.tag = source.tag;
            copy.layer = source.layer;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.ComponentList)
            {
                if (c is Transform) continue;
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(cc);
                map[c] = cc;
                if (c is Behaviour b) ((Behaviour)cc).enabled = b.enabled;
            }
            foreach (Transform child in source.transform.Children.ToList())
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            if (!source.activeSelf) copy.SetActive(false);
            foreach (Component cc in copy.ComponentList) EngineLoop.ComponentAdded(cc);
            return copy;
        }

        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && !engineBases.Contains(t); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (engine || f.IsPublic || f.IsDefined(typeof(SerializeField), true)) list.Add(f);
                }
            }
            return fieldCache[type] = list.ToArray();
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Fields(from.GetType()))
                if (Copyable(f.FieldType)) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        static bool Copyable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Copyable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Copyable(t.GetGenericArguments()[0]);
            return t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false);
        }

        static object CopyValue(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out object mapped) ? mapped : o;
                case string _: return value;
                case Array array:
                    Array arr = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) arr.SetValue(CopyValue(array.GetValue(i), map), i);
                    return arr;
                case IList list when value.GetType().IsGenericType:
                    IList copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(CopyValue(item, map));
                    return copy;
            }
            Type type = value.GetType();
            // A struct value is returned as it is, so an object reference held inside a struct
            // field still points into the original tree; Unity remaps serialized references inside
            // structs as well.
            if (type.IsValueType) return value;
            object clone = Activator.CreateInstance(type, true);
            // Every instance field of a nested serializable class is copied here, private,
            // readonly and [NonSerialized] ones included, whereas Unity copies only the fields it
            // serializes (public or [SerializeField], never [NonSerialized]).
            foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!typeof(Delegate).IsAssignableFrom(f.FieldType) && Copyable(f.FieldType)) f.SetValue(clone, CopyValue(f.GetValue(value), map));
            return clone;
        }
    }
}

/*
 * Holds serializable data shapes for state presets and property overrides, plus StateHelper, which
 * takes a snapshot of a MonoBehaviour's public instance properties and fields by reflection and
 * writes them back later. StateHelper keeps only the types IsSupportedType accepts, which are the
 * same value kinds PropertyOverride has one field each for. CacheDefaults must run before
 * RestoreDefaults, because restoring only walks what the snapshot holds; with no snapshot it does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.StateSystem
{
    [System.Serializable]
    public class StateEntry
    {
        public string StateName;
        public StatePreset Preset;
        public List<string> BlockedBy = new();
    }
    
    [System.Serializable]
    public class PropertyOverride
    {
        public string PropertyName;
        public string ObjectType; // For Object fields, store the type name.
        
        /// <summary>
        /// Each supported kind has its own field, matching the types StateHelper.IsSupportedType
        /// accepts: LayerMask, float, int, bool, string, Vector2, Vector3, Quaternion, Color,
        /// GameObject and other UnityEngine.Object references.
        /// </summary>
        [SerializeField] public LayerMask LayerMaskValue;
        [SerializeField] public float FloatValue;
        [SerializeField] public int IntValue;
        [SerializeField] public bool BoolValue;
        [SerializeField] public string StringValue;
        [SerializeField] public Vector2 Vector2Value;
        [SerializeField] public Vector3 Vector3Value;
        [SerializeField] public Quaternion QuaternionValue;
        [SerializeField] public Color ColorValue;
        [SerializeField] public GameObject GameObjectValue;
        [SerializeField] public UnityEngine.Object ObjectValue;

        public ValueTypeEnum ValueType;
    }

    [System.Serializable]
    public class PropertyOverrideList
    {
        public string PropertyName;
        public ValueTypeEnum ElementType; // Type of elements in the list.
        public string ObjectType; // For Object lists, store the type name.

        // Separate lists for each type.
        public List<float> FloatList = new();
        /// <summary>
        /// Unlike PropertyOverride, there are no LayerMask or GameObject lists; a GameObject is a
        /// UnityEngine.Object, so ObjectList can hold one.
        /// </summary>
        public List<int> IntList = new();
        public List<bool> BoolList = new();
        public List<string> StringList = new();
        public List<Vector2> Vector2List = new();
        public List<Vector3> Vector3List = new();
        public List<Quaternion> QuaternionList = new();
        public List<Color> ColorList = new();
        public List<UnityEngine.Object> ObjectList = new();
    }
    
    public class StateHelper
    {
        private readonly MonoBehaviour m_Target;
        /// <summary>
        /// Keyed by member name, so a property and a field are told apart only by name; value types
        /// are stored boxed, while strings and Objects are stored as references.
        /// </summary>
        private readonly Dictionary<string, object> m_Defaults = new();

        public StateHelper(MonoBehaviour target)
        {
            m_Target = target;
        }

        /// <summary>
        /// Cache default values of all properties or fields.
        /// </summary>
        public void CacheDefaults()
        {
            // GetType returns the runtime type, so public members declared on a derived component
            // are included, not just those of MonoBehaviour.
            var type = m_Target.GetType();
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var prop in properties)
            {
                // Properties that can't be both read and written are skipped, because
                // RestoreDefaults could not set them back.
                if (prop.CanRead && prop.CanWrite && IsSupportedType(prop.PropertyType))
                {
                    m_Defaults[prop.Name] = prop.GetValue(m_Target);
                }
            }

            var fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (var field in fields)
            {
                if (IsSupportedType(field.FieldType))
                {
                    // Entries are overwritten by name, so calling this again replaces the earlier
                    // snapshot with the current values.
                    m_Defaults[field.Name] = field.GetValue(m_Target);
                }
            }
        }

        /// <summary>
        /// Restore cached default values. Optionally specify a subset of properties to restore.
        /// </summary>
        public void RestoreDefaults(List<string> propertiesToRestore = null)
        {
            var type = m_Target.GetType();

            foreach (var kvp in m_Defaults)
            {
                // A null list restores every cached member; for example ["Speed"] restores only
                // Speed, and names that were never cached are ignored.
                if (propertiesToRestore == null || propertiesToRestore.Contains(kvp.Key))
                {
                    var property = type.GetProperty(kvp.Key);
                    var field = type.GetField(kvp.Key);

                    // A writable property takes precedence; the field is used only when no
                    // writable property has that name.
                    if (property != null && property.CanWrite)
                    {
                        property.SetValue(m_Target, kvp.Value);
                    }
                    else if (field != null)
                    {
                        field.SetValue(m_Target, kvp.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Checks if the property type is supported.
        /// </summary>
        private bool IsSupportedType(Type type)
        {
            // LayerMask needs its own check because it is a struct; GameObject is also matched by
            // the UnityEngine.Object check below.
            return type == typeof(LayerMask) ||
                   type == typeof(float) ||
                   type == typeof(int) ||
                   type == typeof(bool) ||
                   type == typeof(string) ||
                   type == typeof(Vector2) ||
                   type == typeof(Vector3) ||
                   type == typeof(Quaternion) ||
                   type == typeof(Color) ||
                   type == typeof(GameObject) ||
                   typeof(UnityEngine.Object).IsAssignableFrom(type);
        }
    }
}

/*
 * A global registry that switches named states on and off for every object registered under that
 * name. Objects register per state name. SetState records the name in the active set and then
 * visits each registered object that is not blocked by another active state. For each one it
 * either applies its preset by reflection or restores the defaults that preset touched. Presets
 * write public properties or fields whose type exactly matches the override's value kind.
 */
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using Debug = UnityEngine.Debug;

namespace FenmeVio.UltraGameCore.CharacterController.StateSystem {
    public static class StateManager {

        /// <summary>
        /// Maps each state name to its registered objects; a list may be empty after unregistering,
        /// but its key stays.
        /// </summary>
        private static readonly Dictionary<string, List<IStateObject>> m_StateObjects = new Dictionary<string, List<IStateObject>>();

        /// <summary>
        /// Names of the currently active states, used only for blocker checks.
        /// </summary>
        private static readonly HashSet<string> m_ActiveStates = new HashSet<string>();

        public static void Register(string stateName, IStateObject obj)
        {
            if (!m_StateObjects.TryGetValue(stateName, out List<IStateObject> list))
            {
                list = new List<IStateObject>();
                m_StateObjects[stateName] = list;
            }
            // Registering the same object twice under one name is a no-op, so the object is
            // applied once per SetState.
            if (!list.Contains(obj))
            {
                list.Add(obj);
            }
        }

        public static void Unregister(string stateName, IStateObject obj)
        {
            if (m_StateObjects.TryGetValue(stateName, out List<IStateObject> list))
            {
                list.Remove(obj);
            }
        }

        public static void SetState(string stateName, bool active, bool restoreDefaults = true)
        {
            if (active)
            {
                // The name is recorded before any object is processed, and it stays recorded even
                // if every object ends up blocked.
                m_ActiveStates.Add(stateName);
            }
            else
            {
                m_ActiveStates.Remove(stateName);
            }

            if (!m_StateObjects.TryGetValue(stateName, out List<IStateObject> list))
            {
                return;
            }

            foreach (IStateObject obj in list)
            {
                List<string> blockers = obj.GetBlockersForState(stateName);
                // For example, an object whose Crouch entry is blocked by Sprint keeps its current
                // values when Crouch is turned on while Sprint is active. Likewise, it is not
                // restored when Crouch is turned off while Sprint is still active.
                if (blockers != null && blockers.Any(b => m_ActiveStates.Contains(b)))
                {
                    Debug.Log($"State '{stateName}' is blocked for {obj} because blocker state is active");
                    continue; // Skip if blocked by another active state
                }

                if (active)
                {
                    StatePreset preset = obj.GetPresetForState(stateName);
                    if (preset != null)
                    {
                        ApplyStatePreset(obj, preset);
                    }
                }
                else if (restoreDefaults)
                {
                    StatePreset preset = obj.GetPresetForState(stateName);
                    if (preset != null)
                    {
                        // Only the members named in this state's overrides are reset to the cached
                        // defaults; all other members keep their current values.
                        obj.RestoreDefaults(preset.PropertyOverrides.Select(o => o.PropertyName).ToList());
                    }
                }
            }
        }

        private static void ApplyStatePreset(IStateObject target, StatePreset preset)
        {
            if (target == null || preset == null)
            {
                return;
            }

            System.Type type = target.GetType();
            // TargetType must equal the object's full or assembly-qualified type name, so a
            // base-class name does not match a derived component.
            if (type.FullName != preset.TargetType && type.AssemblyQualifiedName != preset.TargetType)
            {
                Debug.LogWarning("Preset type mismatch: preset is for " + preset.TargetType + ", target is " + type.FullName);
                return;
            }

            foreach (PropertyOverride entry in preset.PropertyOverrides)
            {
                if (string.IsNullOrEmpty(entry.PropertyName))
                {
                    continue;
                }

                // GetProperty and GetField called with only a name search public members, so
                // private serialized fields are reached only through a public property.
                System.Reflection.PropertyInfo propInfo = type.GetProperty(entry.PropertyName);
                System.Reflection.FieldInfo fieldInfo = type.GetField(entry.PropertyName);

                System.Type expectedType = GetExpectedType(entry);

                // Failures are caught per entry, so one bad override does not stop the rest of the
                // preset.
                try
                {
                    // The match is exact type equality. A property is preferred over a field with
                    // the same name, and an override whose kind maps to null or to a different
                    // type is skipped silently.
                    if (propInfo != null && propInfo.CanWrite && expectedType == propInfo.PropertyType)
                    {
                        object value = GetTypedValue(entry);
                        propInfo.SetValue(target, value);
                    }
                    else if (fieldInfo != null && expectedType == fieldInfo.FieldType)
                    {
                        object value = GetTypedValue(entry);
                        fieldInfo.SetValue(target, value);
                    }
                }
                catch (System.Exception ex)
                {
                    Debug.LogError("Failed to apply " + entry.PropertyName + ": " + ex.Message);
                }
            }
        }

        private static System.Type GetExpectedType(PropertyOverride entry)
        {
            switch (entry.ValueType)
            {
                case ValueTypeEnum.LayerMask: return typeof(LayerMask);
                case ValueTypeEnum.Float: return typeof(float);
                case ValueTypeEnum.Int: return typeof(int);
                case ValueTypeEnum.Bool: return typeof(bool);
                case ValueTypeEnum.String: return typeof(string);
                case ValueTypeEnum.Vector2: return typeof(Vector2);
                case ValueTypeEnum.Vector3: return typeof(Vector3);
                case ValueTypeEnum.Quaternion: return typeof(Quaternion);
                case ValueTypeEnum.Color: return typeof(Color);
                case ValueTypeEnum.GameObject: return typeof(GameObject);
                case ValueTypeEnum.Object:
                    // Object here is UnityEngine.Object because System is not imported. An
                    // ObjectType name that Type.GetType cannot resolve yields null, which matches
                    // no member.
                    return string.IsNullOrEmpty(entry.ObjectType) ? typeof(Object) : System.Type.GetType(entry.ObjectType);
                default: return null;
            }
        }

        private static object GetTypedValue(PropertyOverride entry)
        {
            switch (entry.ValueType)
            {
                case ValueTypeEnum.LayerMask: return entry.LayerMaskValue;
                case ValueTypeEnum.Float: return entry.FloatValue;
                case ValueTypeEnum.Int: return entry.IntValue;
                case ValueTypeEnum.Bool: return entry.BoolValue;
                case ValueTypeEnum.String: return entry.StringValue;
                case ValueTypeEnum.Vector2: return entry.Vector2Value;
                case ValueTypeEnum.Vector3: return entry.Vector3Value;
                case ValueTypeEnum.Quaternion: return entry.QuaternionValue;
                case ValueTypeEnum.Color: return entry.ColorValue;
                case ValueTypeEnum.GameObject: return entry.GameObjectValue;
                case ValueTypeEnum.Object: return entry.ObjectValue;
                default: throw new System.NotSupportedException($"Unsupported ValueType: {entry.ValueType}");
            }
        }
    }
}

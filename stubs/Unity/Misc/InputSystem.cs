// Stand-in for the Input System package: actions, maps and assets, with values fed by action name from the host.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    [Serializable]
    public struct InputBinding
    {
        [SerializeField] string m_Path;
        public InputBinding(string path) { m_Path = path; }
        public string path { get => m_Path; set => m_Path = value; }
    }

    /// <summary>The host's input: a value set for an action name is read by every action of that name.</summary>
    public static class InputActionFeed
    {
        internal class State { public object prev, value; public int since, pressFrame = -1, releaseFrame = -1, changeFrame = -1; }
        static readonly Dictionary<string, State> states = new Dictionary<string, State>(StringComparer.OrdinalIgnoreCase);
        internal static readonly List<InputAction> enabled = new List<InputAction>();

        /// <summary>Sets an action's value: a float (a button: 1 pressed, 0 released) or a Vector2. The change shows from the next
        /// frame; enabled actions of that name raise their callbacks now.</summary>
        public static void Set(string actionName, object value)
        {
            if (!(value is Vector2)) value = Convert.ToSingle(value);
            State s = Get(actionName);
            object old = s.value;
            bool was = Pressed(old), now = Pressed(value);
            s.prev = Current(s);
            s.value = value;
            s.since = s.changeFrame = Time.frameCount + 1;
            if (now && !was) s.pressFrame = s.since;
            if (was && !now) s.releaseFrame = s.since;
            foreach (InputAction a in enabled.Where(a => string.Equals(a.name, actionName, StringComparison.OrdinalIgnoreCase)).ToList())
                a.Raise(old, value);
        }

        /// <summary>Forgets every value and enabled action (a new play session).</summary>
        public static void Clear() { states.Clear(); enabled.Clear(); }

        internal static State Get(string name)
        {
            if (!states.TryGetValue(name ?? "", out State s)) states[name ?? ""] = s = new State();
            return s;
        }
        internal static object Current(State s) => s.since <= Time.frameCount ? s.value : s.prev;
        internal static float Magnitude(object v) => v is float f ? Math.Abs(f) : v is Vector2 v2 ? v2.magnitude : 0f;
        internal static bool Pressed(object v) => Magnitude(v) >= 0.5f;
        /// <summary>
        /// A value of another type gives default here, or for bool whether it is pressed, where
        /// Unity throws InvalidOperationException when T is not the value type of the control being
        /// read.
        /// </summary>
        internal static T Read<T>(object v) where T : struct => v is T t ? t : typeof(T) == typeof(bool) ? (T)(object)Pressed(v) : default;
    }

    [Serializable]
    public class InputAction
    {
        [SerializeField] string m_Name;
        [SerializeField] InputActionType m_Type;
        [SerializeField] List<InputBinding> m_SingletonActionBindings = new List<InputBinding>();

        public InputAction() { }
        public InputAction(string name = null, InputActionType type = default, string binding = null)
        {
            m_Name = name;
            m_Type = type;
            // The binding path is only stored: values come from InputActionFeed by action name,
            // not from the bound control as in Unity.
            if (binding != null) m_SingletonActionBindings.Add(new InputBinding(binding));
        }

        public string name => m_Name;
        public InputActionType type => m_Type;
        public IReadOnlyList<InputBinding> bindings => m_SingletonActionBindings;
        public bool enabled => InputActionFeed.enabled.Contains(this);
        public event Action<CallbackContext> started, performed, canceled;

        public void Enable() { if (!enabled) InputActionFeed.enabled.Add(this); }
        /// <summary>
        /// No canceled callback is raised for an action that is held when it is disabled, whereas
        /// Unity cancels the action in progress.
        /// </summary>
        public void Disable() => InputActionFeed.enabled.Remove(this);

        InputActionFeed.State State => InputActionFeed.Get(m_Name);
        int Frame => enabled ? Time.frameCount : -2;

        public T ReadValue<T>() where T : struct => enabled ? InputActionFeed.Read<T>(InputActionFeed.Current(State)) : default;
        public bool IsPressed() => enabled && InputActionFeed.Pressed(InputActionFeed.Current(State));
        public bool WasPressedThisFrame() => State.pressFrame == Frame;
        public bool WasReleasedThisFrame() => State.releaseFrame == Frame;
        public bool WasPerformedThisFrame()
        {
            InputActionFeed.State s = State;
            if (m_Type == InputActionType.Button) return s.pressFrame == Frame;
            return s.changeFrame == Frame && (m_Type == InputActionType.PassThrough || InputActionFeed.Magnitude(InputActionFeed.Current(s)) > 0f);
        }
        public bool triggered => WasPerformedThisFrame();

        internal void Raise(object old, object value)
        {
            if (m_Type == InputActionType.PassThrough) { Call(performed, InputActionPhase.Performed, value); return; }
            bool was, now;
            if (m_Type == InputActionType.Button) { was = InputActionFeed.Pressed(old); now = InputActionFeed.Pressed(value); }
            else { was = InputActionFeed.Magnitude(old) > 0f; now = InputActionFeed.Magnitude(value) > 0f; }
            if (now && !was) Call(started, InputActionPhase.Started, value);
            if (now && (!was || m_Type == InputActionType.Value)) Call(performed, InputActionPhase.Performed, value);
            if (was && !now) Call(canceled, InputActionPhase.Canceled, value);
        }

        void Call(Action<CallbackContext> callback, InputActionPhase phase, object value) => callback?.Invoke(new CallbackContext(this, phase, value));

        public struct CallbackContext
        {
            readonly object m_Value;
            internal CallbackContext(InputAction action, InputActionPhase phase, object value) { this.action = action; this.phase = phase; m_Value = value; }
            public InputAction action { get; }
            public InputActionPhase phase { get; }
            public bool started => phase == InputActionPhase.Started;
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;
            public T ReadValue<T>() where T : struct => InputActionFeed.Read<T>(m_Value);
            public bool ReadValueAsButton() => InputActionFeed.Pressed(m_Value);
        }
    }

    public class InputActionMap
    {
        readonly List<InputAction> m_Actions = new List<InputAction>();

        public InputActionMap(string name = null) { this.name = name; }

        public string name { get; }
        public IReadOnlyList<InputAction> actions => m_Actions;
        public bool enabled => m_Actions.Any(a => a.enabled);
        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId) ?? throw new KeyNotFoundException($"Cannot find action '{actionNameOrId}' in '{name}'");

        public InputAction AddAction(string name, InputActionType type = default, string binding = null)
        {
            var action = new InputAction(name, type, binding);
            m_Actions.Add(action);
            return action;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // Matches by name only, whereas Unity's map also accepts an action's ID here.
            InputAction action = m_Actions.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (action == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'", nameof(actionNameOrId));
            return action;
        }

        public void Enable() { foreach (InputAction a in m_Actions) a.Enable(); }
        public void Disable() { foreach (InputAction a in m_Actions) a.Disable(); }
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> m_ActionMaps = new List<InputActionMap>();

        public IReadOnlyList<InputActionMap> actionMaps => m_ActionMaps;
        public bool enabled => m_ActionMaps.Any(m => m.enabled);

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name);
            m_ActionMaps.Add(map);
            return map;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            // Matches by name only, whereas Unity also accepts a map's ID here.
            InputActionMap map = m_ActionMaps.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (map == null && throwIfNotFound) throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{this.name}'", nameof(nameOrId));
            return map;
        }

        /// <summary>Finds "Map/Action", or the first action of that name in any map.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            int slash = actionNameOrId.IndexOf('/');
            InputAction action = slash >= 0
                ? FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1))
                : m_ActionMaps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
            if (action == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{this.name}'", nameof(actionNameOrId));
            return action;
        }

        public void Enable() { foreach (InputActionMap m in m_ActionMaps) m.Enable(); }
        public void Disable() { foreach (InputActionMap m in m_ActionMaps) m.Disable(); }
    }
}

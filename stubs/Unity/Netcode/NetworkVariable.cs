// Stand-in for Netcode for GameObjects' NetworkVariable, NetworkList and AnticipatedNetworkVariable: values kept in this
// process, change callbacks raised, and a write from a side without write permission logged and refused.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }
    public enum StaleDataHandling { Ignore, Reanticipate }

    public abstract class NetworkVariableBase : IDisposable
    {
        public const NetworkVariableReadPermission DefaultReadPerm = NetworkVariableReadPermission.Everyone;
        public const NetworkVariableWritePermission DefaultWritePerm = NetworkVariableWritePermission.Server;
        public readonly NetworkVariableReadPermission ReadPerm;
        public readonly NetworkVariableWritePermission WritePerm;
        protected NetworkBehaviour m_NetworkBehaviour;
        internal string Name;

        protected NetworkVariableBase(NetworkVariableReadPermission readPerm = DefaultReadPerm, NetworkVariableWritePermission writePerm = DefaultWritePerm)
        {
            ReadPerm = readPerm;
            WritePerm = writePerm;
        }

        internal void Initialize(NetworkBehaviour networkBehaviour) => m_NetworkBehaviour = networkBehaviour;

        public bool CanClientWrite(ulong clientId)
            => WritePerm == NetworkVariableWritePermission.Server ? clientId == NetworkManager.ServerClientId : m_NetworkBehaviour.OwnerClientId == clientId;

        /// <summary>True where this process may write: before the variable is bound on spawn, or when the local client has write permission.</summary>
        protected bool CheckWrite()
        {
            NetworkManager manager = m_NetworkBehaviour != null ? m_NetworkBehaviour.NetworkManager : null;
            if (manager == null || CanClientWrite(manager.LocalClientId)) return true;
            Debug.LogError("|Client-" + manager.LocalClientId + "|" + m_NetworkBehaviour.name + "|" + Name + "| Write permissions (" + WritePerm + ") for this client instance is not allowed!");
            return false;
        }

        public virtual void Dispose() { }
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        T value;

        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = DefaultReadPerm, NetworkVariableWritePermission writePerm = DefaultWritePerm)
            : base(readPerm, writePerm)
        {
            this.value = value;
        }

        public virtual T Value
        {
            get => value;
            set
            {
                if (!CheckWrite() || EqualityComparer<T>.Default.Equals(this.value, value)) return;
                T previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    public struct NetworkListEvent<T>
    {
        public enum EventType : byte { Add, Insert, Remove, RemoveAt, Value, Clear, Full }
        public EventType Type;
        public T Value;
        public T PreviousValue;
        public int Index;
    }

    public class NetworkList<T> : NetworkVariableBase, IEnumerable<T>
    {
        readonly List<T> list = new List<T>();
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);
        public event OnListChangedDelegate OnListChanged;

        public NetworkList() { }
        public NetworkList(IEnumerable<T> values = default, NetworkVariableReadPermission readPerm = DefaultReadPerm, NetworkVariableWritePermission writePerm = DefaultWritePerm)
            : base(readPerm, writePerm)
        {
            if (values != null) list.AddRange(values);
        }

        void Raise(NetworkListEvent<T>.EventType type, int index, T value, T previous = default)
            => OnListChanged?.Invoke(new NetworkListEvent<T> { Type = type, Index = index, Value = value, PreviousValue = previous });

        public int Count => list.Count;
        public bool Contains(T item) => list.Contains(item);
        public int IndexOf(T item) => list.IndexOf(item);
        public IEnumerator<T> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();

        public void Add(T item)
        {
            if (!CheckWrite()) return;
            list.Add(item);
            Raise(NetworkListEvent<T>.EventType.Add, list.Count - 1, item);
        }
        public void Insert(int index, T item)
        {
            if (!CheckWrite()) return;
            list.Insert(index, item);
            Raise(NetworkListEvent<T>.EventType.Insert, index, item);
        }
        public bool Remove(T item)
        {
            if (!CheckWrite()) return false;
            int index = list.IndexOf(item);
            if (index < 0) return false;
            list.RemoveAt(index);
            Raise(NetworkListEvent<T>.EventType.Remove, index, item);
            return true;
        }
        public void RemoveAt(int index)
        {
            if (!CheckWrite()) return;
            T item = list[index];
            list.RemoveAt(index);
            Raise(NetworkListEvent<T>.EventType.RemoveAt, index, item);
        }
        public void Clear()
        {
            if (!CheckWrite()) return;
            list.Clear();
            Raise(NetworkListEvent<T>.EventType.Clear, 0, default);
        }
        public T this[int index]
        {
            get => list[index];
            set
            {
                if (!CheckWrite()) return;
                T previous = list[index];
                list[index] = value;
                Raise(NetworkListEvent<T>.EventType.Value, index, value, previous);
            }
        }

        /// <summary>
        /// Dispose only empties the list, which stays usable afterwards; the library's NetworkList
        /// frees its native list here, and it must not be used after that.
        /// </summary>
        public override void Dispose() => list.Clear();
    }

    /// <summary>A value the local side may anticipate before the server's authoritative value; smoothing eases the anticipated value over time.</summary>
    public class AnticipatedNetworkVariable<T> : NetworkVariableBase
    {
        public delegate T SmoothDelegate(T authoritativeValue, T anticipatedValue, float amount);
        public delegate void OnAuthoritativeValueChangedDelegate(AnticipatedNetworkVariable<T> variable, in T previousValue, in T newValue);
        public OnAuthoritativeValueChangedDelegate OnAuthoritativeValueChanged;
        public StaleDataHandling StaleDataHandling;

        T authoritative, anticipated, previousAnticipated;
        T smoothFrom, smoothTo;
        SmoothDelegate smoothHow;
        float smoothStart, smoothDuration;

        public AnticipatedNetworkVariable(T value = default, StaleDataHandling staleDataHandling = StaleDataHandling.Ignore)
        {
            authoritative = anticipated = previousAnticipated = value;
            StaleDataHandling = staleDataHandling;
        }

        public T Value
        {
            get
            {
                // Smoothing advances only when Value is read, as Time.time since Smooth was called
                // over the duration: with a 2-second smooth read 0.5 seconds in, amount is 0.25.
                // The field anticipated changes only on such a read. In the library, the
                // anticipation system advances smoothing each frame whether or not Value is read.
                if (smoothHow != null)
                {
                    float amount = Mathf.Clamp01((Time.time - smoothStart) / smoothDuration);
                    anticipated = smoothHow(smoothFrom, smoothTo, amount);
                    if (amount >= 1f) smoothHow = null;
                }
                return anticipated;
            }
        }
        public T PreviousAnticipatedValue => previousAnticipated;

        public T AuthoritativeValue
        {
            get => authoritative;
            set
            {
                if (!CheckWrite()) return;
                T previous = authoritative;
                authoritative = value;
                smoothHow = null;
                anticipated = value;
                if (!EqualityComparer<T>.Default.Equals(previous, value)) OnAuthoritativeValueChanged?.Invoke(this, previous, value);
            }
        }

        /// <summary>Sets the anticipated value at once; where this side may write, the authoritative value too.</summary>
        public void Anticipate(T value)
        {
            NetworkManager manager = m_NetworkBehaviour != null ? m_NetworkBehaviour.NetworkManager : null;
            if (manager == null || !manager.IsListening) return;
            smoothHow = null;
            previousAnticipated = anticipated;
            anticipated = value;
            if (CanClientWrite(manager.LocalClientId)) AuthoritativeValue = value;
        }

        public void Smooth(in T from, in T to, float durationSeconds, SmoothDelegate how)
        {
            if (durationSeconds <= 0f || how == null)
            {
                anticipated = to;
                smoothHow = null;
                return;
            }
            smoothFrom = from;
            smoothTo = to;
            smoothHow = how;
            smoothStart = Time.time;
            smoothDuration = durationSeconds;
            anticipated = from;
        }
    }
}

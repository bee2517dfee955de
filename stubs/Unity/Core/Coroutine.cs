// Stand-in for Unity's coroutine handle and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Slot { Fixed, Update, EndOfFrame }
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal int lastFrame;
        internal string methodName;
        object waitingOn;
        float resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; root = routine; stack.Push(routine); }
        internal void Finish() => done = true;

        internal void Wait(object instruction)
        {
            waitingOn = instruction;
            if (instruction is WaitForSeconds w) resumeAt = Time.time + w.seconds;
        }

        internal bool Ready(Slot slot)
        {
            switch (waitingOn)
            {
                case WaitForEndOfFrame _: return slot == Slot.EndOfFrame;
                case WaitForFixedUpdate _: return slot == Slot.Fixed;
                case WaitForSeconds _: return slot == Slot.Update && Time.time >= resumeAt;
                case CustomYieldInstruction c: return slot == Slot.Update && !c.keepWaiting;
                case Coroutine other: return slot == Slot.Update && other.done;
                case AsyncOperation op: return slot == Slot.Update && op.isDone;
                default: return slot == Slot.Update && lastFrame != Time.frameCount;
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        bool done;
        public bool isDone => done;
        /// <summary>
        /// Progress here is only ever 0 or 1, and allowSceneActivation is stored but never read,
        /// while Unity holds a scene load at 0.9 until allowSceneActivation is set to true.
        /// </summary>
        public float progress => done ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed;
        /// <summary>
        /// A handler added after Complete is never called here; Unity calls a handler registered on
        /// a finished operation at once.
        /// </summary>
        protected internal void Complete() { done = true; completed?.Invoke(this); }
    }
}

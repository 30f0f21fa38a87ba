// Stand-in for the engine's coroutines (MonoBehaviour.StartCoroutine and the yield instructions):
// each running routine is stepped once per frame after Update, as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Frames = new Stack<IEnumerator>();
        internal readonly IEnumerator Root;
        internal object Waiting;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Root = routine;
            Frames.Push(routine);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        internal float Until = float.NaN;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float until = float.NaN;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) => waitTime = time;
        public override bool keepWaiting
        {
            get
            {
                if (float.IsNaN(until)) until = Time.unscaledTime + waitTime;
                if (Time.unscaledTime < until) return true;
                until = float.NaN;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) => this.predicate = predicate;
        public override bool keepWaiting => predicate();
    }

    internal static class Coroutines
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            Running.Add(coroutine);
            // The engine runs a new coroutine up to its first yield at once.
            Step(coroutine);
            return coroutine;
        }

        internal static void Stop(Coroutine coroutine)
        {
            if (coroutine is null) return;
            coroutine.Done = true;
            Running.Remove(coroutine);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in Running.Where(c => c.Owner == (object)owner && c.Root == routine).ToList()) Stop(c);
        }

        internal static void StopAll(Component owner)
        {
            foreach (Coroutine c in Running.Where(c => ReferenceEquals(c.Owner, owner)).ToList()) Stop(c);
        }

        internal static void Clear() => Running.Clear();

        /// <summary>Steps every routine whose wait is over; endOfFrame picks the WaitForEndOfFrame ones.</summary>
        internal static void StepAll(bool endOfFrame)
        {
            foreach (Coroutine coroutine in Running.ToList())
            {
                if (coroutine.Done) continue;
                if (coroutine.Owner.destroyed || !coroutine.Owner.gameObject.activeInHierarchy) { Stop(coroutine); continue; }
                if (coroutine.Waiting is WaitForEndOfFrame != endOfFrame) continue;
                if (!Ready(coroutine.Waiting)) continue;
                Step(coroutine);
            }
        }

        private static bool Ready(object waiting)
        {
            switch (waiting)
            {
                case null:
                case WaitForEndOfFrame:
                // WaitForFixedUpdate resumes at the next ordinary step, just like a null yield.
                // Unity resumes it only after the next FixedUpdate.
                case WaitForFixedUpdate:
                    return true;
                case WaitForSeconds seconds:
                    if (float.IsNaN(seconds.Until)) seconds.Until = Time.time + seconds.Seconds;
                    if (Time.time < seconds.Until) return false;
                    seconds.Until = float.NaN;
                    return true;
                case Coroutine other:
                    return other.Done;
                // Any other yielded object, such as an AsyncOperation, resumes at the next step
                // here. Unity waits for an AsyncOperation to finish first.
                default:
                    return true;
            }
        }

        private static void Step(Coroutine coroutine)
        {
            coroutine.Waiting = null;
            while (coroutine.Frames.Count > 0)
            {
                IEnumerator top = coroutine.Frames.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    Stop(coroutine);
                    return;
                }
                if (coroutine.Done) return;
                if (!more)
                {
                    coroutine.Frames.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested && current is not CustomYieldInstruction)
                {
                    coroutine.Frames.Push(nested);
                    continue;
                }
                if (current is CustomYieldInstruction custom)
                {
                    if (custom.keepWaiting) { coroutine.Frames.Push(new WaitCustom(custom)); return; }
                    continue;
                }
                if (current is WaitForSeconds seconds) seconds.Until = Time.time + seconds.Seconds;
                coroutine.Waiting = current;
                return;
            }
            coroutine.Done = true;
            Running.Remove(coroutine);
        }

        /// <summary>Yields null each frame while the custom instruction keeps waiting.</summary>
        private sealed class WaitCustom : IEnumerator
        {
            private readonly CustomYieldInstruction instruction;
            public WaitCustom(CustomYieldInstruction instruction) => this.instruction = instruction;
            public object Current => null;
            public bool MoveNext() => instruction.keepWaiting;
            public void Reset() { }
        }
    }
}

// Not part of the engine: the stand-in's own frame loop, for the example and the tests. Frame()
// does what the engine's player loop does once: advances Time, runs the fixed steps that are due
// (FixedUpdate, then the physics stand-in), Start, Update, coroutines, LateUpdate and the hooks the
// other stand-ins register (input, physics, UI), and destroys what was destroyed during the frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class StandInPlayer
    {
        private static readonly List<Object> DestroyQueue = new List<Object>();
        private static readonly List<Action> EndOfFrameActions = new List<Action>();
        private static readonly List<(float Time, Action Action, object Owner, string Name)> Timers = new List<(float, Action, object, string)>();

        public const float DefaultDeltaTime = 1f / 60f;

        /// <summary>True while Frame() runs.</summary>
        public static bool InFrame { get; private set; }

        internal static float LevelLoadTime { get; set; }

        /// <summary>Runs first in each frame, after Time advances (the input stand-in latches keys here).</summary>
        public static event Action FrameStarted;

        /// <summary>Runs after FixedUpdate in each fixed step (the physics stand-in steps bodies here).</summary>
        public static event Action PhysicsStep;

        /// <summary>Runs after LateUpdate (the UI stand-in runs its scheduled items here).</summary>
        public static event Action AfterLateUpdate;

        /// <summary>Runs last in each frame (the input stand-in releases one-frame keys here).</summary>
        public static event Action FrameEnded;

        public static void Frames(int count, float deltaTime = DefaultDeltaTime)
        {
            for (int i = 0; i < count; i++) Frame(deltaTime);
        }

        /// <summary>Advances the clock by seconds, one frame at a time.</summary>
        public static void Seconds(float seconds, float deltaTime = DefaultDeltaTime) =>
            Frames(Math.Max(1, (int)Math.Ceiling(seconds / deltaTime)), deltaTime);

        public static void Frame(float deltaTime = DefaultDeltaTime)
        {
            if (InFrame) throw new InvalidOperationException("Frame() is already running.");
            InFrame = true;
            try
            {
                Time.frameCount++;
                Time.unscaledDeltaTime = deltaTime;
                Time.unscaledTime += deltaTime;
                Time.deltaTime = deltaTime * Time.timeScale;
                Time.time += Time.deltaTime;
                FrameStarted?.Invoke();

                // Fixed steps of Time.fixedDeltaTime catch up with the game clock, as in the engine:
                // at 60 frames a second and the default 0.02 s step, most frames run one, some none.
                Time.inFixedTimeStep = true;
                while (Time.fixedDeltaTime > 0f && Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-5f)
                {
                    Time.fixedTime += Time.fixedDeltaTime;
                    ForEachBehaviour("FixedUpdate");
                    PhysicsStep?.Invoke();
                }
                Time.inFixedTimeStep = false;

                RunTimers();
                foreach (MonoBehaviour behaviour in Behaviours())
                {
                    if (behaviour.started || !behaviour.isActiveAndEnabled) continue;
                    behaviour.started = true;
                    Messages.Send(behaviour, "Start");
                }
                ForEachBehaviour("Update");
                Coroutines.StepAll(false);
                ForEachBehaviour("LateUpdate");
                AfterLateUpdate?.Invoke();
                Coroutines.StepAll(true);
            }
            finally
            {
                InFrame = false;
                FinishFrame();
            }
        }

        private static void FinishFrame()
        {
            foreach (Object obj in DestroyQueue.ToList()) if (!obj.destroyed) obj.DestroyNow();
            DestroyQueue.Clear();
            List<Action> actions = EndOfFrameActions.ToList();
            EndOfFrameActions.Clear();
            foreach (Action action in actions) action();
            FrameEnded?.Invoke();
        }

        private static IEnumerable<MonoBehaviour> Behaviours() => Object.Live.OfType<MonoBehaviour>().ToList();

        private static void ForEachBehaviour(string message)
        {
            foreach (MonoBehaviour behaviour in Behaviours())
            {
                if (!behaviour.isActiveAndEnabled || behaviour.destroyQueued) continue;
                if (message != "FixedUpdate" && !behaviour.started)
                {
                    behaviour.started = true;
                    Messages.Send(behaviour, "Start");
                    if (!behaviour.isActiveAndEnabled) continue;
                }
                Messages.Send(behaviour, message);
            }
        }

        internal static void QueueDestroy(Object obj) => DestroyQueue.Add(obj);

        internal static void AtEndOfFrame(Action action) => EndOfFrameActions.Add(action);

        /// <summary>Runs an action at a game time (Invoke, Destroy with a delay).</summary>
        internal static void At(float time, Action action, object owner = null, string name = null) => Timers.Add((time, action, owner, name));

        internal static void Cancel(object owner, string name) =>
            Timers.RemoveAll(t => ReferenceEquals(t.Owner, owner) && (name is null || t.Name == name));

        internal static bool IsScheduled(object owner, string name) =>
            Timers.Any(t => ReferenceEquals(t.Owner, owner) && t.Name == name);

        private static void RunTimers()
        {
            List<(float Time, Action Action, object Owner, string Name)> due = Timers.Where(t => t.Time <= Time.time).ToList();
            foreach (var timer in due)
            {
                Timers.Remove(timer);
                timer.Action();
            }
        }

        /// <summary>Destroys every object and restarts the clock: a fresh engine for the next test.</summary>
        public static void Reset()
        {
            foreach (GameObject root in Object.Live.OfType<GameObject>().Where(g => g.transform.parent is null).ToList())
                if (!root.destroyed) root.DestroyNow();
            foreach (Object obj in Object.Live.ToList()) obj.DestroyNow();
            DestroyQueue.Clear();
            EndOfFrameActions.Clear();
            Timers.Clear();
            Coroutines.Clear();
            Time.time = Time.unscaledTime = Time.deltaTime = Time.unscaledDeltaTime = Time.fixedTime = 0f;
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
            Time.frameCount = 0;
            LevelLoadTime = 0f;
            ResetHooks?.Invoke();
        }

        /// <summary>Lets the other stand-ins clear their own state on Reset.</summary>
        public static event Action ResetHooks;
    }
}

// Stand-in for the engine's components (UnityEngine.Component, Behaviour, MonoBehaviour): the
// engine's messages (Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy)
// are found by name and called by the stand-in's frame loop, as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject owner;
        internal bool awoken;
        internal bool enabledCalled;

        public GameObject gameObject => owner;

        public Transform transform => owner?.transform;

        public override string name
        {
            get => owner?.name ?? string.Empty;
            set { if (owner is not null) owner.name = value; }
        }

        public string tag
        {
            get => owner.tag;
            set => owner.tag = value;
        }

        public bool CompareTag(string tag) => owner.CompareTag(tag);

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => owner.GetComponents(results);
        public Component[] GetComponents(Type type) => owner.GetComponents(type);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => owner.GetComponentInChildren(type);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => owner.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => owner.GetComponentInParent(type);
        public T[] GetComponentsInParent<T>() => owner.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => owner.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName) => owner.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => owner.SendMessage(methodName, value);

        /// <summary>Runs when the owner becomes active in the hierarchy: Awake once, then OnEnable if enabled.</summary>
        internal void Activate()
        {
            if (destroyed) return;
            if (!awoken)
            {
                awoken = true;
                Messages.Send(this, "Awake");
                if (destroyed || !owner.activeInHierarchy) return;
            }
            if (!enabledCalled && IsEnabled)
            {
                enabledCalled = true;
                Messages.Send(this, "OnEnable");
            }
        }

        internal void Deactivate()
        {
            if (!enabledCalled) return;
            enabledCalled = false;
            Messages.Send(this, "OnDisable");
        }

        internal virtual bool IsEnabled => true;

        internal void DestroyComponent(bool ownerWasActive)
        {
            if (destroyed) return;
            if (ownerWasActive) Deactivate();
            if (awoken) Messages.Send(this, "OnDestroy");
            owner?.Detach(this);
            destroyed = true;
            Live.Remove(this);
            Coroutines.StopAll(this);
        }

        internal override void DestroyNow()
        {
            if (this is Transform) { owner.DestroyNow(); return; }
            DestroyComponent(owner is not null && owner.activeInHierarchy);
        }
    }

    public partial class Behaviour : Component
    {
        private bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (owner is null || !owner.activeInHierarchy || !awoken) return;
                if (value) Activate();
                else Deactivate();
            }
        }

        internal void SetEnabledSilently(bool value) => enabledValue = value;

        internal override bool IsEnabled => enabledValue;

        public bool isActiveAndEnabled => !destroyed && enabledValue && owner is not null && owner.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool started;

        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // This stub throws here. Unity logs this same error and returns null, so the caller's
            // code goes on running.
            if (owner is null || !owner.activeInHierarchy)
                throw new InvalidOperationException($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
            return Coroutines.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(routine);

        public void StopCoroutine(IEnumerator routine) => Coroutines.Stop(this, routine);

        public void StopAllCoroutines() => Coroutines.StopAll(this);

        public void Invoke(string methodName, float time) =>
            StandInPlayer.At(Time.time + time, () => { if (this) Messages.Send(this, methodName); }, this, methodName);

        /// <summary>
        /// Unlike Unity, this stub does not check repeatRate. Unity rejects a rate above 0 but
        /// below 0.00001 and makes a rate of 0 a single call.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            void Run()
            {
                if (!this) return;
                Messages.Send(this, methodName);
                StandInPlayer.At(Time.time + repeatRate, Run, this, methodName);
            }
            StandInPlayer.At(Time.time + time, Run, this, methodName);
        }

        public void CancelInvoke() => StandInPlayer.Cancel(this, null);

        public void CancelInvoke(string methodName) => StandInPlayer.Cancel(this, methodName);

        public bool IsInvoking(string methodName) => StandInPlayer.IsScheduled(this, methodName);

        public static void print(object message) => Debug.Log(message);
    }

    /// <summary>Finds and calls the engine's messages by name, as the engine does.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (Cache.TryGetValue((type, name), out MethodInfo method)) return method;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
            {
                method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition);
                if (method != null) break;
            }
            Cache[(type, name)] = method;
            return method;
        }

        internal static bool Has(Component component, string name) => Find(component.GetType(), name) != null;

        internal static void Send(Component component, string name, object argument = null)
        {
            MethodInfo method = Find(component.GetType(), name);
            if (method == null) return;
            try
            {
                // Any message that returns an IEnumerator is started as a coroutine here. In
                // Unity, Awake and Update are never run as coroutines.
                object result = method.Invoke(component, method.GetParameters().Length == 0 ? null : new[] { argument });
                // A Start (or other message) written as a coroutine runs as one.
                if (result is IEnumerator routine && component is MonoBehaviour behaviour) Coroutines.Start(behaviour, routine);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
        }
    }
}

// Stand-in for the engine's loaded-object lookup and script assets (UnityEngine.Resources,
// ScriptableObject): every live object counts as loaded; a new ScriptableObject gets Awake and
// OnEnable, and OnDisable and OnDestroy when it is destroyed, as in the engine.
using System;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>Every live object of the type, inactive and hidden ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(obj => !obj.destroyed).ToArray();
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        internal static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.Send("Awake");
            instance.Send("OnEnable");
            return instance;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            Send("OnDisable");
            Send("OnDestroy");
            base.DestroyNow();
        }

        private void Send(string message)
        {
            for (Type type = GetType(); type != typeof(ScriptableObject); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (method == null) continue;
                try
                {
                    method.Invoke(this, null);
                }
                catch (TargetInvocationException ex)
                {
                    Debug.LogException(ex.InnerException ?? ex);
                }
                return;
            }
        }
    }
}

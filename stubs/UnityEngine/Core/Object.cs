// Stand-in for the engine's object model (UnityEngine.Object): every live object sits in a registry
// that Find searches; Destroy removes it (at the end of the frame when called during one).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public enum FindObjectsInactive { Exclude, Include }

    public partial class Object
    {
        private static int nextInstanceId = 1;
        /// <summary>Every object not yet destroyed, in creation order.</summary>
        internal static readonly List<Object> Live = new List<Object>();

        private readonly int instanceId;
        private string objectName;
        internal bool destroyed;
        internal bool destroyQueued;

        public Object()
        {
            instanceId = nextInstanceId++;
            Live.Add(this);
        }

        public virtual string name
        {
            get => objectName ?? string.Empty;
            set => objectName = value;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public override string ToString() => $"{name} ({GetType().Name})";

        public override bool Equals(object other) => ReferenceEquals(this, other) || other is null && destroyed;

        public override int GetHashCode() => instanceId;

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        private static bool IsNull(Object value) => value is null || value.destroyed;

        /// <summary>Removes the object at the end of the current frame, or at once outside a frame.</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t > 0f)
            {
                StandInPlayer.At(Time.time + t, () => Destroy(obj));
                return;
            }
            if (StandInPlayer.InFrame)
            {
                obj.destroyQueued = true;
                StandInPlayer.QueueDestroy(obj);
            }
            else
            {
                obj.DestroyNow();
            }
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so any object is destroyed at once,
        /// unlike Unity, which refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsNull(obj)) obj.DestroyNow();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject gameObject = target as GameObject ?? (target as Component)?.gameObject;
            if (gameObject) gameObject.transform.root.gameObject.SetScene(Scene.DontDestroyOnLoadScene);
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T copy = (T)Clone(original, parent, worldPositionStays, null, null);
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, parent, true, position, rotation);

        public static Object Instantiate(Object original) => Clone(original, null, true, null, null);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, position, rotation);

        private static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceObject = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceObject is null)
            {
                Object copy = (Object)Activator.CreateInstance(original.GetType());
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject clone = GameObject.CloneHierarchy(sourceObject, parent, worldPositionStays, position, rotation);
            if (original is GameObject) return clone;
            return clone.GetComponent(original.GetType());
        }

        /// <summary>Copies every instance field below Object, swapping references to cloned objects.</summary>
        internal static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (Type type = source.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                if (type == typeof(Component) || type == typeof(Behaviour) || type == typeof(MonoBehaviour) || type == typeof(Transform)) break;
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(target, Remap(field.GetValue(source), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object obj when map.TryGetValue(obj, out Object mapped):
                    return mapped;
                case Array array when typeof(Object).IsAssignableFrom(array.GetType().GetElementType()):
                    Array copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                    return copy;
                // An array of serialized plain classes is copied element by element, as the engine copies serialized data.
                case Array array when array.GetType().GetElementType() is { IsClass: true, IsSerializable: true } element && element != typeof(string):
                    Array elements = (Array)array.Clone();
                    for (int i = 0; i < elements.Length; i++)
                    {
                        if (elements.GetValue(i) is not { } item) continue;
                        object itemCopy = Activator.CreateInstance(item.GetType(), true);
                        CopyFields(item, itemCopy, map);
                        elements.SetValue(itemCopy, i);
                    }
                    return elements;
                case IList list when list.GetType().IsGenericType && list.GetType().GetGenericTypeDefinition() == typeof(List<>)
                                      && typeof(Object).IsAssignableFrom(list.GetType().GetGenericArguments()[0]):
                    IList listCopy = (IList)Activator.CreateInstance(list.GetType());
                    foreach (object item in list) listCopy.Add(Remap(item, map));
                    return listCopy;
                default:
                    return value;
            }
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Live.ToArray().OfType<T>().Where(obj => Findable(obj, includeInactive)).ToArray();

        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);

        public static Object[] FindObjectsOfType(Type type, bool includeInactive) =>
            Live.ToArray().Where(obj => type.IsInstanceOfType(obj) && Findable(obj, includeInactive)).ToArray();

        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();

        /// <summary>
        /// sortMode is ignored in this stub, unlike Unity, which sorts by instance ID when asked;
        /// results still come in creation order, and that is ascending instance ID here because IDs
        /// are handed out in the constructor as objects join Live.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);

        private static bool Findable(Object obj, bool includeInactive)
        {
            if (obj.destroyed) return false;
            return obj switch
            {
                GameObject gameObject => includeInactive || gameObject.activeInHierarchy,
                Component component => includeInactive || component.gameObject.activeInHierarchy,
                _ => true,
            };
        }
    }
}

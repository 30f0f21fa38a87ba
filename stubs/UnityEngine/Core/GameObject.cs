// Stand-in for the engine's GameObject: a named, layered, taggable holder of components, with its
// active state driving Awake, OnEnable and OnDisable as the engine does.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;
        private int sceneHandle;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneHandle = SceneManager.ActiveHandle;
            Type transformType = components.FirstOrDefault(type => typeof(Transform).IsAssignableFrom(type)) ?? typeof(Transform);
            transformValue = (Transform)Activator.CreateInstance(transformType);
            Attach(transformValue);
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        private readonly Transform transformValue;

        public Transform transform => transformValue;

        public GameObject gameObject => this;

        /// <summary>
        /// Any int is accepted. Unity logs an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted. Unity throws when the tag is not defined in its tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Not the engine's: a prefab template, kept inactive so it never wakes. Like a prefab asset's, its
        /// parts are active for children queries.</summary>
        public bool StandInPrefab { get; set; }

        private bool QueryActive => StandInPrefab ? !destroyed
            : !destroyed && activeSelfValue && (transform.parent is null || transform.parent.gameObject.QueryActive);

        public bool isStatic { get; set; }

        public Scene scene
        {
            get
            {
                Transform root = transform.root;
                return new Scene(root.gameObject.sceneHandle);
            }
        }

        internal void SetScene(Scene target) => sceneHandle = target.handle;

        internal int SceneHandle => transform.root.gameObject.sceneHandle;

        public void SetActive(bool value)
        {
            if (value == activeSelfValue) return;
            bool wasActive = activeInHierarchy;
            activeSelfValue = value;
            bool nowActive = activeInHierarchy;
            if (wasActive == nowActive) return;
            foreach (GameObject gameObject in Hierarchy().ToList())
                if (gameObject.activeSelfValue || gameObject == this)
                    gameObject.OnActivation(nowActive);
        }

        /// <summary>This object and every descendant, parents first.</summary>
        internal IEnumerable<GameObject> Hierarchy()
        {
            yield return this;
            foreach (Transform child in transform.Children.ToList())
                foreach (GameObject descendant in child.gameObject.Hierarchy())
                    yield return descendant;
        }

        private void OnActivation(bool active)
        {
            if (active && !activeInHierarchy) return;
            foreach (Component component in components.ToList())
            {
                if (active) component.Activate();
                else component.Deactivate();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed.");
            // Only the one type is created. Unity's AddComponent also adds the components named by
            // RequireComponent and refuses a second component of a DisallowMultipleComponent type.
            var component = (Component)Activator.CreateInstance(componentType);
            Attach(component);
            if (activeInHierarchy) component.Activate();
            return component;
        }

        internal void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        internal void Detach(Component component) => components.Remove(component);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));

        public Component GetComponent(string type) => components.FirstOrDefault(c => !c.destroyed && c.GetType().Name == type);

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component is Object obj ? obj : component != null;
        }

        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive) =>
            Hierarchy().Where(g => includeInactive || g.QueryActive).SelectMany(g => g.GetComponents(type)).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Hierarchy().Where(g => includeInactive || g.QueryActive).SelectMany(g => g.GetComponents<T>()).ToArray();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();

        public Component GetComponentInParent(Type type) =>
            Ancestry().Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents(type)).FirstOrDefault();

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive) =>
            Ancestry().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();

        /// <summary>This object and its parents, nearest first.</summary>
        internal IEnumerable<GameObject> Ancestry()
        {
            for (Transform t = transform; t is not null; t = t.parent) yield return t.gameObject;
        }

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                string[] parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                GameObject root = Live.OfType<GameObject>().FirstOrDefault(g => g.activeInHierarchy && g.transform.parent is null && g.name == parts[0]);
                Transform found = root ? root.transform.Find(parts[1]) : null;
                return found && found.gameObject.activeInHierarchy ? found.gameObject : null;
            }
            return Live.OfType<GameObject>().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        }

        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);

        public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();

        /// <summary>
        /// A tag that is not defined gives an empty array in this stub. Unity throws for such a
        /// tag.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            Live.OfType<GameObject>().Where(g => g.activeInHierarchy && g.tag == tag).ToArray();

        public void SendMessage(string methodName) => SendMessage(methodName, null);

        public void SendMessage(string methodName, object value)
        {
            // This stub stays silent when no component has the method and also delivers to
            // inactive objects. Unity by default logs an error for a missing receiver and sends
            // nothing to inactive objects.
            foreach (Component component in components.ToList())
                if (component is MonoBehaviour behaviour) Messages.Send(behaviour, methodName, value);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            bool wasActive = activeInHierarchy;
            foreach (Component component in components.Where(c => c != transformValue).ToList()) component.DestroyComponent(wasActive);
            transform.SetParentInternal(null);
            transformValue.DestroyComponent(wasActive);
            base.DestroyNow();
        }

        /// <summary>Instantiate: copies this hierarchy, its components and their fields, then wakes the copy.</summary>
        internal static GameObject CloneHierarchy(GameObject source, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            GameObject clone = CreateShell(source, null, map);
            clone.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component original && pair.Value is Component copy && original is not Transform)
                    CopyFields(original, copy, map);
            if (parent is not null) clone.transform.SetParent(parent, worldPositionStays && position is null);
            if (position is { } p) clone.transform.position = p;
            if (rotation is { } r) clone.transform.rotation = r;
            clone.sceneHandle = SceneManager.ActiveHandle;
            if (clone.activeInHierarchy)
                foreach (GameObject gameObject in clone.Hierarchy().ToList())
                    if (gameObject.activeInHierarchy) gameObject.OnActivation(true);
            return clone;
        }

        private static GameObject CreateShell(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var shell = new GameObject(source.name, source.transform.GetType())
            {
                layer = source.layer,
                tag = source.tag,
                activeSelfValue = source.activeSelfValue,
            };
            map[source] = shell;
            map[source.transform] = shell.transform;
            shell.transform.CopyLocal(source.transform);
            if (parent is not null) shell.transform.SetParentInternal(parent);
            foreach (Component component in source.components.Skip(1).Where(c => !c.destroyed))
            {
                var copy = (Component)Activator.CreateInstance(component.GetType());
                shell.Attach(copy);
                if (component is Behaviour behaviour) ((Behaviour)copy).SetEnabledSilently(behaviour.enabled);
                map[component] = copy;
            }
            foreach (Transform child in source.transform.Children)
                CreateShell(child.gameObject, shell.transform, map);
            return shell;
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }
}

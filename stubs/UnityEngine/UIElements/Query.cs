// Stand-in for UI Toolkit's queries (UnityEngine.UIElements.UQueryExtensions, UQueryBuilder): Q and
// Query walk an element and its descendants depth first, matching type, name and class.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Matching here is on type, name and at most one class; Unity's Q and Query also have
    /// overloads that take several class names at once, which this stub lacks.
    /// </summary>
    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) =>
            e.Query<VisualElement>(name, className).First();

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            e.Query<T>(name, className).First();

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) =>
            e.Query<VisualElement>(name, className);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(e ?? throw new ArgumentNullException(nameof(e)), name, className);
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement root;
        private readonly string name;
        private readonly string className;

        internal UQueryBuilder(VisualElement root, string name, string className)
        {
            this.root = root;
            this.name = name;
            this.className = className;
        }

        private IEnumerable<T> Matches()
        {
            string wantedName = name, wantedClass = className;
            return root.SelfAndDescendants().OfType<T>()
                .Where(e => (wantedName is null || e.name == wantedName) && (wantedClass is null || e.ClassListContains(wantedClass)));
        }

        public T First() => Matches().FirstOrDefault();

        public T Last() => Matches().LastOrDefault();

        public List<T> ToList() => Matches().ToList();

        public void ForEach(Action<T> funcCall)
        {
            foreach (T element in Matches().ToList()) funcCall(element);
        }
    }
}

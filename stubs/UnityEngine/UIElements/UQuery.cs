// Stand-in for UnityEngine.UIElements UQueryBuilder<T> and the Q/Query extensions (Unity UI Toolkit, not available here): depth-first search by type, name and USS class, the root included.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Only type, name and class filters exist in this stub. Unity's builder also offers Where,
    /// Children, Descendents, AtIndex, Last and other filters.
    /// </summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement root;
        private readonly List<Func<VisualElement, bool>> filters;

        public UQueryBuilder(VisualElement visualElement)
        {
            root = visualElement;
            filters = new List<Func<VisualElement, bool>>();
        }

        private UQueryBuilder(VisualElement root, List<Func<VisualElement, bool>> filters)
        {
            this.root = root;
            this.filters = filters;
        }

        private UQueryBuilder<T> With(Func<VisualElement, bool> f)
        {
            var list = new List<Func<VisualElement, bool>>(filters ?? new List<Func<VisualElement, bool>>()) { f };
            return new UQueryBuilder<T>(root, list);
        }

        public UQueryBuilder<T> Name(string name) => name == null ? this : With(e => e.name == name);

        public UQueryBuilder<T> Class(string classname) => classname == null ? this : With(e => e.ClassListContains(classname));

        private bool Matches(VisualElement e)
        {
            if (!(e is T))
            {
                return false;
            }
            if (filters != null)
            {
                foreach (Func<VisualElement, bool> f in filters)
                {
                    if (!f(e))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private void Collect(VisualElement e, List<T> into, bool firstOnly)
        {
            if (firstOnly && into.Count > 0)
            {
                return;
            }
            if (Matches(e))
            {
                into.Add((T)e);
            }
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                Collect(e.hierarchy[i], into, firstOnly);
            }
        }

        public List<T> ToList()
        {
            var list = new List<T>();
            ToList(list);
            return list;
        }

        public void ToList(List<T> results)
        {
            if (root != null)
            {
                Collect(root, results, false);
            }
        }

        public T First()
        {
            var list = new List<T>();
            if (root != null)
            {
                Collect(root, list, true);
            }
            return list.Count > 0 ? list[0] : null;
        }

        public void ForEach(Action<T> funcCall)
        {
            foreach (T e in ToList())
            {
                funcCall(e);
            }
        }

        /// <summary>
        /// Returns the builder itself. In Unity, Build gives a UQueryState&lt;T&gt; that can be run
        /// again.
        /// </summary>
        public UQueryBuilder<T> Build() => this;
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement => e.Query<T>(name, classes).First();

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement => e.Query<T>(name, className).First();

        public static VisualElement Q(this VisualElement e, string name = null, params string[] classes) => e.Query<VisualElement>(name, classes).First();

        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className).First();

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, params string[] classes) => e.Query<VisualElement>(name, classes);

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }
            UQueryBuilder<T> b = new UQueryBuilder<T>(e).Name(name);
            if (classes != null)
            {
                foreach (string c in classes)
                {
                    b = b.Class(c);
                }
            }
            return b;
        }

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement => e.Query<T>(name, new[] { className });
    }
}

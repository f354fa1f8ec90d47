// Stand-in for UnityEngine.UIElements.VisualElement.Hierarchy (Unity UI Toolkit, not available here): the element's physical children, ignoring contentContainer.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial class VisualElement
    {
        public struct Hierarchy
        {
            private readonly VisualElement owner;

            internal Hierarchy(VisualElement owner)
            {
                this.owner = owner;
            }

            public VisualElement parent => owner.parentElement;
            public int childCount => owner.children.Count;
            public VisualElement this[int key] => owner.children[key];

            public VisualElement ElementAt(int index) => owner.children[index];

            public int IndexOf(VisualElement element) => owner.children.IndexOf(element);

            /// <summary>
            /// Gives a copy, so children can be added or removed while iterating it; Unity returns
            /// the live list, where changing it during iteration throws.
            /// </summary>
            public IEnumerable<VisualElement> Children() => owner.children.ToArray();

            public void Add(VisualElement child)
            {
                Insert(owner.children.Count, child);
            }

            public void Insert(int index, VisualElement child)
            {
                if (child == null)
                {
                    throw new ArgumentException("Cannot insert null element");
                }
                if (child == owner)
                {
                    throw new ArgumentException("Cannot insert element as its own child");
                }
                if (child.parentElement == owner)
                {
                    int old = owner.children.IndexOf(child);
                    owner.children.RemoveAt(old);
                    if (old < index)
                    {
                        index--;
                    }
                    owner.children.Insert(Math.Min(index, owner.children.Count), child);
                    Panel.TouchLayout();
                    return;
                }
                child.parentElement?.hierarchy.Remove(child);
                owner.children.Insert(index, child);
                child.parentElement = owner;
                Panel.TouchLayout();
                if (owner.elementPanel != null)
                {
                    child.SetPanel(owner.elementPanel);
                }
            }

            public void Remove(VisualElement child)
            {
                if (child == null || child.parentElement != owner)
                {
                    throw new ArgumentException("This VisualElement is not my child");
                }
                RemoveAt(owner.children.IndexOf(child));
            }

            public void RemoveAt(int index)
            {
                VisualElement child = owner.children[index];
                owner.children.RemoveAt(index);
                child.parentElement = null;
                Panel.TouchLayout();
                child.SetPanel(null);
            }

            public void Clear()
            {
                while (owner.children.Count > 0)
                {
                    RemoveAt(owner.children.Count - 1);
                }
            }

            public void Sort(Comparison<VisualElement> comp)
            {
                owner.children.Sort(comp);
                Panel.TouchLayout();
            }
        }
    }
}

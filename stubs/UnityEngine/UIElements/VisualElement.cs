// Stand-in for UnityEngine.UIElements.VisualElement (Unity UI Toolkit, not available here): a real element tree with classes, inline style, events, scheduling and a simple box layout; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial class VisualElement : Focusable, ITransform
    {
        public static readonly string disabledUssClassName = "unity-disabled";

        private readonly List<VisualElement> children = new List<VisualElement>();
        private readonly List<string> classes = new List<string>();
        private readonly InlineStyle inlineStyle;
        private VisualElement parentElement;
        private Panel elementPanel;
        private Scheduler scheduler;
        private List<StyleSheet> sheets;
        private Vector3 transformPosition;
        private Quaternion transformRotation = Quaternion.identity;
        private Vector3 transformScale = Vector3.one;

        public VisualElement()
        {
            inlineStyle = new InlineStyle(this);
            enabledSelf = true;
            focusable = false;
            tabIndex = 0;
            pickingMode = PickingMode.Position;
        }

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public bool enabledSelf { get; private set; }
        public bool enabledInHierarchy => enabledSelf && (parentElement == null || parentElement.enabledInHierarchy);
        public IStyle style => inlineStyle;
        public IResolvedStyle resolvedStyle => new ResolvedStyle(this);
        public VisualElement parent => parentElement;
        public IPanel panel => elementPanel;
        public virtual VisualElement contentContainer => this;
        public Hierarchy hierarchy => new Hierarchy(this);
        public ITransform transform => this;
        public IVisualElementScheduler schedule => scheduler ?? (scheduler = new Scheduler(this));
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);
        internal List<StyleSheet> styleSheetList => sheets ?? (sheets = new List<StyleSheet>());
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public override FocusController focusController => elementPanel?.focusController;
        internal Panel elementPanelInternal => elementPanel;
        internal bool repaintPending { get; set; }

        public bool visible
        {
            get { return resolvedStyle.visibility == Visibility.Visible; }
            set { style.visibility = value ? Visibility.Visible : Visibility.Hidden; }
        }

        public VisualElement this[int key] => contentContainer == this ? children[key] : contentContainer[key];

        public int childCount => contentContainer == this ? children.Count : contentContainer.childCount;

        Vector3 ITransform.position
        {
            get { return transformPosition; }
            set { transformPosition = value; OnStyleChanged(); }
        }

        Quaternion ITransform.rotation
        {
            get { return transformRotation; }
            set { transformRotation = value; OnStyleChanged(); }
        }

        Vector3 ITransform.scale
        {
            get { return transformScale; }
            set { transformScale = value; OnStyleChanged(); }
        }

        public void Add(VisualElement child)
        {
            if (contentContainer == this)
            {
                hierarchy.Add(child);
            }
            else
            {
                contentContainer?.Add(child);
            }
        }

        public void Insert(int index, VisualElement element)
        {
            if (contentContainer == this)
            {
                hierarchy.Insert(index, element);
            }
            else
            {
                contentContainer?.Insert(index, element);
            }
        }

        public void Remove(VisualElement element)
        {
            if (contentContainer == this)
            {
                hierarchy.Remove(element);
            }
            else
            {
                contentContainer?.Remove(element);
            }
        }

        public void RemoveAt(int index)
        {
            if (contentContainer == this)
            {
                hierarchy.RemoveAt(index);
            }
            else
            {
                contentContainer?.RemoveAt(index);
            }
        }

        public void Clear()
        {
            if (contentContainer == this)
            {
                hierarchy.Clear();
            }
            else
            {
                contentContainer?.Clear();
            }
        }

        public VisualElement ElementAt(int index) => this[index];

        public int IndexOf(VisualElement element) => contentContainer == this ? children.IndexOf(element) : contentContainer.IndexOf(element);

        /// <summary>
        /// Returns a snapshot array, so the children can be added or removed while looping over it.
        /// Unity enumerates the live child list instead.
        /// </summary>
        public IEnumerable<VisualElement> Children() => contentContainer == this ? children.ToArray() : contentContainer.Children();

        public void Sort(Comparison<VisualElement> comp)
        {
            if (contentContainer == this)
            {
                hierarchy.Sort(comp);
            }
            else
            {
                contentContainer.Sort(comp);
            }
        }

        public bool Contains(VisualElement child)
        {
            for (VisualElement e = child?.parentElement; e != null; e = e.parentElement)
            {
                if (e == this)
                {
                    return true;
                }
            }
            return false;
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (VisualElement e = parentElement; e != null; e = e.parentElement)
            {
                if (e is T t)
                {
                    return t;
                }
            }
            return null;
        }

        public void RemoveFromHierarchy()
        {
            parentElement?.hierarchy.Remove(this);
        }

        public void BringToFront()
        {
            if (parentElement != null)
            {
                parentElement.children.Remove(this);
                parentElement.children.Add(this);
                Panel.TouchLayout();
            }
        }

        public void SendToBack()
        {
            if (parentElement != null)
            {
                parentElement.children.Remove(this);
                parentElement.children.Insert(0, this);
                Panel.TouchLayout();
            }
        }

        public void PlaceBehind(VisualElement sibling)
        {
            PlaceNear(sibling, 0);
        }

        public void PlaceInFront(VisualElement sibling)
        {
            PlaceNear(sibling, 1);
        }

        private void PlaceNear(VisualElement sibling, int offset)
        {
            if (sibling == null || sibling == this || parentElement == null || sibling.parentElement != parentElement)
            {
                throw new ArgumentException("Cannot place an element next to one that is not its sibling.");
            }
            parentElement.children.Remove(this);
            parentElement.children.Insert(parentElement.children.IndexOf(sibling) + offset, this);
            Panel.TouchLayout();
        }

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !classes.Contains(className))
            {
                classes.Add(className);
            }
        }

        public void RemoveFromClassList(string className)
        {
            classes.Remove(className);
        }

        public void ToggleInClassList(string className)
        {
            EnableInClassList(className, !ClassListContains(className));
        }

        public void EnableInClassList(string className, bool enable)
        {
            if (enable)
            {
                AddToClassList(className);
            }
            else
            {
                RemoveFromClassList(className);
            }
        }

        public bool ClassListContains(string className) => classes.Contains(className);

        public IEnumerable<string> GetClasses() => classes.ToArray();

        /// <summary>
        /// Only this element's own class list changes here, though enabledInHierarchy still reads
        /// the ancestors. Unity also applies the disabled state to descendants.
        /// </summary>
        public void SetEnabled(bool value)
        {
            enabledSelf = value;
            EnableInClassList(disabledUssClassName, !value);
        }

        /// <summary>
        /// The event is dispatched even when the element is in no panel. In Unity, SendEvent passes
        /// the event to the element's panel, so it does nothing while the element is detached.
        /// </summary>
        public override void SendEvent(EventBase e)
        {
            if (e != null)
            {
                EventBase.Dispatch(e, this);
            }
        }

        public void MarkDirtyRepaint()
        {
            repaintPending = true;
        }

        public virtual bool ContainsPoint(Vector2 localPoint) => new Rect(0f, 0f, layout.width, layout.height).Contains(localPoint);

        public virtual bool Overlaps(Rect rectangle)
        {
            Rect r = new Rect(0f, 0f, layout.width, layout.height);
            return r.x < rectangle.x + rectangle.width && rectangle.x < r.x + r.width && r.y < rectangle.y + rectangle.height && rectangle.y < r.y + r.height;
        }

        internal void OnStyleChanged()
        {
            Panel.TouchLayout();
        }


        internal void SetPanel(Panel p)
        {
            if (elementPanel == p)
            {
                return;
            }
            Panel old = elementPanel;
            if (old != null)
            {
                old.focusController.ForgetIfWithin(this);
                PointerCaptureHelper.ForgetWithin(old, this);
                using (DetachFromPanelEvent e = DetachFromPanelEvent.GetPooled(old, p))
                {
                    e.target = this;
                    SendEvent(e);
                }
            }
            elementPanel = p;
            foreach (VisualElement c in children.ToArray())
            {
                c.SetPanel(p);
            }
            if (p != null)
            {
                p.OnAttached(this);
                using (AttachToPanelEvent e = AttachToPanelEvent.GetPooled(old, p))
                {
                    e.target = this;
                    SendEvent(e);
                }
            }
        }

        public override string ToString() => GetType().Name + " " + name;
    }
}

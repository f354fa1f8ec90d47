// Stand-in for UnityEngine.UIElements.UIDocument (Unity UI Toolkit, not available here): its root element lives in the panel of its PanelSettings (documents sharing settings share a panel, ordered by sortingOrder) while the component is enabled.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class UIDocument : MonoBehaviour
    {
        private static readonly Dictionary<PanelSettings, Panel> panelsBySettings = new Dictionary<PanelSettings, Panel>();
        private static Panel defaultPanel;
        private TemplateContainer root;
        private PanelSettings settings;
        private VisualTreeAsset sourceAsset;
        private float order;

        public VisualElement rootVisualElement
        {
            get
            {
                if (root == null)
                {
                    root = new TemplateContainer { name = gameObject != null ? gameObject.name + "-container" : null, pickingMode = PickingMode.Ignore };
                    sourceAsset?.CloneTree(root);
                    if (enabled)
                    {
                        Attach();
                    }
                }
                return root;
            }
        }

        public PanelSettings panelSettings
        {
            get { return settings; }
            set
            {
                if (settings == value)
                {
                    return;
                }
                settings = value;
                if (root != null && root.panel != null)
                {
                    Attach();
                }
            }
        }

        public VisualTreeAsset visualTreeAsset
        {
            get { return sourceAsset; }
            set
            {
                sourceAsset = value;
                if (root != null)
                {
                    root.Clear();
                    sourceAsset?.CloneTree(root);
                }
            }
        }

        public float sortingOrder
        {
            get { return order; }
            set
            {
                order = value;
                if (root != null && root.panel != null)
                {
                    Attach();
                }
            }
        }

        /// <summary>
        /// Always null in this stub. In Unity it gives the UIDocument this one is nested under,
        /// when there is one.
        /// </summary>
        public UIDocument parentUI => null;

        internal static Panel PanelFor(PanelSettings ps)
        {
            if (ps == null)
            {
                return defaultPanel ?? (defaultPanel = new Panel(null));
            }
            if (!panelsBySettings.TryGetValue(ps, out Panel p))
            {
                p = new Panel(ps);
                panelsBySettings[ps] = p;
            }
            return p;
        }

        private void Attach()
        {
            VisualElement tree = PanelFor(settings).visualTree;
            root.RemoveFromHierarchy();
            int index = 0;
            while (index < tree.hierarchy.childCount && tree.hierarchy[index].userData is UIDocument other && other.order <= order)
            {
                index++;
            }
            root.userData = this;
            tree.hierarchy.Insert(index, root);
        }

        private void OnEnable()
        {
            if (root != null && root.panel == null)
            {
                Attach();
            }
        }

        private void OnDisable()
        {
            root?.RemoveFromHierarchy();
        }
    }
}

// Stand-in for UnityEngine.UIElements.IPanel and the runtime panel behind it (Unity UI Toolkit, not available here): the root visual tree, focus, picking, and the per-frame work (geometry events, repaint callbacks, scheduled items).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IPanel : IDisposable
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
    }

    internal sealed class Panel : IPanel
    {
        internal static int layoutVersion;
        private static readonly List<Panel> panels = new List<Panel>();
        private readonly HashSet<VisualElement> attached = new HashSet<VisualElement>();
        private readonly Dictionary<VisualElement, Rect> reported = new Dictionary<VisualElement, Rect>();

        static Panel()
        {
            PlayerLoopHost.PerFrame += UpdateAll;
        }

        internal Panel(PanelSettings settings)
        {
            this.settings = settings;
            focusController = new FocusController(this);
            visualTree = new VisualElement { name = "PanelRoot", pickingMode = PickingMode.Ignore };
            visualTree.SetPanel(this);
            panels.Add(this);
        }

        internal PanelSettings settings { get; }
        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
        internal float width => Screen.width / Scale;
        internal float height => Screen.height / Scale;
        internal Dictionary<int, IEventHandler> captures { get; } = new Dictionary<int, IEventHandler>();

        internal float Scale
        {
            get
            {
                if (settings == null)
                {
                    return 1f;
                }
                float s = settings.scale <= 0f ? 1f : settings.scale;
                // ConstantPhysicalSize gets no DPI adjustment here and scales like
                // ConstantPixelSize, whereas Unity scales it by the screen's DPI against the panel
                // settings' reference DPI.
                if (settings.scaleMode == PanelScaleMode.ScaleWithScreenSize && settings.referenceResolution.x > 0 && settings.referenceResolution.y > 0)
                {
                    float wr = (float)Screen.width / settings.referenceResolution.x;
                    float hr = (float)Screen.height / settings.referenceResolution.y;
                    switch (settings.screenMatchMode)
                    {
                        case PanelScreenMatchMode.Shrink: s *= Math.Min(wr, hr); break;
                        case PanelScreenMatchMode.Expand: s *= Math.Max(wr, hr); break;
                        default:
                            float m = Math.Max(0f, Math.Min(1f, settings.match));
                            s *= (float)Math.Pow(2.0, (1f - m) * Math.Log(wr, 2.0) + m * Math.Log(hr, 2.0));
                            break;
                    }
                }
                return s;
            }
        }

        internal static void TouchLayout()
        {
            layoutVersion++;
        }

        internal void OnAttached(VisualElement e)
        {
            attached.Add(e);
        }

        public VisualElement Pick(Vector2 point)
        {
            VisualElement top = null;
            PickIn(visualTree, point, ref top);
            return top;
        }

        private static void PickIn(VisualElement e, Vector2 point, ref VisualElement top)
        {
            if (e.resolvedStyle.display == DisplayStyle.None)
            {
                return;
            }
            bool inside = e.worldBound.Contains(point);
            if (!inside && e.resolvedStyle.overflow == Overflow.Hidden)
            {
                return;
            }
            if (inside && e.pickingMode == PickingMode.Position && e.resolvedStyle.visibility == Visibility.Visible)
            {
                top = e;
            }
            foreach (VisualElement c in e.hierarchy.Children())
            {
                PickIn(c, point, ref top);
            }
        }

        internal static void UpdateAll()
        {
            Scheduler.RunDue();
            foreach (Panel p in panels.ToArray())
            {
                p.Update();
            }
        }

        private void Update()
        {
            foreach (VisualElement e in new List<VisualElement>(attached))
            {
                if (e.panel != this)
                {
                    attached.Remove(e);
                    reported.Remove(e);
                    continue;
                }
                Rect now = e.layout;
                Rect before;
                bool known = reported.TryGetValue(e, out before);
                bool moved = !known || before.x != now.x || before.y != now.y || before.width != now.width || before.height != now.height;
                if (moved)
                {
                    reported[e] = now;
                    using (GeometryChangedEvent evt = GeometryChangedEvent.GetPooled(known ? before : new Rect(0f, 0f, 0f, 0f), now))
                    {
                        evt.target = e;
                        Guard(() => e.SendEvent(evt));
                    }
                }
                if ((e.repaintPending || moved) && e.resolvedStyle.display == DisplayStyle.Flex)
                {
                    e.repaintPending = false;
                    Action<MeshGenerationContext> draw = e.generateVisualContent;
                    if (draw != null)
                    {
                        Guard(() => draw(new MeshGenerationContext(e)));
                    }
                }
            }
        }

        internal static void Guard(Action a)
        {
            try
            {
                a();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        public void Dispose()
        {
            visualTree.SetPanel(null);
            panels.Remove(this);
        }
    }
}

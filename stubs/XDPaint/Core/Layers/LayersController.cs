// Stand-in for XDPaint.Core.Layers.LayersController (XDPaint package, not available here): the layer stack of one PaintManager. Layer order, the active layer and every change are kept and recorded for undo; the stack is blended on the CPU by the merge controller.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using UnityEngine;
using XDPaint.States;

namespace XDPaint.Core.Layers
{
    public class LayersController : ILayersController, IDisposable, ILayerPrefixCacheOwner
    {
        private readonly LayersMergeController mergeController;
        private int width;
        private int height;
        private int activeIndex = -1;
        private RenderTexture prefixCache;
        private int prefixIndex = -1;
        private int prefixGeneration;

        public event Action<ObservableCollection<ILayer>, NotifyCollectionChangedEventArgs> OnLayersCollectionChanged;
        public event Action<ILayer> OnActiveLayerSwitched;
        public event Action<ILayer> OnLayerChanged;

        private readonly ObservableCollection<ILayer> layers = new ObservableCollection<ILayer>();

        public ReadOnlyCollection<ILayer> Layers { get; }
        public StatesController States { get; set; }

        public ILayer ActiveLayer
        {
            get { return activeIndex >= 0 && activeIndex < Layers.Count ? Layers[activeIndex] : null; }
        }

        public int ActiveLayerIndex
        {
            get { return activeIndex; }
        }

        public bool CanDisableLayer
        {
            get
            {
                int enabled = 0;
                for (int i = 0; i < Layers.Count; i++)
                {
                    if (Layers[i].Enabled)
                    {
                        enabled++;
                    }
                }
                return enabled > 1;
            }
        }

        public bool CanRemoveLayer
        {
            get { return Layers.Count > 1; }
        }

        public bool CanMergeLayers
        {
            get { return activeIndex > 0 && activeIndex < Layers.Count && Layers[activeIndex].Enabled && Layers[activeIndex - 1].Enabled; }
        }

        public LayersController(LayersMergeController mergeController)
        {
            this.mergeController = mergeController;
            Layers = new ReadOnlyCollection<ILayer>(layers);
            layers.CollectionChanged += (sender, args) =>
            {
                InvalidatePrefixCache();
                OnLayersCollectionChanged?.Invoke(layers, args);
            };
        }

        public void Init(int width, int height)
        {
            this.width = Mathf.Max(1, width);
            this.height = Mathf.Max(1, height);
        }

        public ILayer AddNewLayer(string name)
        {
            return AddNewLayer(name, null);
        }

        public ILayer AddNewLayer(string name, Texture source)
        {
            var layer = new Layer(this, name, width, height);
            if (source != null)
            {
                layer.SetTexture(source);
            }
            States?.KeepBase(layer);
            int index = Mathf.Clamp(activeIndex + 1, 0, Layers.Count);
            int previousActive = activeIndex;
            Insert(layer, index);
            States?.AddState(
                () => { Remove(layer); SwitchActive(previousActive); },
                () => Insert(layer, index),
                () => { if (!Layers.Contains(layer)) Dispose(layer); });
            return layer;
        }

        public void RemoveLayer(int index)
        {
            if (index < 0 || index >= Layers.Count || !CanRemoveLayer)
            {
                return;
            }
            ILayer layer = Layers[index];
            int previousActive = activeIndex;
            Remove(layer);
            if (States != null && States.IsEnabled)
            {
                States.AddState(
                    () => { Insert(layer, index); SwitchActive(previousActive); },
                    () => Remove(layer),
                    () => { if (!Layers.Contains(layer)) Dispose(layer); });
            }
            else
            {
                Dispose(layer);
            }
        }

        public void SetActiveLayer(int index)
        {
            if (index >= 0 && index < Layers.Count)
            {
                SwitchActive(index);
            }
        }

        public void SetActiveLayer(ILayer layer)
        {
            SetActiveLayer(Layers.IndexOf(layer));
        }

        public void SetLayerOrder(ILayer layer, int index)
        {
            int from = Layers.IndexOf(layer);
            if (from < 0)
            {
                return;
            }
            index = Mathf.Clamp(index, 0, Layers.Count - 1);
            if (from == index)
            {
                return;
            }
            Move(from, index);
            States?.AddState(() => Move(index, from), () => Move(from, index));
        }

        public void SetLayerTexture(int index, Texture texture)
        {
            if (index >= 0 && index < Layers.Count)
            {
                (Layers[index] as Layer)?.SetTexture(texture);
            }
        }

        public void MergeLayers()
        {
            if (!CanMergeLayers)
            {
                return;
            }
            ILayer upper = Layers[activeIndex];
            ILayer lower = Layers[activeIndex - 1];
            bool group = States != null && !States.IsGrouping;
            if (group)
            {
                States.EnableGrouping();
            }
            mergeController?.MergeLayer(upper, lower.RenderTexture);
            lower.SaveState();
            RemoveLayer(activeIndex);
            SetActiveLayer(lower);
            if (group)
            {
                States.DisableGrouping();
            }
        }

        public void Render(RenderTexture result)
        {
            if (result == null)
            {
                return;
            }
            JalnoNorHooks.FullPasses++;
            bool cacheAllowed = JalnoNorHooks.CacheAllowedNow();
            int start = 0;
            if (cacheAllowed && prefixCache != null && prefixIndex == activeIndex
                && prefixGeneration == JalnoNorHooks.LayerCacheGeneration
                && prefixCache.width == result.width && prefixCache.height == result.height)
            {
                Graphics.CopyTexture(prefixCache, result);
                start = prefixIndex;
                JalnoNorHooks.CacheHits++;
            }
            else
            {
                Clear(result);
                if (cacheAllowed)
                {
                    JalnoNorHooks.CacheMisses++;
                }
            }
            for (int i = start; i < Layers.Count; i++)
            {
                if (cacheAllowed && i == activeIndex && start == 0)
                {
                    StorePrefix(result, i);
                }
                ILayer layer = Layers[i];
                if (!layer.Enabled || layer.Opacity <= 0f || layer.RenderTexture == null)
                {
                    continue;
                }
                Texture source = JalnoNorHooks.ApplyLayerEffects(this, i, layer.RenderTexture);
                mergeController?.Blend(source, result, layer.BlendingMode, layer.Opacity);
                JalnoNorHooks.LayerDraws++;
            }
        }

        public void ReleasePrefixCache()
        {
            if (prefixCache != null)
            {
                prefixCache.Release();
                UnityEngine.Object.Destroy(prefixCache);
                prefixCache = null;
            }
            prefixIndex = -1;
        }

        public void DoDispose()
        {
            ReleasePrefixCache();
            mergeController?.DoDispose();
            for (int i = 0; i < Layers.Count; i++)
            {
                (Layers[i] as Layer)?.DoDispose();
            }
            layers.Clear();
            activeIndex = -1;
        }

        internal void InvalidatePrefixCache()
        {
            prefixIndex = -1;
        }

        internal void NotifyLayerChanged(ILayer layer)
        {
            InvalidatePrefixCache();
            OnLayerChanged?.Invoke(layer);
        }

        private void StorePrefix(RenderTexture result, int index)
        {
            if (prefixCache == null || prefixCache.width != result.width || prefixCache.height != result.height)
            {
                ReleasePrefixCache();
                prefixCache = new RenderTexture(result.width, result.height, 0, result.format);
                prefixCache.Create();
            }
            Graphics.CopyTexture(result, prefixCache);
            prefixIndex = index;
            prefixGeneration = JalnoNorHooks.LayerCacheGeneration;
            JalnoNorHooks.RegisterPrefixOwner?.Invoke(this);
        }

        private static void Clear(RenderTexture target)
        {
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = target;
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = previous;
        }

        private void Dispose(ILayer layer)
        {
            States?.ForgetBase(layer);
            (layer as Layer)?.DoDispose();
        }

        private void Insert(ILayer layer, int index)
        {
            layers.Insert(Mathf.Clamp(index, 0, Layers.Count), layer);
            SwitchActive(Layers.IndexOf(layer));
        }

        private void Remove(ILayer layer)
        {
            ILayer active = ActiveLayer;
            int index = Layers.IndexOf(layer);
            if (index < 0)
            {
                return;
            }
            layers.RemoveAt(index);
            if (active == layer)
            {
                SwitchActive(Mathf.Clamp(index - 1, 0, Layers.Count - 1));
            }
            else
            {
                activeIndex = Layers.IndexOf(active);
            }
        }

        private void Move(int from, int to)
        {
            ILayer active = ActiveLayer;
            layers.Move(from, to);
            activeIndex = Layers.IndexOf(active);
        }

        private void SwitchActive(int index)
        {
            if (index < 0 || index >= Layers.Count)
            {
                activeIndex = Layers.Count > 0 ? Mathf.Clamp(index, 0, Layers.Count - 1) : -1;
                return;
            }
            if (index == activeIndex)
            {
                return;
            }
            activeIndex = index;
            OnActiveLayerSwitched?.Invoke(Layers[index]);
        }
    }
}

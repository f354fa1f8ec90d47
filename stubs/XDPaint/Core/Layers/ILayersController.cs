// Stand-in for XDPaint.Core.Layers.ILayersController (XDPaint package, not available here).
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using UnityEngine;

namespace XDPaint.Core.Layers
{
    public interface ILayersController
    {
        event Action<ObservableCollection<ILayer>, NotifyCollectionChangedEventArgs> OnLayersCollectionChanged;
        event Action<ILayer> OnActiveLayerSwitched;
        event Action<ILayer> OnLayerChanged;

        ReadOnlyCollection<ILayer> Layers { get; }
        ILayer ActiveLayer { get; }
        int ActiveLayerIndex { get; }
        bool CanDisableLayer { get; }
        bool CanRemoveLayer { get; }
        bool CanMergeLayers { get; }

        ILayer AddNewLayer(string name);
        ILayer AddNewLayer(string name, Texture source);
        void RemoveLayer(int index);
        void SetActiveLayer(int index);
        void SetActiveLayer(ILayer layer);
        void SetLayerOrder(ILayer layer, int index);
        void SetLayerTexture(int index, Texture texture);
        void MergeLayers();
    }
}

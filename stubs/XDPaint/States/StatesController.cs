// Stand-in for XDPaint.States.StatesController (XDPaint package, not available here): the undo and redo history of one PaintManager, kept as groups of records.
using System;
using System.Collections.Generic;
using UnityEngine;
using XDPaint.Core.Layers;
using XDPaint.Trackers;

namespace XDPaint.States
{
    public class StatesController : IStatesController, Core.IDisposable
    {
        private readonly List<StateGroup> groups = new List<StateGroup>();
        private readonly Dictionary<ILayer, RenderTexture> evictedBases = new Dictionary<ILayer, RenderTexture>();
        private int position;
        private bool grouping;
        private bool customGrouping;
        private StateGroup openGroup;
        private int maxActionsOverride;
        private int lightActionsOverride;

        public event Action OnStateGroupAdded;
        internal event Action OnUndoRedo;

        public bool IsEnabled { get; private set; } = true;
        public int ChangesCount { get { return position; } }
        public int MinUndoStatesCount { get; private set; }
        internal bool IsGrouping { get { return grouping || customGrouping; } }

        public void Enable()
        {
            if (!IsEnabled)
            {
                // What setup changed while recording was off is where a layer's history starts.
                foreach (ILayer layer in new List<ILayer>(evictedBases.Keys))
                {
                    if (!HasSnapshot(layer))
                    {
                        KeepBase(layer);
                    }
                }
            }
            IsEnabled = true;
        }

        /// <summary>Keeps the layer's present image as the one its history starts from (a new layer's first image).</summary>
        internal void KeepBase(ILayer layer)
        {
            if (layer == null || layer.RenderTexture == null)
            {
                return;
            }
            if (evictedBases.TryGetValue(layer, out RenderTexture kept) && kept.width == layer.RenderTexture.width && kept.height == layer.RenderTexture.height)
            {
                CopyInto(layer.RenderTexture, kept);
                return;
            }
            ForgetBase(layer);
            evictedBases[layer] = SnapshotTracker.Create(layer.RenderTexture, layer.Name + " base");
        }

        internal void ForgetBase(ILayer layer)
        {
            if (layer != null && evictedBases.TryGetValue(layer, out RenderTexture old))
            {
                SnapshotTracker.Release(old);
                evictedBases.Remove(layer);
            }
        }

        public void Disable()
        {
            IsEnabled = false;
        }

        public void EnableGrouping(bool custom = false)
        {
            if (custom)
            {
                customGrouping = true;
            }
            else
            {
                grouping = true;
            }
        }

        public void DisableGrouping(bool custom = false)
        {
            if (custom)
            {
                customGrouping = false;
            }
            else
            {
                grouping = false;
            }
            if (!grouping && !customGrouping)
            {
                openGroup = null;
            }
        }

        public void SetMinUndoStatesCount(int count)
        {
            MinUndoStatesCount = Mathf.Clamp(count, 0, position);
        }

        public void SetMaxActionsCountOverride(int count)
        {
            maxActionsOverride = Mathf.Max(0, count);
            Trim();
        }

        public void SetLightActionsCountOverride(int count)
        {
            lightActionsOverride = Mathf.Max(0, count);
            Trim();
        }

        public bool CanUndo()
        {
            return position > MinUndoStatesCount;
        }

        public bool CanRedo()
        {
            return position < groups.Count;
        }

        public int GetUndoActionsCount()
        {
            return position - MinUndoStatesCount;
        }

        public int HeavyGroupCount()
        {
            return HeavyGroupCount(groups.Count);
        }

        private int HeavyGroupCount(int end)
        {
            int count = 0;
            for (int i = 0; i < end; i++)
            {
                if (groups[i].Heavy)
                {
                    count++;
                }
            }
            return count;
        }

        public void Undo()
        {
            if (!CanUndo())
            {
                return;
            }
            openGroup = null;
            position--;
            StateGroup group = groups[position];
            for (int i = group.Records.Count - 1; i >= 0; i--)
            {
                StateRecord record = group.Records[i];
                if (record.Region != null)
                {
                    record.Region.Undo();
                }
                else if (record.Snapshot != null)
                {
                    RestoreLayerBefore(record.Layer, position, i);
                }
                else
                {
                    record.UndoAction?.Invoke();
                }
            }
            OnUndoRedo?.Invoke();
        }

        public void Redo()
        {
            if (!CanRedo())
            {
                return;
            }
            openGroup = null;
            StateGroup group = groups[position];
            for (int i = 0; i < group.Records.Count; i++)
            {
                StateRecord record = group.Records[i];
                if (record.Region != null)
                {
                    record.Region.Redo();
                }
                else if (record.Snapshot != null)
                {
                    CopyInto(record.Snapshot, record.Layer.RenderTexture);
                }
                else
                {
                    record.RedoAction?.Invoke();
                }
            }
            position++;
            OnUndoRedo?.Invoke();
        }

        public bool AddRegionState(RegionChangeRecord record)
        {
            if (!IsEnabled || record == null || record.IsDisposed)
            {
                return false;
            }
            AddRecord(new StateRecord { Layer = record.ChangedEntity as ILayer, Region = record });
            return true;
        }

        public void AddTextureState(ILayer layer, RenderTexture snapshot)
        {
            if (!IsEnabled || layer == null || snapshot == null)
            {
                return;
            }
            AddRecord(new StateRecord { Layer = layer, Snapshot = snapshot });
        }

        public void AddState(Action undo, Action redo, Action release = null)
        {
            if (!IsEnabled)
            {
                return;
            }
            AddRecord(new StateRecord { UndoAction = undo, RedoAction = redo, ReleaseAction = release });
        }

        public void EvictOldestGroups(int count)
        {
            for (int i = 0; i < count && groups.Count > 0 && position > 0; i++)
            {
                EvictOldest();
            }
        }

        public void DoDispose()
        {
            for (int i = 0; i < groups.Count; i++)
            {
                ReleaseGroup(groups[i]);
            }
            groups.Clear();
            foreach (RenderTexture texture in evictedBases.Values)
            {
                SnapshotTracker.Release(texture);
            }
            evictedBases.Clear();
            position = 0;
            MinUndoStatesCount = 0;
            openGroup = null;
        }

        private void AddRecord(StateRecord record)
        {
            if (openGroup == null || openGroup != LastApplied())
            {
                DropRedo();
                openGroup = new StateGroup();
                groups.Add(openGroup);
                position = groups.Count;
                openGroup.Records.Add(record);
                if (!grouping && !customGrouping)
                {
                    openGroup = null;
                }
                OnStateGroupAdded?.Invoke();
                Trim();
                return;
            }
            openGroup.Records.Add(record);
        }

        private StateGroup LastApplied()
        {
            return position > 0 && position == groups.Count ? groups[position - 1] : null;
        }

        private void DropRedo()
        {
            for (int i = groups.Count - 1; i >= position; i--)
            {
                ReleaseGroup(groups[i]);
                groups.RemoveAt(i);
            }
        }

        private void Trim()
        {
            int heavyLimit = maxActionsOverride > 0
                ? maxActionsOverride
                : Utils.SingletonScriptableObject<StatesSettings>.Instance.UndoRedoMaxActionsCount;
            int totalLimit = lightActionsOverride > heavyLimit ? lightActionsOverride : heavyLimit;
            while (position > 0 && (position > totalLimit || HeavyGroupCount(position) > heavyLimit))
            {
                EvictOldest();
            }
        }

        private void EvictOldest()
        {
            StateGroup group = groups[0];
            groups.RemoveAt(0);
            position--;
            if (MinUndoStatesCount > 0)
            {
                MinUndoStatesCount--;
            }
            if (openGroup == group)
            {
                openGroup = null;
            }
            for (int i = 0; i < group.Records.Count; i++)
            {
                StateRecord record = group.Records[i];
                if (record.Snapshot != null)
                {
                    if (evictedBases.TryGetValue(record.Layer, out RenderTexture old))
                    {
                        SnapshotTracker.Release(old);
                    }
                    evictedBases[record.Layer] = record.Snapshot;
                    record.Snapshot = null;
                }
                else if (record.Region != null && record.Layer != null && record.Layer.RenderTexture != null
                    && evictedBases.TryGetValue(record.Layer, out RenderTexture baseTexture))
                {
                    record.Region.ApplyAfterTo(baseTexture);
                }
            }
            ReleaseGroup(group);
        }

        private bool HasSnapshot(ILayer layer)
        {
            for (int g = 0; g < groups.Count; g++)
            {
                foreach (StateRecord record in groups[g].Records)
                {
                    if (record.Layer == layer && record.Snapshot != null)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private void RestoreLayerBefore(ILayer layer, int groupIndex, int recordIndex)
        {
            if (layer == null || layer.RenderTexture == null)
            {
                return;
            }
            var regions = new List<RegionChangeRecord>();
            RenderTexture source = null;
            for (int g = groupIndex; g >= 0 && source == null; g--)
            {
                List<StateRecord> records = groups[g].Records;
                int start = g == groupIndex ? recordIndex - 1 : records.Count - 1;
                for (int r = start; r >= 0; r--)
                {
                    if (records[r].Layer != layer)
                    {
                        continue;
                    }
                    if (records[r].Snapshot != null)
                    {
                        source = records[r].Snapshot;
                        break;
                    }
                    if (records[r].Region != null)
                    {
                        regions.Add(records[r].Region);
                    }
                }
            }
            if (source == null)
            {
                evictedBases.TryGetValue(layer, out source);
            }
            if (source == null)
            {
                return;
            }
            CopyInto(source, layer.RenderTexture);
            for (int i = regions.Count - 1; i >= 0; i--)
            {
                regions[i].ApplyAfterTo(layer.RenderTexture);
            }
        }

        private static void CopyInto(RenderTexture source, RenderTexture destination)
        {
            if (source != null && destination != null && source.width == destination.width && source.height == destination.height)
            {
                Graphics.CopyTexture(source, destination);
            }
        }

        private static void ReleaseGroup(StateGroup group)
        {
            for (int i = 0; i < group.Records.Count; i++)
            {
                StateRecord record = group.Records[i];
                if (record.Snapshot != null)
                {
                    SnapshotTracker.Release(record.Snapshot);
                    record.Snapshot = null;
                }
                if (record.Region != null && !record.Region.IsDisposed)
                {
                    record.Region.DisposeRecord();
                }
                record.ReleaseAction?.Invoke();
            }
            group.Records.Clear();
        }

        private class StateGroup
        {
            public readonly List<StateRecord> Records = new List<StateRecord>();

            public bool Heavy
            {
                get
                {
                    for (int i = 0; i < Records.Count; i++)
                    {
                        if (Records[i].Snapshot != null)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
        }

        private class StateRecord
        {
            public ILayer Layer;
            public RenderTexture Snapshot;
            public RegionChangeRecord Region;
            public Action UndoAction;
            public Action RedoAction;
            public Action ReleaseAction;
        }
    }
}

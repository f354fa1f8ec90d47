// Stand-in for XDPaint.States.RegionChangeRecord (the product's region undo record inside the XDPaint package): a record that undoes and redoes part of a layer itself.
using System;
using UnityEngine;

namespace XDPaint.States
{
    public abstract class RegionChangeRecord
    {
        public Action OnAction;

        public abstract object ChangedEntity { get; }
        public abstract bool IsDisposed { get; }

        public abstract void Undo();
        public abstract void Redo();
        public abstract bool ApplyAfterTo(RenderTexture destination);
        public abstract void DisposeRecord();
    }
}

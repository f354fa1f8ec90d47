// Stand-in for XDPaint.Core.PaintObject.Base.BasePaintObject (XDPaint package, not available here): keeps the stroke's state; drawing into the layer is GPU work and draws nothing.
using System;
using System.Collections.Generic;
using UnityEngine;
using XDPaint.Controllers.InputData;
using XDPaint.Tools.Raycast.Data;

namespace XDPaint.Core.PaintObject
{
    public class BasePaintObject
    {
        private readonly PaintManager owner;

        public event Action<BasePaintObject> OnPaintFinished;

        public bool IsPainting { get; private set; }
        public bool IsPainted { get; private set; }
        public Vector2? PreviousPaintPosition { get; private set; }
        public int PointsDrawn { get; private set; }

        public BasePaintObject(PaintManager owner)
        {
            this.owner = owner;
        }

        public void DrawPoint(InputData inputData, RaycastData raycastData, IList<RaycastData> lineData = null)
        {
            if (owner == null || !owner.Initialized || raycastData == null)
            {
                return;
            }
            IsPainting = true;
            IsPainted = true;
            PointsDrawn++;
            Vector2 uv = raycastData.UVHit;
            Texture target = owner.LayersController.ActiveLayer != null ? owner.LayersController.ActiveLayer.RenderTexture : null;
            PreviousPaintPosition = target != null ? new Vector2(uv.x * target.width, uv.y * target.height) : uv;
        }

        public void FinishPainting(int fingerId = 0, bool forceFinish = false)
        {
            bool wasPainting = IsPainting;
            IsPainting = false;
            PreviousPaintPosition = null;
            if ((wasPainting || forceFinish) && OnPaintFinished != null)
            {
                OnPaintFinished(this);
            }
        }
    }
}

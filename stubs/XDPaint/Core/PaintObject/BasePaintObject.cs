// Stand-in for XDPaint.Core.PaintObject.Base.BasePaintObject (XDPaint package, not available here): keeps whether a stroke is open; drawing into the layer is GPU work and draws nothing.
using System.Collections.Generic;
using XDPaint.Controllers.InputData;
using XDPaint.Tools.Raycast.Data;

namespace XDPaint.Core.PaintObject
{
    public class BasePaintObject
    {
        private readonly PaintManager owner;

        public bool IsPainting { get; private set; }

        public BasePaintObject(PaintManager owner)
        {
            this.owner = owner;
        }

        public void DrawPoint(InputData inputData, RaycastData raycastData, IList<RaycastData> lineData = null)
        {
            if (owner != null && owner.Initialized && raycastData != null)
            {
                IsPainting = true;
            }
        }

        public void FinishPainting(int fingerId = 0, bool forceFinish = false)
        {
            IsPainting = false;
        }
    }
}

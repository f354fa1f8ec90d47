// Stand-in for XDPaint.Tools.ToolsManager (XDPaint package, not available here).
using System.Collections.Generic;
using XDPaint.Core;
using XDPaint.Tools.Image;
using XDPaint.Tools.Image.Base;

namespace XDPaint.Tools
{
    public class ToolsManager
    {
        private readonly Dictionary<PaintTool, IPaintTool> tools = new Dictionary<PaintTool, IPaintTool>();

        public IPaintTool CurrentTool { get; private set; }

        public ToolsManager(PaintTool initial)
        {
            SetTool(initial);
        }

        public IPaintTool GetTool(PaintTool type)
        {
            if (type == PaintTool.None)
            {
                return null;
            }
            if (!tools.TryGetValue(type, out IPaintTool tool))
            {
                tool = type == PaintTool.Brush ? new BrushTool() : new PaintToolBase(type);
                tools[type] = tool;
            }
            return tool;
        }

        public void SetTool(PaintTool type)
        {
            CurrentTool = GetTool(type);
        }
    }
}

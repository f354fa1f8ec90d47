// Stand-in for PaintCore.CwPaintableTexture (Paint in 3D package, not available here): keeps its settings, its texture and the queued dabs; drawing dabs is GPU work and draws nothing here.
using System.Collections.Generic;
using UnityEngine;

namespace PaintCore
{
    public class CwPaintableTexture : MonoBehaviour
    {
        public enum UndoRedoType
        {
            None,
            FullTextureCopy,
            LocalCommandCopy
        }

        public enum ExistingType
        {
            Ignore,
            Use,
            UseAndKeep
        }

        public enum MipType
        {
            Auto,
            ForceOn,
            ForceOff
        }

        public enum FilterType
        {
            Auto,
            Point,
            Bilinear,
            Trilinear
        }

        private readonly List<CwCommandDecal> commands = new List<CwCommandDecal>();

        public CwSlot Slot { get; set; }
        public bool IsDummy { get; set; }
        public UndoRedoType UndoRedo { get; set; }
        public ExistingType Existing { get; set; }
        public Texture Texture { get; set; }
        public Color Color { get; set; } = Color.white;
        public int Width { get; set; } = 512;
        public int Height { get; set; } = 512;
        public RenderTextureFormat Format { get; set; } = RenderTextureFormat.ARGB32;
        public MipType MipMaps { get; set; }
        public FilterType Filter { get; set; }
        public bool Activated { get; private set; }
        public RenderTexture Current { get; private set; }

        public void Activate()
        {
            if (Activated)
            {
                return;
            }
            RenderTexture rt = new RenderTexture(Width, Height, 0, Format);
            rt.useMipMap = MipMaps == MipType.ForceOn;
            rt.filterMode = Filter == FilterType.Point ? FilterMode.Point : (Filter == FilterType.Trilinear ? FilterMode.Trilinear : FilterMode.Bilinear);
            rt.Create();
            if (Existing != ExistingType.Ignore && Texture != null)
            {
                Graphics.Blit(Texture, rt);
            }
            else
            {
                RenderTexture prior = RenderTexture.active;
                RenderTexture.active = rt;
                GL.Clear(false, true, Color);
                RenderTexture.active = prior;
            }
            Current = rt;
            Activated = true;
        }

        public void Deactivate()
        {
            if (!Activated)
            {
                return;
            }
            commands.Clear();
            if (Current != null)
            {
                Current.Release();
                Destroy(Current);
            }
            Current = null;
            Activated = false;
        }

        internal void AddCommand(CwCommandDecal command)
        {
            commands.Add(command);
        }

        public void ExecuteCommands(bool sendNotifications, bool doSort)
        {
            commands.Clear();
        }

        protected virtual void OnDestroy()
        {
            Deactivate();
        }
    }
}

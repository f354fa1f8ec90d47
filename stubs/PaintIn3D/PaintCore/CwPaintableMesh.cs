// Stand-in for PaintCore.CwPaintableMesh (Paint in 3D package, not available here): the paintable model that holds its registered textures.
using System.Collections.Generic;
using UnityEngine;

namespace PaintCore
{
    public class CwPaintableMesh : MonoBehaviour
    {
        public enum ActivationType
        {
            Awake,
            OnEnable,
            Start,
            OnFirstUse
        }

        public enum MaterialApplicationType
        {
            None,
            Cloner,
            ClonerAndTextures
        }

        private readonly List<CwPaintableTexture> paintableTextures = new List<CwPaintableTexture>();

        public ActivationType Activation { get; set; } = ActivationType.Start;
        public MaterialApplicationType MaterialApplication { get; set; } = MaterialApplicationType.ClonerAndTextures;
        public bool IsActivated { get; private set; }

        public void Register(CwPaintableTexture paintableTexture)
        {
            if (paintableTexture != null && !paintableTextures.Contains(paintableTexture))
            {
                paintableTextures.Add(paintableTexture);
            }
        }

        public void Activate()
        {
            if (IsActivated)
            {
                return;
            }
            IsActivated = true;
            foreach (CwPaintableTexture t in paintableTextures)
            {
                if (t != null)
                {
                    t.Activate();
                }
            }
        }

        public void Deactivate()
        {
            if (!IsActivated)
            {
                return;
            }
            IsActivated = false;
            foreach (CwPaintableTexture t in paintableTextures)
            {
                if (t != null)
                {
                    t.Deactivate();
                }
            }
        }

        private void Awake()
        {
            if (Activation == ActivationType.Awake)
            {
                Activate();
            }
        }

        private void OnEnable()
        {
            if (Activation == ActivationType.OnEnable)
            {
                Activate();
            }
        }

        private void Start()
        {
            if (Activation == ActivationType.Start)
            {
                Activate();
            }
        }
    }
}

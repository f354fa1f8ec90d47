// Stand-in for Unity.Cinemachine.CinemachineCamera (Cinemachine package, not available here): keeps its priority; enabled cameras are known to the brain.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Cinemachine
{
    public class CinemachineCamera : MonoBehaviour, ICinemachineCamera
    {
        internal static readonly List<CinemachineCamera> live = new List<CinemachineCamera>();
        static int activationCounter;
        internal int activationOrder;

        public int Priority;

        void OnEnable()
        {
            activationOrder = ++activationCounter;
            if (!live.Contains(this))
            {
                live.Add(this);
            }
        }

        void OnDisable()
        {
            live.Remove(this);
        }
    }
}

// Stand-in for UnityEngine.AsyncOperation (Unity engine, not available here).
using System;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> completedHandlers;
        bool completedRaised;

        public bool isDone
        {
            get
            {
                if (!IsFinished())
                {
                    return false;
                }
                RaiseCompleted();
                return true;
            }
        }

        public virtual float progress => IsFinished() ? 1f : 0f;
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone)
                {
                    value?.Invoke(this);
                }
                else
                {
                    completedHandlers += value;
                }
            }
            remove
            {
                completedHandlers -= value;
            }
        }

        internal virtual bool IsFinished()
        {
            return true;
        }

        void RaiseCompleted()
        {
            Action<AsyncOperation> handlers;
            lock (this)
            {
                if (completedRaised)
                {
                    return;
                }
                completedRaised = true;
                handlers = completedHandlers;
                completedHandlers = null;
            }
            handlers?.Invoke(this);
        }
    }
}

// Stand-in for UnityEngine.AsyncOperation (Unity engine, not available here).
using System;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        bool done;
        Action<AsyncOperation> completedHandlers;

        public bool isDone
        {
            get { return done; }
        }

        public float progress { get; internal set; }

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (done)
                {
                    value(this);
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

        // An operation that has already finished (work the stand-in does at once).
        internal static AsyncOperation Finished()
        {
            AsyncOperation op = new AsyncOperation();
            op.Complete();
            return op;
        }

        // Marks the operation finished and runs the completed handlers.
        internal void Complete()
        {
            if (done)
            {
                return;
            }
            done = true;
            progress = 1f;
            Action<AsyncOperation> h = completedHandlers;
            completedHandlers = null;
            if (h != null)
            {
                h(this);
            }
        }
    }
}

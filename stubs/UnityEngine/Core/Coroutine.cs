// Stand-in for UnityEngine.Coroutine (Unity engine, not available here): a running coroutine, stepped by the player loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Runs one routine as a stack of iterators. A yielded IEnumerator is pushed and stepped within
    /// the same call. Other yields set the wait that Ready checks: WaitForEndOfFrame resumes only
    /// in the end-of-frame phase, and every other wait resumes only outside it. A yielded Coroutine
    /// or AsyncOperation that is already finished causes no wait. An exception is logged and stops
    /// the routine.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait
        {
            NextFrame,
            Seconds,
            EndOfFrame,
            Other,
            Operation
        }

        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool finished;
        internal Wait wait;
        internal float resumeAt;
        internal Coroutine waitingOn;
        internal AsyncOperation operation;
        internal int lastStep = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
            stack.Push(routine);
        }

        internal void Stop()
        {
            finished = true;
            stack.Clear();
        }

        // True when the coroutine may run in the given phase of the frame.
        internal bool Ready(bool endOfFrame)
        {
            if (finished)
            {
                return false;
            }
            switch (wait)
            {
                case Wait.EndOfFrame:
                    return endOfFrame;
                case Wait.Seconds:
                    return !endOfFrame && Time.time >= resumeAt;
                case Wait.Other:
                    return !endOfFrame && waitingOn.finished;
                case Wait.Operation:
                    return !endOfFrame && operation.isDone;
                default:
                    return !endOfFrame;
            }
        }

        // Runs the coroutine until its next yield.
        internal void Step()
        {
            lastStep = Time.frameCount;
            while (!finished)
            {
                IEnumerator top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, owner);
                    Stop();
                    return;
                }
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0)
                    {
                        finished = true;
                        return;
                    }
                    continue;
                }
                object value = top.Current;
                if (value == null)
                {
                    wait = Wait.NextFrame;
                    return;
                }
                if (value is WaitForSeconds ws)
                {
                    wait = Wait.Seconds;
                    resumeAt = Time.time + ws.seconds;
                    return;
                }
                if (value is WaitForEndOfFrame)
                {
                    wait = Wait.EndOfFrame;
                    return;
                }
                if (value is Coroutine other)
                {
                    if (other.finished)
                    {
                        continue;
                    }
                    wait = Wait.Other;
                    waitingOn = other;
                    return;
                }
                if (value is AsyncOperation op)
                {
                    if (op.isDone)
                    {
                        continue;
                    }
                    wait = Wait.Operation;
                    operation = op;
                    return;
                }
                if (value is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                wait = Wait.NextFrame;
                return;
            }
        }
    }
}

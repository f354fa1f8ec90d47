// Stand-in for UnityEngine.UIElements IVisualElementScheduler, IVisualElementScheduledItem and TimerState (Unity UI Toolkit, not available here): items run from the player loop while their element is in a panel.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine.UIElements
{
    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    /// <summary>
    /// Unity's IVisualElementScheduledItem also has Until and ForDuration, but this stub has
    /// neither. An item here stops only through Pause, or after a single run when Every was never
    /// called.
    /// </summary>
    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
    }

    public struct TimerState
    {
        public long start { get; set; }
        public long now { get; set; }
        public long deltaTime => now - start;
    }

    internal sealed class Scheduler : IVisualElementScheduler
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static readonly List<Item> items = new List<Item>();
        private readonly VisualElement owner;

        internal Scheduler(VisualElement owner)
        {
            this.owner = owner;
        }

        internal static long Now => clock.ElapsedMilliseconds;

        public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent)
        {
            var item = new Item(owner, timerUpdateEvent);
            item.Resume();
            return item;
        }

        public IVisualElementScheduledItem Execute(Action updateEvent)
        {
            return Execute(updateEvent == null ? (Action<TimerState>)null : _ => updateEvent());
        }

        internal static void RunDue()
        {
            long now = Now;
            foreach (Item item in items.ToArray())
            {
                if (item.isActive && item.element.panel != null && now >= item.due)
                {
                    item.Run(now);
                }
            }
        }

        private sealed class Item : IVisualElementScheduledItem
        {
            private readonly Action<TimerState> action;
            private long delay;
            private long interval;
            private bool repeat;
            private long startedAt;
            private long lastRun = -1;

            public Item(VisualElement element, Action<TimerState> action)
            {
                this.element = element;
                this.action = action;
            }

            public VisualElement element { get; }
            public bool isActive { get; private set; }
            internal long due { get; private set; }

            public void Resume()
            {
                if (!isActive)
                {
                    isActive = true;
                    startedAt = Now;
                    due = startedAt + delay;
                    items.Add(this);
                }
            }

            public void Pause()
            {
                if (isActive)
                {
                    isActive = false;
                    items.Remove(this);
                }
            }

            public void ExecuteLater(long delayMs)
            {
                delay = delayMs;
                if (isActive)
                {
                    due = Now + delayMs;
                }
                else
                {
                    Resume();
                }
            }

            public IVisualElementScheduledItem StartingIn(long delayMs)
            {
                delay = delayMs;
                due = startedAt + delayMs;
                return this;
            }

            public IVisualElementScheduledItem Every(long intervalMs)
            {
                interval = Math.Max(0, intervalMs);
                repeat = true;
                return this;
            }

            internal void Run(long now)
            {
                var state = new TimerState { start = lastRun < 0 ? startedAt : lastRun, now = now };
                lastRun = now;
                if (!repeat)
                {
                    Pause();
                }
                else
                {
                    due = now + interval;
                }
                if (action != null)
                {
                    Panel.Guard(() => action(state));
                }
            }
        }
    }
}

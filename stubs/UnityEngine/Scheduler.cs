// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), written for this project so the mod
// can build and run here without Unity. It is not part of the mod. The element scheduler, run
// by EngineLoop.Step on simulated time.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IVisualElementScheduledItem
    {
        /// <summary>The first run waits this many milliseconds of simulated time.</summary>
        IVisualElementScheduledItem StartingIn(long delayMs);

        /// <summary>After the first run, it runs again every this many milliseconds.</summary>
        IVisualElementScheduledItem Every(long intervalMs);

        /// <summary>It never runs again.</summary>
        void Pause();
    }

    /// <summary>An element's <c>schedule</c>.</summary>
    public sealed class VisualElementScheduler
    {
        private readonly VisualElement m_owner;

        internal VisualElementScheduler(VisualElement owner)
        {
            m_owner = owner;
        }

        /// <summary>Runs the action once on a later frame (see the item for delay and repeats).</summary>
        public IVisualElementScheduledItem Execute(Action action)
        {
            var item = new ScheduledItem(m_owner, action, Time.frameCount, EngineLoop.Clock);
            Scheduler.Add(item);
            return item;
        }
    }

    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        // Float time steps (0.7f is a shade under 0.7) must not make a due item miss its frame.
        private const double Tolerance = 1e-6;

        private readonly VisualElement m_element;
        private readonly Action m_action;
        private long m_delayMs;
        private long m_intervalMs;
        private bool m_repeats;
        private bool m_hasRun;
        private int m_lastFrame;
        private double m_lastTime;

        internal ScheduledItem(VisualElement element, Action action, int frame, double time)
        {
            m_element = element;
            m_action = action;
            m_lastFrame = frame;
            m_lastTime = time;
        }

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            m_delayMs = delayMs;
            return this;
        }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            m_intervalMs = intervalMs;
            m_repeats = true;
            return this;
        }

        public void Pause()
        {
            Scheduler.Remove(this);
        }

        internal bool Repeats => m_repeats;

        /// <summary>Due: a later frame than its last run (or its scheduling) and its wait is over.</summary>
        internal bool IsDue(int frame, double time)
        {
            long waitMs = m_hasRun ? m_intervalMs : m_delayMs;
            return frame > m_lastFrame && time + Tolerance >= m_lastTime + (waitMs / 1000.0);
        }

        internal bool InPanel => m_element.panel != null;

        internal void Run(int frame, double time)
        {
            m_hasRun = true;
            m_lastFrame = frame;
            m_lastTime = time;
            m_action?.Invoke();
        }
    }

    /// <summary>All pending items, in the order they were scheduled.</summary>
    internal static class Scheduler
    {
        private static readonly List<ScheduledItem> s_items = new List<ScheduledItem>();

        internal static void Add(ScheduledItem item) => s_items.Add(item);

        internal static void Remove(ScheduledItem item) => s_items.Remove(item);

        internal static void Clear() => s_items.Clear();

        /// <summary>Items scheduled while this runs wait for a later frame.</summary>
        internal static void RunDue(int frame, double time)
        {
            foreach (ScheduledItem item in s_items.ToArray())
            {
                // An action may have paused this item already (its own, or another's). Items of
                // elements outside a panel wait until their element is in one.
                if (!s_items.Contains(item) || !item.InPanel || !item.IsDue(frame, time))
                {
                    continue;
                }
                if (!item.Repeats)
                {
                    s_items.Remove(item);
                }
                item.Run(frame, time);
            }
        }
    }
}

// Stand-in for UI Toolkit's element scheduler (schedule.Execute and its scheduled items) and the
// experimental style animation, written from the TalleNo client's callers. Items run in the frame
// loop (Host.cs) on the loop's clock in milliseconds, and only while their element is in a panel.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>Passed to Execute(Action&lt;TimerState&gt;) callbacks; none of them reads it.</summary>
    public struct TimerState { }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
    }

    /// <summary>Runs once after its delay, unless Every or Until make it repeat; as Unity's.</summary>
    sealed class ScheduledItem : IVisualElementScheduledItem
    {
        readonly Action<TimerState> action;
        Func<bool> stopCondition;
        bool once = true, inLoop;
        internal long startMs, delayMs, intervalMs;

        internal ScheduledItem(VisualElement element, Action<TimerState> action)
        {
            this.element = element;
            this.action = action;
            Resume();
        }

        internal VisualElement element { get; }
        internal bool isActive { get; set; }

        internal void Resume()
        {
            isActive = true;
            startMs = Loop.NowMs;
            if (!element.items.Contains(this)) element.items.Add(this);
            if (element.panel != null) Schedule();
        }

        public void Pause()
        {
            isActive = false;
            element.items.Remove(this);
        }

        public void ExecuteLater(long delayMs)
        {
            if (!isActive) Resume();
            this.delayMs = delayMs;
            startMs = Loop.NowMs;
        }

        public IVisualElementScheduledItem StartingIn(long delayMs) { this.delayMs = delayMs; return this; }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            this.intervalMs = intervalMs;
            once = false;
            return this;
        }

        public IVisualElementScheduledItem Until(Func<bool> stopCondition)
        {
            this.stopCondition = stopCondition;
            once = false;
            return this;
        }

        /// <summary>Puts the item in the loop's list (the element has just joined a panel).</summary>
        internal void Schedule()
        {
            if (inLoop) return;
            inLoop = true;
            startMs = Loop.NowMs;
            Loop.scheduled.Add(this);
        }

        internal void LeftLoop() { inLoop = false; }

        internal bool ShouldStop() => stopCondition != null && stopCondition();

        internal void Run(long now)
        {
            startMs = now;
            delayMs = intervalMs;
            if (once) isActive = false;
            try { action?.Invoke(default); }
            catch (Exception e) { Loop.LogException(e); }
            if (!isActive) element.items.Remove(this);
        }
    }
}

namespace UnityEngine.UIElements.Experimental
{
    public struct StyleValues
    {
        public float opacity { get; set; }
    }

    public interface ITransitionAnimations
    {
        ValueAnimation<StyleValues> Start(StyleValues from, StyleValues to, int durationMs);
    }

    public sealed class ValueAnimation<T> { }

    /// <summary>Moves the element's inline opacity from `from` to `to` linearly over the duration, on the loop's clock.</summary>
    sealed class Animations : IExperimentalFeatures, ITransitionAnimations
    {
        readonly VisualElement owner;

        internal Animations(VisualElement owner) { this.owner = owner; }

        public ITransitionAnimations animation => this;

        public ValueAnimation<StyleValues> Start(StyleValues from, StyleValues to, int durationMs)
        {
            var anim = new ValueAnimation<StyleValues>();
            long t0 = Loop.NowMs;
            owner.style.opacity = from.opacity;
            IVisualElementScheduledItem job = null;
            job = owner.schedule.Execute(() =>
            {
                float k = durationMs <= 0 ? 1f : Mathf.Clamp01((Loop.NowMs - t0) / (float)durationMs);
                owner.style.opacity = Mathf.Lerp(from.opacity, to.opacity, k);
                if (k >= 1f) job.Pause();
            }).Every(0);
            return anim;
        }
    }
}

namespace UnityEngine.UIElements
{
    public interface IExperimentalFeatures
    {
        Experimental.ITransitionAnimations animation { get; }
    }
}

// Stand-in for UI Toolkit's controls (TextElement, Label, Button with its Clickable, BaseField and
// TextField, ScrollView with its Scrollers), written from the TalleNo client's callers.
using System;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
        public bool enableRichText { get; set; } = true;
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty) { }
        public Label(string text) { this.text = text; }
    }

    /// <summary>Turns presses on its target into `clicked`: once per ClickEvent or NavigationSubmitEvent;
    /// with a delay and interval, on PointerDown and then repeatedly until PointerUp, as Unity's.</summary>
    public class Clickable
    {
        readonly long delay, interval;
        VisualElement target;
        IVisualElementScheduledItem repeater;
        bool firedOnDown;

        public Clickable(Action handler) { clicked += handler; }
        public Clickable(Action handler, long delay, long interval) : this(handler)
        {
            this.delay = delay;
            this.interval = interval;
        }

        internal event Action clicked;

        bool Repeats => delay > 0 || interval > 0;

        internal void Attach(VisualElement t)
        {
            target = t;
            t.RegisterCallback<ClickEvent>(OnClick);
            t.RegisterCallback<NavigationSubmitEvent>(OnSubmit);
            t.RegisterCallback<PointerDownEvent>(OnDown);
            t.RegisterCallback<PointerUpEvent>(OnUp);
        }

        internal void Detach()
        {
            if (target == null) return;
            target.UnregisterCallback<ClickEvent>(OnClick);
            target.UnregisterCallback<NavigationSubmitEvent>(OnSubmit);
            target.UnregisterCallback<PointerDownEvent>(OnDown);
            target.UnregisterCallback<PointerUpEvent>(OnUp);
            repeater?.Pause();
            target = null;
        }

        void OnClick(ClickEvent e)
        {
            if (firedOnDown) { firedOnDown = false; return; }
            clicked?.Invoke();
        }

        void OnSubmit(NavigationSubmitEvent e) { clicked?.Invoke(); }

        void OnDown(PointerDownEvent e)
        {
            if (!Repeats || e.button != 0) return;
            firedOnDown = true;
            clicked?.Invoke();
            repeater?.Pause();
            repeater = target.schedule.Execute(() => clicked?.Invoke()).Every(interval).StartingIn(delay);
        }

        void OnUp(PointerUpEvent e) { repeater?.Pause(); }
    }

    public class Button : TextElement
    {
        Clickable clickableValue;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            focusable = true;
            clickable = new Clickable(clickEvent);
        }

        public Clickable clickable
        {
            get => clickableValue;
            set
            {
                clickableValue?.Detach();
                clickableValue = value;
                value?.Attach(this);
            }
        }

        public event Action clicked
        {
            add { if (clickableValue == null) clickable = new Clickable(value); else clickableValue.clicked += value; }
            remove { if (clickableValue != null) clickableValue.clicked -= value; }
        }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    /// <summary>Setting value sends a ChangeEvent to the field when it changes (and the field is in a panel).</summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType rawValue;

        public virtual TValueType value
        {
            get => rawValue;
            set
            {
                if (Equals(rawValue, value)) return;
                var previous = rawValue;
                SetValueWithoutNotify(value);
                if (Equals(previous, rawValue)) return;
                using (var e = ChangeEvent<TValueType>.GetPooled(previous, rawValue))
                {
                    e.target = this;
                    SendEvent(e);
                }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) { rawValue = newValue; }
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
    }

    public class TextField : BaseField<string>, ITextEdition
    {
        int cursor, select;

        public TextField()
        {
            focusable = true;
            SetValueWithoutNotify("");
        }

        /// <summary>-1: no limit. A longer value is cut to it, as typed text is.</summary>
        public int maxLength { get; set; } = -1;
        public bool multiline { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; } = ScrollerVisibility.Hidden;
        public ITextEdition textEdition => this;
        string ITextEdition.placeholder { get; set; }

        public override void SetValueWithoutNotify(string newValue)
        {
            newValue ??= "";
            if (maxLength >= 0 && newValue.Length > maxLength) newValue = newValue.Substring(0, maxLength);
            if (!multiline) newValue = newValue.Replace("\n", "");
            base.SetValueWithoutNotify(newValue);
            cursor = Math.Min(cursor, newValue.Length);
            select = Math.Min(select, newValue.Length);
        }

        public void SelectRange(int cursorIndex, int selectionIndex)
        {
            int n = value.Length;
            cursor = Mathf.Clamp(cursorIndex, 0, n);
            select = Mathf.Clamp(selectionIndex, 0, n);
        }
    }

    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    public class Scroller : VisualElement
    {
        readonly ScrollView owner;
        readonly bool vertical;
        float current;

        internal Scroller(ScrollView owner, bool vertical) { this.owner = owner; this.vertical = vertical; }

        /// <summary>How far the content can scroll: content size less the viewport size.</summary>
        public float highValue => owner.Range(vertical);

        public float value
        {
            get => current;
            set
            {
                float v = Mathf.Clamp(value, 0f, highValue);
                if (v == current) return;
                current = v;
                valueChanged?.Invoke(v);
            }
        }

        public event Action<float> valueChanged;
    }

    /// <summary>ScrollView &gt; contentViewport &gt; contentContainer; Add goes to the content container.</summary>
    public class ScrollView : VisualElement
    {
        readonly VisualElement content;
        readonly Scroller horizontalScroller;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList("unity-scroll-view");
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            content = new VisualElement { name = "unity-content-container" };
            contentViewport.hierarchy.Add(content);
            hierarchy.Add(contentViewport);
            horizontalScroller = new Scroller(this, false);
            verticalScroller = new Scroller(this, true);
            hierarchy.Add(horizontalScroller);
            hierarchy.Add(verticalScroller);
        }

        public override VisualElement contentContainer => content;
        public VisualElement contentViewport { get; }
        public Scroller verticalScroller { get; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public float mouseWheelScrollSize { get; set; } = 18f;

        internal float Range(bool vertical)
        {
            var c = content.layout;
            var v = contentViewport.layout;
            return Math.Max(0f, vertical ? c.height - v.height : c.width - v.width);
        }

        /// <summary>Clamped to the scrollable range, as the scrollers clamp it.</summary>
        public Vector2 scrollOffset
        {
            get => new Vector2(horizontalScroller.value, verticalScroller.value);
            set
            {
                horizontalScroller.value = value.x;
                verticalScroller.value = value.y;
            }
        }

        /// <summary>Scrolls the least that brings the child into the viewport.</summary>
        public void ScrollTo(VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (!content.Contains(child)) throw new ArgumentException("Cannot scroll to a VisualElement that's not a child of the ScrollView content-container.");
            float top = child.worldBound.y - content.worldBound.y;
            float bottom = top + child.layout.height, view = contentViewport.layout.height, off = scrollOffset.y;
            if (top < off) off = top;
            else if (bottom > off + view) off = bottom - view;
            // Only the vertical offset moves here, and the horizontal offset is kept as it was.
            // Unity's ScrollTo also scrolls horizontally to bring the child into view when the
            // content scrolls that way.
            scrollOffset = new Vector2(scrollOffset.x, off);
        }
    }
}

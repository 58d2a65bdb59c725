// Stand-in for UI Toolkit's element tree (VisualElement, its hierarchy, class list, panel, layout
// rects, focus, queries), written from the TalleNo client's callers. There is no layout engine:
// `layout` follows a few plain rules from the inline styles (see Width/Height/Position); a panel's
// root has the panel's size.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Models a tree of UI elements: the nested Hierarchy struct keeps the child lists and parent
    /// links and pushes panel attachment down a subtree through SetPanel, which also feeds the
    /// frame loop's dirty and geometry-watcher sets. The public add, insert and remove methods
    /// forward to contentContainer when it is another element. Sizes and positions are worked out
    /// again from inline styles on each read, recursing through parents and earlier siblings.
    /// Queries walk the tree depth first from the root they start at.
    /// </summary>
    public enum PickingMode { Position, Ignore }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
    }

    public class FocusController
    {
        internal FocusController() { }

        public Focusable focusedElement { get; internal set; }
    }

    /// <summary>The panel of one UIDocument; its visualTree is the document's root.</summary>
    sealed class Panel : IPanel
    {
        internal readonly UIDocument document;

        internal Panel(UIDocument document, VisualElement root)
        {
            this.document = document;
            visualTree = root;
            focusController = new FocusController();
        }

        public VisualElement visualTree { get; }
        public FocusController focusController { get; }

        /// <summary>Scale from screen pixels to panel units, as PanelSettings asks.</summary>
        internal float Scale
        {
            get
            {
                var ps = document.panelSettings;
                if (ps == null) return 1f;
                // Only ScaleWithScreenSize is worked out from the screen. Any other mode,
                // ConstantPhysicalSize included, just returns the scale setting, where Unity
                // derives that mode from screen DPI. The screenMatchMode setting is ignored, so
                // Expand and Shrink behave like MatchWidthOrHeight here.
                if (ps.scaleMode != PanelScaleMode.ScaleWithScreenSize) return ps.scale > 0f ? ps.scale : 1f;
                var rr = ps.referenceResolution;
                if (rr.x <= 0 || rr.y <= 0) return 1f;
                double lw = Math.Log2((double)Screen.width / rr.x), lh = Math.Log2((double)Screen.height / rr.y);
                return (float)Math.Pow(2, lw + (lh - lw) * Mathf.Clamp01(ps.match));
            }
        }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        internal bool focusable;

        /// <summary>
        /// Only sets focusedElement. Unlike Unity, no FocusOut, Blur, FocusIn or Focus events are
        /// sent, and the element that had focus is not notified.
        /// </summary>
        public void Focus()
        {
            if (this is VisualElement ve && ve.panel != null && focusable)
                ve.panel.focusController.focusedElement = this;
        }

        /// <summary>
        /// Clears focusedElement without sending the BlurEvent and FocusOutEvent that Unity's Blur
        /// dispatches.
        /// </summary>
        public void Blur()
        {
            if (this is VisualElement ve && ve.panel != null && ve.panel.focusController.focusedElement == this)
                ve.panel.focusController.focusedElement = null;
        }
    }

    public class VisualElement : Focusable
    {
        readonly List<VisualElement> children = new List<VisualElement>();
        readonly List<string> classes = new List<string>();
        VisualElement hierarchyParent, logicalParent;
        Panel elementPanel;
        InlineStyle inlineStyle;
        bool enabled = true;
        internal readonly List<ScheduledItem> items = new List<ScheduledItem>();
        internal bool geometrySent, rootOfPanel;
        internal Rect lastLayout;
        VisualElementStyleSheetSet sheets;

        public VisualElement() { }

        public string name { get; set; }
        public object userData { get; set; }
        public PickingMode pickingMode { get; set; }

        public IStyle style => inlineStyle ??= new InlineStyle(this);
        /// <summary>
        /// Returns the very same object as style. In Unity, resolvedStyle is a separate read-only
        /// view of the values after style sheets and layout have been resolved.
        /// </summary>
        public IResolvedStyle resolvedStyle => inlineStyle ??= new InlineStyle(this);

        public bool enabledSelf => enabled;

        /// <summary>
        /// Internal here, while Unity exposes enabledInHierarchy publicly.
        /// </summary>
        internal bool enabledInHierarchy
        {
            get
            {
                for (var e = this; e != null; e = e.hierarchyParent) if (!e.enabled) return false;
                return true;
            }
        }

        /// <summary>Disabled elements carry the "unity-disabled" class and take no input events, as in Unity.</summary>
        public void SetEnabled(bool value)
        {
            enabled = value;
            EnableInClassList("unity-disabled", !value);
        }

        // ── hierarchy ──

        public VisualElement parent => logicalParent;
        public IPanel panel => elementPanel;
        public virtual VisualElement contentContainer => this;
        public Hierarchy hierarchy => new Hierarchy(this);

        public struct Hierarchy
        {
            readonly VisualElement owner;

            internal Hierarchy(VisualElement owner) { this.owner = owner; }

            internal int childCount => owner.children.Count;
            internal VisualElement this[int key] => owner.children[key];

            public void Add(VisualElement child) { Insert(owner.children.Count, child); }

            internal void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child == owner) throw new ArgumentException("Cannot insert element as its own child");
                if (child.hierarchyParent == owner)
                {
                    int at = owner.children.IndexOf(child);
                    owner.children.RemoveAt(at);
                    if (at < index) index--;
                    owner.children.Insert(Math.Min(index, owner.children.Count), child);
                    return;
                }
                child.RemoveFromHierarchy();
                owner.children.Insert(index, child);
                child.hierarchyParent = owner;
                child.logicalParent = owner;
                if (owner.elementPanel != null) child.SetPanel(owner.elementPanel);
            }

            internal void Remove(VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child.hierarchyParent != owner) throw new ArgumentException("This VisualElement is not my child");
                RemoveAt(owner.children.IndexOf(child));
            }

            internal void RemoveAt(int index)
            {
                var child = owner.children[index];
                if (child.elementPanel != null) child.SetPanel(null);
                owner.children.RemoveAt(index);
                child.hierarchyParent = null;
                child.logicalParent = null;
            }

            internal void Clear()
            {
                while (owner.children.Count > 0) RemoveAt(owner.children.Count - 1);
            }
        }

        public void Add(VisualElement child)
        {
            var cc = contentContainer;
            if (cc == this) hierarchy.Add(child);
            else { cc?.Add(child); if (child != null) child.logicalParent = this; }
        }

        public void Insert(int index, VisualElement element)
        {
            var cc = contentContainer;
            if (cc == this) hierarchy.Insert(index, element);
            else { cc?.Insert(index, element); if (element != null) element.logicalParent = this; }
        }

        public void Remove(VisualElement element)
        {
            var cc = contentContainer;
            if (cc == this) hierarchy.Remove(element); else cc?.Remove(element);
        }

        public void RemoveAt(int index)
        {
            var cc = contentContainer;
            if (cc == this) hierarchy.RemoveAt(index); else cc?.RemoveAt(index);
        }

        public void Clear()
        {
            var cc = contentContainer;
            if (cc == this) hierarchy.Clear(); else cc?.Clear();
        }

        public void RemoveFromHierarchy() { hierarchyParent?.hierarchy.Remove(this); }

        public int childCount
        {
            get { var cc = contentContainer; return cc == this ? children.Count : cc?.childCount ?? 0; }
        }

        public VisualElement this[int key]
        {
            get { var cc = contentContainer; return cc == this ? children[key] : cc[key]; }
        }

        public VisualElement ElementAt(int index) => this[index];

        public int IndexOf(VisualElement element)
        {
            var cc = contentContainer;
            return cc == this ? children.IndexOf(element) : cc?.IndexOf(element) ?? -1;
        }

        public IEnumerable<VisualElement> Children()
        {
            var cc = contentContainer;
            return cc == this ? children.ToArray() : cc?.Children() ?? Array.Empty<VisualElement>();
        }

        /// <summary>True when the element is one of this one's descendants.</summary>
        public bool Contains(VisualElement child)
        {
            for (var e = child?.hierarchyParent; e != null; e = e.hierarchyParent) if (e == this) return true;
            return false;
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var e = hierarchyParent; e != null; e = e.hierarchyParent) if (e is T t) return t;
            return null;
        }

        public void BringToFront()
        {
            var p = hierarchyParent;
            if (p == null) return;
            p.children.Remove(this);
            p.children.Add(this);
        }

        public void SendToBack()
        {
            var p = hierarchyParent;
            if (p == null) return;
            p.children.Remove(this);
            p.children.Insert(0, this);
        }

        /// <summary>Attaches (or with null detaches) the subtree, sending Attach/DetachFromPanelEvent to each element.</summary>
        internal void SetPanel(Panel p)
        {
            if (elementPanel == p) return;
            var old = elementPanel;
            if (old != null)
            {
                if (HasCallbacks(typeof(DetachFromPanelEvent)))
                    using (var e = DetachFromPanelEvent.GetPooled()) { e.target = this; Dispatch(e); }
                if (old.focusController.focusedElement == this) old.focusController.focusedElement = null;
            }
            elementPanel = p;
            if (p == null) { geometrySent = false; Loop.geometryWatchers.Remove(this); }
            else
            {
                foreach (var item in items) if (item.isActive) item.Schedule();
                // painted on the next repaint, with the generateVisualContent it has by then (the client
                // adds some after attaching), as a panel paints what it newly shows
                Loop.dirty.Add(this);
                if (HasCallbacks(typeof(GeometryChangedEvent))) Loop.geometryWatchers.Add(this);
                if (HasCallbacks(typeof(AttachToPanelEvent)))
                    using (var e = AttachToPanelEvent.GetPooled()) { e.target = this; Dispatch(e); }
            }
            foreach (var c in children.ToArray()) c.SetPanel(p);
        }

        internal override void OnRegistered(Type eventType)
        {
            if (eventType == typeof(GeometryChangedEvent) && elementPanel != null)
                Loop.geometryWatchers.Add(this);
        }

        /// <summary>The hierarchy parent, for event propagation.</summary>
        internal override CallbackEventHandler PropagationParent => hierarchyParent;

        internal override bool Takes(EventBase e) => enabledInHierarchy || !e.isInput;

        // ── class list ──

        public IEnumerable<string> GetClasses() => classes.ToArray();
        public void AddToClassList(string className) { if (!classes.Contains(className)) classes.Add(className); }
        public void RemoveFromClassList(string className) { classes.Remove(className); }
        public bool ClassListContains(string cls) => classes.Contains(cls);
        public void ToggleInClassList(string className) { EnableInClassList(className, !ClassListContains(className)); }
        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className); else RemoveFromClassList(className);
        }

        public VisualElementStyleSheetSet styleSheets => sheets ??= new VisualElementStyleSheetSet();

        // ── layout ──

        internal float ParentWidth => hierarchyParent?.contentRect.width ?? 0f;

        // Plain layout rules, worked out when read (there is no layout engine): the panel's root is the screen.
        // Width: the set width (px or % of the parent's content), else between left and right when absolutely
        // placed with both, else the parent's content width less the margins. Height: the set height, else
        // between top and bottom when absolutely placed with both, else what the children in the flow take
        // (summed in a column, the tallest in a row; a text element with text: one line of its font size),
        // plus padding and border. In the flow an element follows its earlier siblings (side by side in a
        // row); an absolute one sits at left/top, or right/bottom where those are set.
        bool measuring;

        bool Hidden => inlineStyle != null && inlineStyle.display.Or(DisplayStyle.Flex) == DisplayStyle.None;
        bool Absolute => inlineStyle != null && inlineStyle.position.Or(Position.Relative) == Position.Absolute;
        bool InRow(VisualElement p) => p.inlineStyle != null && p.inlineStyle.flexDirection.Or(FlexDirection.Column) >= FlexDirection.Row;
        float Edge(StyleLength l, float of) => l.Px(of) ?? 0f;
        float Inset(bool start, bool vertical, float of)
        {
            var s = inlineStyle;
            return s == null ? 0f : vertical
                ? (start ? Edge(s.paddingTop, of) + s.borderTopWidth.Or(0f) : Edge(s.paddingBottom, of) + s.borderBottomWidth.Or(0f))
                : (start ? Edge(s.paddingLeft, of) + s.borderLeftWidth.Or(0f) : Edge(s.paddingRight, of) + s.borderRightWidth.Or(0f));
        }

        float ContentWidth(float w) => w - Inset(true, false, w) - Inset(false, false, w);

        float Width()
        {
            if (rootOfPanel && elementPanel != null) return Screen.width / elementPanel.Scale;
            if (Hidden) return 0f;
            var p = hierarchyParent;
            float pw = p?.Width() ?? 0f, cw = p?.ContentWidth(pw) ?? 0f;
            var s = inlineStyle;
            if (s == null) return Math.Max(0f, cw);
            float w = s.width.Px(cw)
                ?? (Absolute && s.left.set && s.right.set ? pw - Edge(s.left, pw) - Edge(s.right, pw)
                : cw - Edge(s.marginLeft, cw) - Edge(s.marginRight, cw));
            return Math.Max(0f, Math.Min(w, s.maxWidth.Px(cw) ?? w));
        }

        // Percent paddings, margins and font sizes (the client sets none) count as zero in heights.
        float Height()
        {
            if (rootOfPanel && elementPanel != null) return Screen.height / elementPanel.Scale;
            if (Hidden || measuring) return 0f;
            var p = hierarchyParent;
            var s = inlineStyle;
            float h;
            if (s != null && s.height.set)
                h = s.height.value.unit == LengthUnit.Percent ? (p == null ? 0f : p.Height() - p.Inset(true, true, 0f) - p.Inset(false, true, 0f)) * s.height.value.value / 100f : s.height.value.value;
            else if (Absolute && s.top.set && s.bottom.set && p != null)
            {
                float ph = p.Height();
                h = ph - Edge(s.top, ph) - Edge(s.bottom, ph);
            }
            else
            {
                measuring = true;
                float sum = 0f;
                bool row = InRow(this);
                foreach (var c in children)
                {
                    if (c.Absolute || c.Hidden) continue;
                    float ch = c.Height() + (c.inlineStyle == null ? 0f : Edge(c.inlineStyle.marginTop, 0f) + Edge(c.inlineStyle.marginBottom, 0f));
                    sum = row ? Math.Max(sum, ch) : sum + ch;
                }
                measuring = false;
                if (this is TextElement t && !string.IsNullOrEmpty(t.text)) sum = Math.Max(sum, (s?.fontSize.Px(0f) ?? 12f) * 1.2f);
                h = sum + Inset(true, true, 0f) + Inset(false, true, 0f);
            }
            if (s != null) h = Math.Min(Math.Max(h, s.minHeight.Px(0f) ?? 0f), s.maxHeight.Px(0f) ?? h);
            return Math.Max(0f, h);
        }

        Vector2 Place(float w, float h)
        {
            var p = hierarchyParent;
            if (p == null || rootOfPanel) return default;
            var s = inlineStyle;
            float pw = p.Width();
            float x = p.Inset(true, false, pw), y = p.Inset(true, true, pw);
            if (Absolute)
            {
                if (s.left.set) x = Edge(s.left, pw);
                else if (s.right.set) x = pw - Edge(s.right, pw) - w;
                // the parent's height (its whole subtree) only where a percent top or a bottom needs it
                if (s.top.set) y = Edge(s.top, s.top.value.unit == LengthUnit.Percent ? p.Height() : 0f);
                else if (s.bottom.set) { float ph = p.Height(); y = ph - Edge(s.bottom, ph) - h; }
                return new Vector2(x + Edge(s.marginLeft, pw), y + Edge(s.marginTop, pw));
            }
            bool row = InRow(p);
            foreach (var c in p.children)
            {
                if (c == this) break;
                if (c.Absolute || c.Hidden) continue;
                var cs = c.inlineStyle;
                if (row) x += c.Width() + (cs == null ? 0f : Edge(cs.marginLeft, pw) + Edge(cs.marginRight, pw));
                else y += c.Height() + (cs == null ? 0f : Edge(cs.marginTop, pw) + Edge(cs.marginBottom, pw));
            }
            if (s == null) return new Vector2(x, y);
            return new Vector2(x + Edge(s.marginLeft, pw) + Edge(s.left, pw), y + Edge(s.marginTop, pw) + Edge(s.top, pw));
        }

        /// <summary>Position in the parent and size, by the rules above.</summary>
        public Rect layout
        {
            get
            {
                float w = Width(), h = Height();
                var at = Place(w, h);
                return new Rect(at.x, at.y, w, h);
            }
        }

        /// <summary>The layout size less the inline padding and border.</summary>
        public Rect contentRect
        {
            get
            {
                float w = Width(), l = Inset(true, false, w), t = Inset(true, true, w);
                return new Rect(l, t, Math.Max(0f, w - l - Inset(false, false, w)), Math.Max(0f, Height() - t - Inset(false, true, w)));
            }
        }

        /// <summary>The layout rect in panel coordinates (transforms are not applied).</summary>
        public Rect worldBound
        {
            get
            {
                var r = layout;
                for (var p = hierarchyParent; p != null; p = p.hierarchyParent)
                {
                    var pl = p.layout;
                    r.x += pl.x; r.y += pl.y;
                }
                return r;
            }
        }

        // ── drawing and scheduling ──

        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        /// <summary>The frame loop calls generateVisualContent for it on this frame's repaint.</summary>
        public void MarkDirtyRepaint() { Loop.dirty.Add(this); }

        public IVisualElementScheduler schedule => new Scheduler(this);

        public IExperimentalFeatures experimental => new Experimental.Animations(this);

        sealed class Scheduler : IVisualElementScheduler
        {
            readonly VisualElement owner;

            internal Scheduler(VisualElement owner) { this.owner = owner; }

            public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent) =>
                new ScheduledItem(owner, timerUpdateEvent);
            public IVisualElementScheduledItem Execute(Action updateEvent) =>
                new ScheduledItem(owner, updateEvent == null ? (Action<TimerState>)null : _ => updateEvent());
        }
    }

    public sealed class VisualElementStyleSheetSet
    {
        readonly List<StyleSheet> list = new List<StyleSheet>();

        internal VisualElementStyleSheetSet() { }

        public int count => list.Count;
        public StyleSheet this[int index] => list[index];
        public void Add(StyleSheet styleSheet) { if (styleSheet != null && !list.Contains(styleSheet)) list.Add(styleSheet); }
    }

    public static class VisualElementExtensions
    {
        public static Vector2 WorldToLocal(this VisualElement ele, Vector2 p)
        {
            var w = ele.worldBound;
            return new Vector2(p.x - w.x, p.y - w.y);
        }

        public static Rect WorldToLocal(this VisualElement ele, Rect r)
        {
            var w = ele.worldBound;
            return new Rect(r.x - w.x, r.y - w.y, r.width, r.height);
        }
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            e.Query<T>(name, className).First();

        public static VisualElement Q(this VisualElement e, string name = null, string className = null) =>
            e.Query<VisualElement>(name, className).First();

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, className);

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) =>
            new UQueryBuilder<VisualElement>(e, name, className);
    }

    /// <summary>Matches the root and its descendants (hierarchy order, depth first) by type, name and class.</summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement root;
        readonly string name, className;

        internal UQueryBuilder(VisualElement root, string name, string className)
        {
            this.root = root; this.name = name; this.className = className;
        }

        public List<T> ToList()
        {
            var list = new List<T>();
            Walk(root, list, false);
            return list;
        }

        internal T First()
        {
            var list = new List<T>();
            Walk(root, list, true);
            return list.Count > 0 ? list[0] : null;
        }

        public void ForEach(Action<T> funcCall)
        {
            foreach (var e in ToList()) funcCall(e);
        }

        bool Walk(VisualElement e, List<T> list, bool first)
        {
            if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className)))
            {
                list.Add(t);
                if (first) return true;
            }
            for (int i = 0; i < e.hierarchy.childCount; i++)
                if (Walk(e.hierarchy[i], list, first)) return true;
            return false;
        }
    }
}

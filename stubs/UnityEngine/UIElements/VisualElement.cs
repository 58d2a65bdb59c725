// Stand-in for UI Toolkit's element tree (VisualElement, its hierarchy, class list, panel, layout
// rects, focus, queries), written from the TalleNo client's callers. There is no layout engine:
// `layout` comes from the element's own inline left/top/width/height, in pixels or in percent of
// the parent's content size, else zero; a panel's root has the panel's size.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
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

        public void Focus()
        {
            if (this is VisualElement ve && ve.panel != null && focusable)
                ve.panel.focusController.focusedElement = this;
        }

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
        public IResolvedStyle resolvedStyle => inlineStyle ??= new InlineStyle(this);

        public bool enabledSelf => enabled;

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
                if (generateVisualContent != null) Loop.dirty.Add(this);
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

        /// <summary>Position in the parent and size: from inline left/top/width/height, else zero.</summary>
        public Rect layout
        {
            get
            {
                if (rootOfPanel && elementPanel != null)
                {
                    float k = elementPanel.Scale;
                    return new Rect(0f, 0f, Screen.width / k, Screen.height / k);
                }
                var pc = hierarchyParent?.contentRect ?? default;
                var s = inlineStyle;
                if (s == null) return default;
                return new Rect(s.left.Px(pc.width) ?? 0f, s.top.Px(pc.height) ?? 0f,
                    s.width.Px(pc.width) ?? 0f, s.height.Px(pc.height) ?? 0f);
            }
        }

        /// <summary>The layout size less the inline padding and border.</summary>
        public Rect contentRect
        {
            get
            {
                var r = layout;
                var s = inlineStyle;
                if (s == null) return new Rect(0f, 0f, r.width, r.height);
                float pw = ParentWidth;
                float l = (s.paddingLeft.Px(pw) ?? 0f) + s.borderLeftWidth.Or(0f);
                float t = (s.paddingTop.Px(pw) ?? 0f) + s.borderTopWidth.Or(0f);
                float w = r.width - l - (s.paddingRight.Px(pw) ?? 0f) - s.borderRightWidth.Or(0f);
                float h = r.height - t - (s.paddingBottom.Px(pw) ?? 0f) - s.borderBottomWidth.Or(0f);
                return new Rect(l, t, Math.Max(0f, w), Math.Max(0f, h));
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

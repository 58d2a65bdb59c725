// Stand-in for UI Toolkit's documents (UIDocument, PanelSettings, VisualTreeAsset loaded from .uxml,
// StyleSheet), written from the TalleNo client's callers and the host's needs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// UXML is read with XDocument into a tree that a UIDocument clones into a new root each time
    /// it is enabled, and again whenever its asset is replaced while enabled. Unlike Unity, only
    /// five element types are built here and style sheets are never loaded.
    /// </summary>
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }

    /// <summary>A style sheet: kept by name only (no styling is computed here).</summary>
    public class StyleSheet : ScriptableObject { }

    public class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPhysicalSize;
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public PanelScreenMatchMode screenMatchMode { get; set; }
        public float match { get; set; }
        public float scale { get; set; } = 1f;
        public float sortingOrder { get; set; }
    }

    /// <summary>A UXML tree. Element tags (namespace prefix ignored): VisualElement, Label, Button,
    /// TextField, ScrollView, Style (src: a style sheet named after the file); attributes: name,
    /// class, text, value, picking-mode, focusable, multiline, max-length.</summary>
    public class VisualTreeAsset : ScriptableObject
    {
        XElement document;

        internal static VisualTreeAsset FromFile(string path) =>
            new VisualTreeAsset { document = XDocument.Load(path).Root };

        /// <summary>Adds the tree's top elements to target.</summary>
        public void CloneTree(VisualElement target)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            foreach (var x in document.Elements()) Build(x, target);
        }

        static void Build(XElement x, VisualElement parent)
        {
            string tag = x.Name.LocalName;
            if (tag == "Style")
            {
                var src = (string)x.Attribute("src") ?? "";
                // Unity would load and apply this USS, but here src only names the sheet:
                // Styles/menu.uss?a=1 gives a sheet named menu.
                var sheet = new StyleSheet { name = System.IO.Path.GetFileNameWithoutExtension(src.Split('?')[0]) };
                parent.styleSheets.Add(sheet);
                return;
            }
            VisualElement e;
            switch (tag)
            {
                case "VisualElement": e = new VisualElement(); break;
                case "Label": e = new Label(); break;
                case "Button": e = new Button(); break;
                case "TextField": e = new TextField(); break;
                case "ScrollView": e = new ScrollView(); break;
                default:
                    Debug.LogWarning("[UXML] unknown element <" + x.Name + ">, made a VisualElement");
                    e = new VisualElement();
                    break;
            }
            // Attributes other than these eight, such as Unity's inline style attribute, are
            // skipped without a warning.
            foreach (var a in x.Attributes())
            {
                string v = a.Value;
                switch (a.Name.LocalName)
                {
                    case "name": e.name = v; break;
                    case "class":
                        foreach (var c in v.Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
                        break;
                    case "text": if (e is TextElement t) t.text = v; break;
                    case "value": if (e is TextField f) f.SetValueWithoutNotify(v); break;
                    case "picking-mode": e.pickingMode = (PickingMode)Enum.Parse(typeof(PickingMode), v, true); break;
                    case "focusable": e.focusable = bool.Parse(v); break;
                    case "multiline": if (e is TextField m) m.multiline = bool.Parse(v); break;
                    case "max-length": if (e is TextField l) l.maxLength = int.Parse(v, CultureInfo.InvariantCulture); break;
                }
            }
            parent.Add(e);
            foreach (var c in x.Elements()) Build(c, e);
        }
    }

    /// <summary>Holds a panel whose root gets the visualTreeAsset cloned into it while the document is enabled.</summary>
    public class UIDocument : MonoBehaviour
    {
        VisualTreeAsset tree;
        VisualElement root;

        public PanelSettings panelSettings { get; set; }
        public float sortingOrder { get; set; }
        public VisualElement rootVisualElement => root;

        public VisualTreeAsset visualTreeAsset
        {
            get => tree;
            set
            {
                tree = value;
                if (root == null) return;
                root.Clear();
                tree?.CloneTree(root);
            }
        }

        void OnEnable()
        {
            root = new VisualElement { name = gameObject.name + "-container", rootOfPanel = true };
            tree?.CloneTree(root);
            root.SetPanel(new Panel(this, root));
        }

        void OnDisable()
        {
            root?.SetPanel(null);
            root = null;
        }
    }
}

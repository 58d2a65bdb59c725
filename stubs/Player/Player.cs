// Stand-in for the Unity player and the game's scene. In Unity the engine loads the scene, builds the window
// from its UXML view and runs ChatWindowUI; here this program does that host's part and no more: it makes the
// GameObject with a UIDocument showing ChatWindow.uxml, adds ChatWindowUI and runs the frame loop until
// Application.Quit. With no screen, it also stands in for the display, mouse and keyboard: it reads lines on
// stdin: click <name or visible text> | click .<class> [n] | type <name or .class [n]> <text> | key <name or .class> <key> |
// dump [name] | dump .<class> [n] | wait <ms> | quit; and, for the desktop around the window (the user32 stand-in):
// window (prints its state) | window back | window front | window notice (clicks the desktop notice) |
// window size <w> <h> (drags the window's edge to that size).
// Names, classes and texts are looked for in every panel (the game window's, and others the game opens, such
// as lupin mode's), the panel drawn on top first.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using TalleNo.App;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;

namespace TalleNo.Player
{
    public static class Player
    {
        /// <summary>The scene: the game window's GameObject, as the engine builds it at start.</summary>
        public static UIDocument Boot()
        {
            var go = new GameObject("ChatWindow");
            var doc = go.AddComponent<UIDocument>();
            doc.panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            doc.visualTreeAsset = Resources.Load<VisualTreeAsset>("ChatWindow");
            go.AddComponent<ChatWindowUI>();
            return doc;
        }

        static int Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            var root = Boot().rootVisualElement;
            var lines = new BlockingCollection<string>();
            new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); }) { IsBackground = true }.Start();
            var clock = Stopwatch.StartNew();
            long resumeAt = 0;
            PlayerHost.BeforeFrame = () =>
            {
                while (clock.ElapsedMilliseconds >= resumeAt && lines.TryTake(out var line))
                {
                    try { resumeAt = clock.ElapsedMilliseconds + Command(root, line.Trim()); }
                    catch (Exception e) { Console.WriteLine("! " + e.Message); }
                }
            };
            PlayerHost.Run();
            return 0;
        }

        /// <summary>Carries out one input line; returns how long to wait before the next one, in ms.</summary>
        public static int Command(VisualElement root, string line)
        {
            // Every shown panel's root; the one drawn on top (the highest sorting order) last.
            var roots = Resources.FindObjectsOfTypeAll<UIDocument>().Where(d => d.rootVisualElement != null && d.rootVisualElement != root)
                .OrderBy(d => d.sortingOrder).Select(d => d.rootVisualElement).Prepend(root).ToList();
            var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return 0;
            string arg = line.Length > parts[0].Length ? line.Substring(parts[0].Length + 1) : "";
            switch (parts[0])
            {
                case "click":
                    var target = Find(roots, arg) ?? throw new ArgumentException("no element " + arg);
                    target.SendEvent(PointerDownEvent.GetPooled());
                    target.SendEvent(PointerUpEvent.GetPooled());
                    target.SendEvent(ClickEvent.GetPooled());
                    return 0;
                case "type":
                    // "<name> <text>", or ".<class> [n] <text>": the n-th shown text field with that class (the first when no n is given)
                    var w = arg.Split(' ', 3);
                    int sel = parts[1][0] == '.' && w.Length > 2 && int.TryParse(w[1], out _) ? 2 : 1;
                    var field = Find(roots, string.Join(' ', w.Take(sel))) as TextField ?? throw new ArgumentException("no text field " + parts[1]);
                    field.value = string.Join(' ', w.Skip(sel));
                    return 0;
                case "key":
                    var el = Find(roots, parts[1]) ?? throw new ArgumentException("no element " + parts[1]);
                    var code = (KeyCode)Enum.Parse(typeof(KeyCode), parts[2], true);
                    el.SendEvent(KeyDownEvent.GetPooled(code == KeyCode.Return ? '\n' : '\0', code, EventModifiers.None));
                    return 0;
                case "dump":
                    var top = arg.Length == 0 ? null : (arg[0] == '.' ? ByClass(roots, arg) : ByName(roots, arg)) ?? throw new ArgumentException("no element " + arg);
                    var sb = new StringBuilder();
                    foreach (var e in top != null ? new List<VisualElement> { top } : roots) Dump(e, 0, sb);
                    Console.Write(sb.ToString());
                    Console.Out.Flush();
                    return 0;
                case "wait":
                    return int.Parse(arg);
                case "window":
                    if (arg == "back" || arg == "front") standin_set_foreground(arg == "front" ? 1 : 0);
                    else if (arg == "notice") { if (standin_click_toast() == 0) throw new ArgumentException("no notice on the desktop"); }
                    else if (arg.Length == 0) standin_print_window();
                    // the window and what Unity reports of it (Screen) take the size together
                    else if (parts[1] == "size" && parts.Length > 2 && parts[2].Split(' ') is var wh)
                        Screen.SetResolution(int.Parse(wh[0]), int.Parse(wh[1]), FullScreenMode.Windowed);
                    else throw new ArgumentException("window: back, front, notice or size <w> <h>");
                    return 0;
                case "quit":
                    Application.Quit();
                    return 0;
                default:
                    throw new ArgumentException("unknown command " + parts[0]);
            }
        }

        // The user32 stand-in's own exports: the desktop's user and what the desktop shows.
        [DllImport("user32.dll")] static extern int standin_click_toast();
        [DllImport("user32.dll")] static extern void standin_set_foreground(int on);
        [DllImport("user32.dll")] static extern void standin_print_window();

        static bool Shown(VisualElement e)
        {
            for (; e != null; e = e.parent) if (e.resolvedStyle.display == DisplayStyle.None) return false;
            return true;
        }

        // ".<class> [n]": the n-th shown element with that class (0 first), else by name, else the shown element
        // whose text is that text (a button before anything else), the one drawn on top: the last in tree order
        static VisualElement Find(List<VisualElement> roots, string what)
        {
            if (what.StartsWith(".")) return ByClass(roots, what);
            var byName = ByName(roots, what);
            if (byName != null) return byName;
            var hits = roots.SelectMany(r => r.Query<TextElement>().ToList()).Where(t => t.text == what && Shown(t)).ToList();
            return hits.LastOrDefault(t => t is Button) ?? hits.LastOrDefault();
        }

        // The named element of the panel on top, else of those under it
        static VisualElement ByName(List<VisualElement> roots, string name) =>
            Enumerable.Reverse(roots).Select(r => r.Q(name)).FirstOrDefault(e => e != null);

        static VisualElement ByClass(List<VisualElement> roots, string what)
        {
            var parts = what.Substring(1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int n = parts.Length > 1 ? int.Parse(parts[1]) : 0;
            return roots.SelectMany(r => r.Query(className: parts[0]).ToList()).Where(Shown).ElementAtOrDefault(n);
        }

        static void Dump(VisualElement e, int depth, StringBuilder sb)
        {
            sb.Append(' ', depth * 2).Append(e.GetType().Name);
            if (!string.IsNullOrEmpty(e.name)) sb.Append(" #").Append(e.name);
            foreach (var c in e.GetClasses()) sb.Append(" .").Append(c);
            if (e is TextField tf) sb.Append(" value=\"").Append(tf.value).Append('"');
            else if (e is TextElement te && !string.IsNullOrEmpty(te.text)) sb.Append(" \"").Append(te.text.Replace("\n", "\\n")).Append('"');
            if (e.resolvedStyle.display == DisplayStyle.None) sb.Append(" (hidden)");
            sb.Append('\n');
            foreach (var c in e.Children()) Dump(c, depth + 1, sb);
        }
    }
}

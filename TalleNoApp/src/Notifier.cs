using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace TalleNo.App
{
    /// 게임 창이 뒤에 있을 때 화면 오른쪽 아래에 뜨는 알림 카드. 몇 초 뒤 저절로 닫히고,
    /// 누르면 게임이 창을 앞으로 가져와 가방을 연다(ConsumeClick).
    public static class Notifier
    {
        const string CardClass = "TalleNoCard";
        const int W = 320, H = 84, Margin = 12, Strip = 6, Art = 48;
        const float Seconds = 6f;

        const uint WS_POPUP = 0x80000000, WS_BORDER = 0x00800000;
        const uint WS_EX_TOPMOST = 0x8, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
        const int SW_HIDE = 0, SW_SHOWNOACTIVATE = 4, COLOR_WINDOW = 5;
        const uint WM_PAINT = 0xF, WM_LBUTTONUP = 0x202, SPI_GETWORKAREA = 0x30, DI_NORMAL = 0x3, DT_NOPREFIX = 0x800;

        delegate IntPtr WndProcFn(IntPtr h, uint msg, IntPtr w, IntPtr l);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WNDCLASSEX
        {
            public uint cbSize, style;
            public WndProcFn lpfnWndProc;
            public int cbClsExtra, cbWndExtra;
            public IntPtr hInstance, hIcon, hCursor, hbrBackground;
            public string lpszMenuName, lpszClassName;
            public IntPtr hIconSm;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PAINTSTRUCT
        {
            public IntPtr hdc;
            public int fErase;
            public WindowShell.RECT rcPaint;
            public int fRestore, fIncUpdate;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] rgbReserved;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern ushort RegisterClassEx(ref WNDCLASSEX wc);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateWindowEx(uint exStyle, string cls, string title, uint style, int x, int y, int w, int h,
            IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr DefWindowProc(IntPtr h, uint msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll")]
        static extern bool DestroyWindow(IntPtr h);
        [DllImport("user32.dll")]
        static extern bool UpdateWindow(IntPtr h);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool SystemParametersInfo(uint action, uint param, out WindowShell.RECT r, uint winIni);
        [DllImport("user32.dll")]
        static extern IntPtr BeginPaint(IntPtr h, out PAINTSTRUCT ps);
        [DllImport("user32.dll")]
        static extern bool EndPaint(IntPtr h, ref PAINTSTRUCT ps);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int DrawText(IntPtr dc, string text, int len, ref WindowShell.RECT r, uint format);
        [DllImport("user32.dll")]
        static extern bool DrawIconEx(IntPtr dc, int x, int y, IntPtr icon, int cx, int cy, uint step, IntPtr brush, uint flags);
        [DllImport("user32.dll")]
        static extern IntPtr CreateIcon(IntPtr instance, int w, int h, byte planes, byte bitsPixel, byte[] andBits, byte[] xorBits);
        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr icon);
        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        static readonly IntPtr Instance = Process.GetCurrentProcess().MainModule.BaseAddress;
        /// <summary>Held here for as long as the class is registered, so the collector never frees the window procedure.</summary>
        static WndProcFn _proc;
        static IntPtr _card, _strip, _art;
        static string _text;
        static float _until;
        static int _clicked;

        /// <summary>The game window is behind another one, minimised or hidden; unknown (no window) counts as not.</summary>
        public static bool MainInBackground()
        {
            var h = WindowShell.Handle;
            return h != IntPtr.Zero && (WindowShell.IsInvisible || GetForegroundWindow() != h);
        }

        /// <summary>
        /// Shows the card, replacing any card still up: a colour strip, the icon if there is one,
        /// then the chip, the title and the sub line. It takes no focus from the window in front.
        /// </summary>
        public static void Show(string title, string chip, string sub, Color32 col, Texture2D icon = null)
        {
            Close();
            if (_proc == null)
            {
                _proc = WndProc;
                var wc = new WNDCLASSEX
                {
                    cbSize = (uint)Marshal.SizeOf(typeof(WNDCLASSEX)), lpfnWndProc = _proc, hInstance = Instance,
                    hbrBackground = new IntPtr(COLOR_WINDOW + 1), lpszClassName = CardClass
                };
                if (RegisterClassEx(ref wc) == 0) { _proc = null; return; }
            }
            WindowShell.RECT work;
            if (!SystemParametersInfo(SPI_GETWORKAREA, 0, out work, 0)) return;
            _text = chip + "\n" + title + "\n" + sub;
            _strip = MakeIcon(new[] { col }, 1, 1);
            if (icon != null)
            {
                // A texture Unity keeps unreadable has no pixels to give; the card then goes without art.
                try { _art = MakeIcon(icon.GetPixels32(), icon.width, icon.height); }
                catch (Exception) { _art = IntPtr.Zero; }
            }
            _card = CreateWindowEx(WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE, CardClass, title, WS_POPUP | WS_BORDER,
                work.Right - W - Margin, work.Bottom - H - Margin, W, H, IntPtr.Zero, IntPtr.Zero, Instance, IntPtr.Zero);
            if (_card == IntPtr.Zero) { Close(); return; }
            WindowShell.ShowWindow(_card, SW_SHOWNOACTIVATE);
            UpdateWindow(_card);
            _until = Time.realtimeSinceStartup + Seconds;
        }

        /// <summary>
        /// True once after the card was clicked. It runs every frame, so it also takes the card
        /// down once clicked or after its few seconds.
        /// </summary>
        public static bool ConsumeClick()
        {
            bool clicked = Interlocked.Exchange(ref _clicked, 0) == 1;
            if (clicked || (_card != IntPtr.Zero && Time.realtimeSinceStartup > _until)) Close();
            return clicked;
        }

        public static void Close()
        {
            if (_card != IntPtr.Zero) DestroyWindow(_card);
            if (_strip != IntPtr.Zero) DestroyIcon(_strip);
            if (_art != IntPtr.Zero) DestroyIcon(_art);
            _card = _strip = _art = IntPtr.Zero;
        }

        /// <summary>
        /// A 32-bit icon from Unity pixels: Unity's rows run bottom-up and an icon's top-down, so
        /// rows are flipped and RGBA becomes BGRA. The AND mask is all clear, so alpha alone decides.
        /// </summary>
        static IntPtr MakeIcon(Color32[] px, int w, int h)
        {
            var xor = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = px[(h - 1 - y) * w + x];
                    int o = (y * w + x) * 4;
                    xor[o] = c.b; xor[o + 1] = c.g; xor[o + 2] = c.r; xor[o + 3] = c.a;
                }
            return CreateIcon(Instance, w, h, 1, 32, new byte[(w + 15) / 16 * 2 * h], xor);
        }

        static IntPtr WndProc(IntPtr h, uint msg, IntPtr w, IntPtr l)
        {
            if (msg == WM_PAINT)
            {
                PAINTSTRUCT ps;
                var dc = BeginPaint(h, out ps);
                // The strip is the one-pixel colour icon stretched down the left edge.
                DrawIconEx(dc, 0, 0, _strip, Strip, H, 0, IntPtr.Zero, DI_NORMAL);
                int left = Strip + 12;
                if (_art != IntPtr.Zero)
                {
                    DrawIconEx(dc, left, (H - Art) / 2, _art, Art, Art, 0, IntPtr.Zero, DI_NORMAL);
                    left += Art + 10;
                }
                var r = new WindowShell.RECT { Left = left, Top = 10, Right = W - 10, Bottom = H - 8 };
                DrawText(dc, _text, -1, ref r, DT_NOPREFIX);
                EndPaint(h, ref ps);
                return IntPtr.Zero;
            }
            if (msg == WM_LBUTTONUP)
            {
                // The game reads the click on its next frame (ConsumeClick); the card goes at once.
                Interlocked.Exchange(ref _clicked, 1);
                WindowShell.ShowWindow(h, SW_HIDE);
                return IntPtr.Zero;
            }
            return DefWindowProc(h, msg, w, l);
        }
    }
}

using System.Runtime.InteropServices;
using SkiaSharp;

namespace FenneVel.Windows;

/// <summary>
/// X11 queries through a private display connection, opened on first use and used under gate.
/// Without a usable display every member answers 0, false or nothing instead of failing; only
/// Capture throws, inside the task that awaits it.
/// </summary>
internal static unsafe class CompanionNative
{
    private const string X11 = "libX11.so.6", Xext = "libXext.so.6", Xss = "libXss.so.1";
    private static readonly object gate = new();
    private static nint display, root, previousHandler;
    private static bool opened;
    /// <summary>Mask pixels with alpha above this count as part of the fish.</summary>
    internal const byte AlphaThreshold = 32;

    [StructLayout(LayoutKind.Sequential)]
    internal struct XRectangle { internal short X, Y; internal ushort Width, Height; }
    [StructLayout(LayoutKind.Sequential)]
    private struct ScreenSaverInfo { internal nint Window; internal int State, Kind; internal nuint Since, Idle, EventMask; }
    [StructLayout(LayoutKind.Sequential)]
    private struct WindowAttributes
    {
        internal int X, Y, Width, Height, BorderWidth, Depth;
        internal nint Visual, Root;
        internal int Class, BitGravity, WinGravity, BackingStore;
        internal nuint BackingPlanes, BackingPixel;
        internal int SaveUnder;
        internal nint Colormap;
        internal int MapInstalled, MapState;
        internal nint AllEventMasks, YourEventMask, DoNotPropagateMask;
        internal int OverrideRedirect;
        internal nint Screen;
    }

    [DllImport(X11)] private static extern nint XOpenDisplay(nint name);
    [DllImport(X11)] private static extern nint XDefaultRootWindow(nint display);
    [DllImport(X11)] private static extern nint XSetErrorHandler(nint handler);
    [DllImport(X11)] private static extern nint XInternAtom(nint display, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int onlyIfExists);
    [DllImport(X11)] private static extern int XGetWindowProperty(nint display, nint window, nint property, nint offset, nint length, int delete, nint type,
        out nint actualType, out int actualFormat, out nuint items, out nuint after, out nint data);
    [DllImport(X11)] private static extern int XFree(nint data);
    [DllImport(X11)] private static extern int XFlush(nint display);
    [DllImport(X11)] private static extern int XQueryTree(nint display, nint window, out nint root, out nint parent, out nint children, out uint count);
    [DllImport(X11)] private static extern int XGetWindowAttributes(nint display, nint window, out WindowAttributes attributes);
    [DllImport(X11)] private static extern nint XGetImage(nint display, nint drawable, int x, int y, uint width, uint height, nuint planes, int format);
    [DllImport(X11)] private static extern int XDestroyImage(nint image);
    [DllImport(Xext)] private static extern void XShapeCombineRectangles(nint display, nint window, int kind, int x, int y, XRectangle[] rectangles, int count, int operation, int ordering);
    [DllImport(Xss)] private static extern int XScreenSaverQueryExtension(nint display, out int eventBase, out int errorBase);
    [DllImport(Xss)] private static extern int XScreenSaverQueryInfo(nint display, nint drawable, out ScreenSaverInfo info);

    /// <summary>
    /// Opens the connection once; a failed open (no DISPLAY, no libX11) is not retried. X errors on
    /// this connection (a window that closed meanwhile) are ignored; errors on other connections go
    /// to the handler that was installed before.
    /// </summary>
    private static bool Open()
    {
        if (opened) return display != 0;
        opened = true;
        try
        {
            display = XOpenDisplay(0);
            if (display == 0) return false;
            root = XDefaultRootWindow(display);
            previousHandler = XSetErrorHandler((nint)(delegate* unmanaged<nint, nint, int>)&OnError);
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { display = 0; return false; }
    }
    [UnmanagedCallersOnly]
    private static int OnError(nint source, nint error) =>
        source == display || previousHandler == 0 ? 0 : ((delegate* unmanaged<nint, nint, int>)previousHandler)(source, error);

    private static T Locked<T>(T empty, Func<T> query)
    {
        lock (gate)
        {
            try { return Open() ? query() : empty; }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return empty; }
        }
    }

    /// <summary>
    /// Running on Wayland without a usable X11 display; capture then goes through the portal helper.
    /// </summary>
    internal static bool Wayland => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")) && !Locked(false, () => true);

    /// <summary>
    /// Seconds since the last user input, from the screen saver extension.
    /// </summary>
    internal static double IdleSeconds => Locked(0.0, () =>
        XScreenSaverQueryExtension(display, out _, out _) != 0 && XScreenSaverQueryInfo(display, root, out var info) != 0 ? info.Idle / 1000.0 : 0);

    /// <summary>
    /// The root window's _NET_ACTIVE_WINDOW, or 0 when there is none.
    /// </summary>
    internal static nint GetForegroundWindow() => Locked<nint>(0, () => Property(root, "_NET_ACTIVE_WINDOW") is [var window, ..] ? window : 0);

    /// <summary>
    /// The top-level client window (the one carrying WM_STATE) for window; fallback when window is
    /// 0, unknown, or one of the pet's own windows.
    /// </summary>
    internal static nint ResolveForeground(nint window, nint fallback) => window == 0 ? fallback : Locked(fallback, () =>
    {
        nint client = Client(window);
        return client == 0 || Property(client, "_NET_WM_PID") is [var pid, ..] && pid == Environment.ProcessId ? fallback : client;
    });

    /// <summary>
    /// True when the active window's _NET_WM_STATE holds _NET_WM_STATE_FULLSCREEN.
    /// </summary>
    internal static bool IsFullscreen() => Locked(false, () =>
    {
        if (Property(root, "_NET_ACTIVE_WINDOW") is not [var window, ..] || window == 0) return false;
        nint fullscreen = XInternAtom(display, "_NET_WM_STATE_FULLSCREEN", 0);
        return Property(window, "_NET_WM_STATE").Contains(fullscreen);
    });

    /// <summary>
    /// Sets the window's input shape to the opaque part of the mask, so clicks on transparent
    /// pixels reach the windows below. scale is window pixels per mask pixel.
    /// </summary>
    internal static void SetInputShape(nint window, byte[] pixels, int width, int height, double scale, bool mirror)
    {
        if (window == 0 || width <= 0 || height <= 0) return;
        var rectangles = InputRectangles(pixels, width, height, scale, mirror);
        Locked(0, () =>
        {
            XShapeCombineRectangles(display, window, 2 /*ShapeInput*/, 0, 0, rectangles, rectangles.Length, 0 /*ShapeSet*/, 0 /*Unsorted*/);
            XFlush(display);
            return 0;
        });
    }

    /// <summary>
    /// One rectangle per horizontal run of alpha above AlphaThreshold in each mask row (BGRA, width
    /// × 4 bytes a row), scaled to window pixels; mirror flips the runs horizontally.
    /// </summary>
    internal static XRectangle[] InputRectangles(byte[] pixels, int width, int height, double scale, bool mirror)
    {
        var rectangles = new List<XRectangle>();
        for (int y = 0; y < height; y++)
        {
            int top = (int)Math.Round(y * scale), bottom = (int)Math.Round((y + 1) * scale);
            for (int x = 0; x < width; x++)
            {
                if (pixels[(y * width + x) * 4 + 3] <= AlphaThreshold) continue;
                int start = x;
                while (x < width && pixels[(y * width + x) * 4 + 3] > AlphaThreshold) x++;
                int left = mirror ? width - x : start, right = mirror ? width - start : x;
                int l = (int)Math.Round(left * scale), r = (int)Math.Round(right * scale);
                if (r > l && bottom > top)
                    rectangles.Add(new XRectangle { X = (short)l, Y = (short)top, Width = (ushort)(r - l), Height = (ushort)(bottom - top) });
            }
        }
        return rectangles.ToArray();
    }

    /// <summary>
    /// Grabs the window (or the whole root window when fullScreen) and encodes it with Encode.
    /// </summary>
    internal static CompanionWindowImage Capture(nint window, int maximum, bool fullScreen)
    {
        using SKBitmap bitmap = Locked<SKBitmap?>(null, () =>
        {
            nint target = fullScreen ? root : window;
            if (target == 0 || XGetWindowAttributes(display, target, out var attributes) == 0 || attributes.Width <= 0 || attributes.Height <= 0) return null;
            nint image = XGetImage(display, target, 0, 0, (uint)attributes.Width, (uint)attributes.Height, nuint.MaxValue, 2 /*ZPixmap*/);
            if (image == 0) return null;
            try
            {
                // XImage: data at 16, bytes_per_line at 44, bits_per_pixel at 48 (64-bit layout).
                int stride = Marshal.ReadInt32(image, 44), bits = Marshal.ReadInt32(image, 48);
                if (bits != 32) throw new IOException("不支持的屏幕像素格式。");
                byte* data = (byte*)Marshal.ReadIntPtr(image, 16);
                var result = new SKBitmap(new SKImageInfo(attributes.Width, attributes.Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
                byte* pixels = (byte*)result.GetPixels();
                for (int y = 0; y < attributes.Height; y++)
                {
                    uint* from = (uint*)(data + (long)y * stride), to = (uint*)(pixels + (long)y * result.RowBytes);
                    // The padding byte of a depth-24 visual is not alpha; the capture is opaque.
                    for (int x = 0; x < attributes.Width; x++) to[x] = from[x] | 0xFF000000;
                }
                return result;
            }
            finally { XDestroyImage(image); }
        }) ?? throw new IOException(fullScreen ? "无法截取屏幕。" : "无法截取前台窗口。");
        return Encode(bitmap, maximum);
    }

    /// <summary>
    /// Scales the bitmap so its longer side is at most maximum (never up) and returns it as a PNG
    /// data URL with the encoded size.
    /// </summary>
    internal static CompanionWindowImage Encode(SKBitmap bitmap, int maximum)
    {
        double factor = Math.Min(1, (double)maximum / Math.Max(bitmap.Width, bitmap.Height));
        int width = Math.Max(1, (int)Math.Round(bitmap.Width * factor)), height = Math.Max(1, (int)Math.Round(bitmap.Height * factor));
        using SKBitmap? scaled = factor < 1 ? bitmap.Resize(new SKImageInfo(width, height, bitmap.ColorType, bitmap.AlphaType), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)) : null;
        using SKData data = (scaled ?? bitmap).Encode(SKEncodedImageFormat.Png, 100) ?? throw new IOException("截图编码失败。");
        return new CompanionWindowImage("data:image/png;base64," + Convert.ToBase64String(data.AsSpan()), width, height);
    }

    /// <summary>
    /// A window's own client, the nearest descendant carrying WM_STATE, or the top-level ancestor
    /// below the root when none does.
    /// </summary>
    private static nint Client(nint window)
    {
        nint wmState = XInternAtom(display, "WM_STATE", 0);
        if (HasProperty(window, wmState)) return window;
        nint found = Descendant(window, wmState, 0);
        if (found != 0) return found;
        for (nint current = window; ;)
        {
            if (XQueryTree(display, current, out _, out nint parent, out nint children, out _) == 0) return 0;
            if (children != 0) XFree(children);
            if (parent == root || parent == 0) return current;
            current = parent;
        }
    }
    private static nint Descendant(nint window, nint wmState, int depth)
    {
        if (depth > 4 || XQueryTree(display, window, out _, out _, out nint children, out uint count) == 0 || children == 0) return 0;
        try
        {
            for (int i = 0; i < count; i++)
            {
                nint child = Marshal.ReadIntPtr(children, i * IntPtr.Size);
                if (HasProperty(child, wmState)) return child;
                nint found = Descendant(child, wmState, depth + 1);
                if (found != 0) return found;
            }
            return 0;
        }
        finally { XFree(children); }
    }
    private static bool HasProperty(nint window, nint property)
    {
        if (XGetWindowProperty(display, window, property, 0, 0, 0, 0 /*AnyPropertyType*/, out nint type, out _, out _, out _, out nint data) != 0) return false;
        if (data != 0) XFree(data);
        return type != 0;
    }
    /// <summary>
    /// Reads a format-32 property (atoms, windows, cardinals); each item is a C long.
    /// </summary>
    private static nint[] Property(nint window, string name)
    {
        nint atom = XInternAtom(display, name, 1);
        if (atom == 0 || XGetWindowProperty(display, window, atom, 0, 1024, 0, 0 /*AnyPropertyType*/, out _, out int format, out nuint count, out _, out nint data) != 0 || data == 0) return [];
        try
        {
            if (format != 32) return [];
            var items = new nint[(int)count];
            Marshal.Copy(data, items, 0, items.Length);
            return items;
        }
        finally { XFree(data); }
    }
}

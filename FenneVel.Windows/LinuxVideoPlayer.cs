using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace FenneVel.Windows;

/// <summary>
/// Plays clips through CompanionMediaStream into a WriteableBitmap shown by the target Image.
/// Each Play starts a worker thread that owns its stream (opening, pausing, reading, disposing);
/// frames, the end and failures are handed to the UI thread, where a newer Play or Dispose makes
/// the older worker's results be dropped.
/// </summary>
internal sealed class LinuxVideoPlayer : IDisposable
{
    private readonly Image target;
    private WriteableBitmap? bitmap;
    private Session? current;
    private volatile bool paused;
    private bool disposed;

    internal event Action<double>? FramePresented;
    internal event Action<byte[], int, int, bool>? PixelsPresented;
    internal event Action<string>? Failed;

    internal string Backend { get; private set; } = "";
    internal long Frames { get; private set; }
    internal double LastReadMs { get; private set; }
    internal double LastCopyMs { get; private set; }
    internal double LastShapeMs { get; private set; }
    internal double LastUiMs { get; private set; }
    internal double PositionSeconds { get; private set; }

    internal LinuxVideoPlayer(Image target) => this.target = target;

    /// <summary>
    /// Pausing holds the current frame; the worker applies the change to its pipeline.
    /// </summary>
    internal bool Paused
    {
        get => paused;
        set
        {
            if (paused == value) return;
            paused = value;
            current?.Wake.Set();
        }
    }

    private sealed class Session
    {
        internal readonly CancellationTokenSource Stop = new();
        internal readonly ManualResetEventSlim Wake = new(true);
    }

    /// <summary>
    /// Plays file from start to end (null: to the clip's end) at rate, mirrored horizontally when
    /// mirror. finished runs on the UI thread when the segment ends, not after a failure or when
    /// a newer Play replaced this one.
    /// </summary>
    internal void Play(string file, bool mirror, Action finished, double start, double? end, double rate)
    {
        if (disposed) return;
        current?.Stop.Cancel();
        current?.Wake.Set();
        var session = current = new Session();
        // Frames are decoded at the size the sprite covers on screen.
        double scaling = TopLevel.GetTopLevel(target)?.RenderScaling ?? 1;
        double w = double.IsNaN(target.Width) ? target.Bounds.Width : target.Width, h = double.IsNaN(target.Height) ? target.Bounds.Height : target.Height;
        int width = w > 0 ? (int)Math.Round(w * scaling) : 640, height = h > 0 ? (int)Math.Round(h * scaling) : 360;
        new Thread(() => Run(session, file, mirror, finished, start, end, rate, width, height)) { IsBackground = true, Name = "FenneVel video" }.Start();
    }

    private void Run(Session session, string file, bool mirror, Action finished, double start, double? end, double rate, int width, int height)
    {
        var token = session.Stop.Token;
        try
        {
            CompanionMedia.Initialize();
            using var stream = new CompanionMediaStream(file, CompanionMedia.HardwareAvailable, width, height, start, end, rate);
            Post(session, () => Backend = stream.Description);
            bool? playing = null;
            while (!token.IsCancellationRequested)
            {
                bool hold = paused;
                if (playing != !hold) { stream.SetPaused(hold); playing = !hold; }
                if (hold)
                {
                    session.Wake.Reset();
                    if (paused) session.Wake.Wait(token);
                    continue;
                }
                var clock = Stopwatch.StartNew();
                using (var frame = stream.Read())
                {
                    double read = clock.Elapsed.TotalMilliseconds;
                    if (frame is null)
                    {
                        if (!stream.Ended) continue;
                        Post(session, finished);
                        return;
                    }
                    clock.Restart();
                    byte[] pixels = Premultiply(frame);
                    double copy = clock.Elapsed.TotalMilliseconds;
                    // The worker waits for the UI thread to take the frame, so at most one frame
                    // is in flight and a busy UI thread slows decoding instead of queueing frames.
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (current != session || disposed) return;
                        LastReadMs = read;
                        Present(pixels, frame.Width, frame.Height, frame.Seconds, mirror, copy);
                    }).GetTask().Wait(token);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            Post(session, () => Failed?.Invoke(ex.Message));
        }
    }

    private void Post(Session session, Action action) =>
        Dispatcher.UIThread.Post(() => { if (current == session && !disposed) action(); });

    /// <summary>
    /// GStreamer hands over straight alpha; Avalonia's Premul bitmap wants colours multiplied by
    /// alpha. Rows are packed to width × 4 bytes.
    /// </summary>
    private static unsafe byte[] Premultiply(CompanionMediaFrame frame)
    {
        var pixels = new byte[frame.Width * frame.Height * 4];
        fixed (byte* to = pixels)
            for (int y = 0; y < frame.Height; y++)
                Premultiply((byte*)frame.Data + (long)y * frame.Stride, to + (long)y * frame.Width * 4, frame.Width);
        return pixels;
    }
    private static unsafe void Premultiply(byte* from, byte* to, int count)
    {
        for (int i = 0; i < count * 4; i += 4)
        {
            int a = from[i + 3];
            to[i] = (byte)((from[i] * a + 127) / 255);
            to[i + 1] = (byte)((from[i + 1] * a + 127) / 255);
            to[i + 2] = (byte)((from[i + 2] * a + 127) / 255);
            to[i + 3] = (byte)a;
        }
    }

    /// <summary>
    /// Copies the frame into the bitmap (reversing each row when mirrored), then reports the
    /// position and the unmirrored pixels for the input shape.
    /// </summary>
    private unsafe void Present(byte[] pixels, int width, int height, double seconds, bool mirror, double copy)
    {
        var clock = Stopwatch.StartNew();
        if (bitmap is null || bitmap.PixelSize.Width != width || bitmap.PixelSize.Height != height)
        {
            bitmap?.Dispose();
            bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            target.Source = bitmap;
        }
        using (var buffer = bitmap.Lock())
        fixed (byte* source = pixels)
            for (int y = 0; y < height; y++)
            {
                uint* from = (uint*)(source + (long)y * width * 4), to = (uint*)((byte*)buffer.Address + (long)y * buffer.RowBytes);
                if (mirror) for (int x = 0; x < width; x++) to[x] = from[width - 1 - x];
                else Buffer.MemoryCopy(from, to, buffer.RowBytes, width * 4L);
            }
        target.InvalidateVisual();
        LastCopyMs = copy + clock.Elapsed.TotalMilliseconds;
        Frames++;
        PositionSeconds = seconds;
        FramePresented?.Invoke(seconds);
        var shape = Stopwatch.StartNew();
        PixelsPresented?.Invoke(pixels, width, height, mirror);
        LastShapeMs = shape.Elapsed.TotalMilliseconds;
        LastUiMs = clock.Elapsed.TotalMilliseconds;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        current?.Stop.Cancel();
        current?.Wake.Set();
        current = null;
    }
}

using System.Runtime.InteropServices;
using System.Threading;
using Vortice.Mathematics;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Direct3D11 = Vortice.Direct3D11;
using DXGI = Vortice.DXGI;

namespace Replay.Recording;

/// <summary>
/// Screen or window capture for Replay.Recording.
///
///  - Resizing: the frame pool is recreated when the content size stops
///    matching the pool size.
///  - Frame rate: frames that arrive sooner than `minStepTicks` after the
///    latest published frame are dropped.
///
/// WGC frames live in a pool buffer, so each frame is disposed in OnFrame as
/// soon as it has been copied. HDR frames (R16G16B16A16 float) that can be
/// sampled are tone-mapped into a B8G8R8A8_UNorm texture; all other frames
/// are copied into `latest` as they are.
/// </summary>
internal sealed partial class ScreenCapture : IDisposable
{
    public nint FrameEvent { get; }
    /// <summary>The capture target was closed.</summary>
    public event Action? Closed;
    public ManualResetEventSlim FirstFrame { get; } = new(false);

    private readonly Gpu gpu;
    private readonly GraphicsCaptureItem item;
    private readonly Direct3D11CaptureFramePool pool;
    private readonly GraphicsCaptureSession session;
    private readonly Action<string>? onError;
    private readonly Action<string>? onResized;
    /// <summary>Pixel format of the frame pool; FP16 for HDR.</summary>
    private readonly DirectXPixelFormat poolFormat;
    /// <summary>Minimum step between published frames. Sooner frames are dropped in OnFrame.</summary>
    private long minStepTicks;
    private long lastErrorAt;
    private int suppressedErrors;
    /// <summary>Set once the test stall setting has been read in this process.</summary>
    private static int stallAsked;
    private static int stallFailLeft;
    private long stallAt;
    /// <summary>Test-only: this capture publishes no frames.</summary>
    private bool failFirstFrame;

    private readonly object gate = new();
    // The following fields are under gate.
    private SizeInt32 poolSize;
    private Direct3D11.ID3D11Texture2D? latest;
    private Direct3D11.ID3D11RenderTargetView? latestView;
    /// <summary>Format of `latest`.</summary>
    private DXGI.Format latestFormat;
    private HdrToSdr? hdrToSdr;
    private bool disposed;

    public int Width { get; private set; }
    public int Height { get; private set; }
    /// <summary>Presentation time of the latest frame in 100 ns.</summary>
    public long LatestTime { get; private set; }
    /// <summary>Published frames.</summary>
    public long Frames { get; private set; }
    public CaptureTarget Target { get; }
    public bool Hdr { get; }

    private DisplayColor display;
    /// <summary>The display specification for tone mapping. Setting it takes effect from the next frame.</summary>
    public DisplayColor Display
    {
        get { lock (gate) return display; }
        set { lock (gate) display = value; }
    }

    public ScreenCapture(Gpu gpu, CaptureTarget target, int frameRate, bool hdr, DisplayColor display, Action<string>? onError = null, Action<string>? onResized = null)
    {
        this.gpu = gpu;
        this.onError = onError;
        this.onResized = onResized;
        Target = target;
        Hdr = hdr;
        this.display = display;
        // Half a frame period, so a frame arriving slightly early still counts; at 60 fps this is
        // 10,000,000 / 2 / 60 = 83,333 ticks (8.3 ms). A frame rate of zero or less is treated as
        // 1.
        minStepTicks = TimeSpan.TicksPerSecond / 2 / Math.Max(1, frameRate);
        if (int.TryParse(Environment.GetEnvironmentVariable("REPLAY_TEST_MINSTEP"), out var pct) && pct >= 0)
            minStepTicks = (long)TimeSpan.TicksPerSecond * pct / 100 / Math.Max(1, frameRate);
        // Request the raw format, not sRGB.
        poolFormat = hdr ? DirectXPixelFormat.R16G16B16A16Float : DirectXPixelFormat.B8G8R8A8UIntNormalized;
        item = CreateItem(target);
        item.Closed += (_, _) => Closed?.Invoke();
        poolSize = item.Size;
        // Two buffers, so one frame can be copied while the next is written. Frames arrive on a
        // pool thread, not the creating thread.
        pool = Direct3D11CaptureFramePool.CreateFreeThreaded(gpu.WinRtDevice, poolFormat, 2, poolSize);
        pool.FrameArrived += OnFrame;
        session = pool.CreateCaptureSession(item);
        session.IsCursorCaptureEnabled = true;
        // These properties throw on systems that lack them; capture still works without them.
        try { session.IsBorderRequired = false; } catch { }
        try { session.MinUpdateInterval = TimeSpan.FromTicks(minStepTicks); } catch { }
        // Made last, so a target that closed before the item, pool or session could be made
        // leaves no handle behind; frames only arrive once Start is called.
        FrameEvent = Native.CreateEvent(nint.Zero, false, false, nint.Zero);
    }

    /// <summary>
    /// The capture item for the target's window, or else its monitor, made through the
    /// IGraphicsCaptureItemInterop of the GraphicsCaptureItem activation factory.
    /// </summary>
    private static unsafe GraphicsCaptureItem CreateItem(CaptureTarget target)
    {
        var factory = WinRT.ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem");
        Native.Check(Marshal.QueryInterface(factory.ThisPtr, in Native.IID_IGraphicsCaptureItemInterop, out var interop), "IGraphicsCaptureItemInterop");
        try
        {
            var iid = Native.IID_IGraphicsCaptureItem;
            nint raw;
            // Slot 3 is CreateForWindow and slot 4 CreateForMonitor, both (handle, riid, out item).
            var create = ((delegate* unmanaged[Stdcall]<nint, nint, Guid*, nint*, int>*)*(nint*)interop)[target.IsWindow ? 3 : 4];
            Native.Check(create(interop, target.IsWindow ? target.Window : target.Monitor, &iid, &raw),
                target.IsWindow ? "CreateForWindow" : "CreateForMonitor");
            try { return GraphicsCaptureItem.FromAbi(raw); }
            finally { Marshal.Release(raw); }
        }
        finally { Marshal.Release(interop); }
    }

    public void Start()
    {
        // The stall setting is read once per process; the fail count applies to the captures started after it.
        if (Interlocked.Exchange(ref stallAsked, 1) == 0
            && double.TryParse(Environment.GetEnvironmentVariable("REPLAY_TEST_STALL"),
                System.Globalization.CultureInfo.InvariantCulture, out var secs) && secs > 0)
        {
            stallAt = Native.NowHns() + (long)(secs * TimeSpan.TicksPerSecond);
            if (int.TryParse(Environment.GetEnvironmentVariable("REPLAY_TEST_STALL_FAIL"), out var n) && n > 0)
                Volatile.Write(ref stallFailLeft, n);
        }
        else if (Volatile.Read(ref stallFailLeft) > 0 && Interlocked.Decrement(ref stallFailLeft) >= 0)
            failFirstFrame = true;
        session.StartCapture();
    }

    private void OnFrame(Direct3D11CaptureFramePool sender, object args)
    {
        Direct3D11CaptureFrame? frame = null;
        try
        {
            // Drain the pool and keep only the newest frame.
            while (true)
            {
                // Older frames must be disposed here, or they keep holding pool buffers and the
                // pool stops delivering.
                var next = sender.TryGetNextFrame();
                if (next is null) break;
                frame?.Dispose();
                frame = next;
            }
            if (frame is null) return;
            // Skip frames of a selected window while it is not shown.
            if (Target.IsWindow && !WindowShown.Showing(Target.Window)) return;
            // Test-only bad source: frames are consumed without publishing a
            // new `latest` once the stall time has passed, or for a capture
            // set to fail.
            if (failFirstFrame || (stallAt > 0 && Native.NowHns() >= stallAt && latest is not null)) return;
            var size = frame.ContentSize;
            bool poolChanged = size.Width != poolSize.Width || size.Height != poolSize.Height;
            if (poolChanged)
            {
                // Follow the content size.
                var old = poolSize;
                // Recreate takes effect from the next frame; this frame keeps the old buffer size,
                // which the size clamp below accounts for.
                sender.Recreate(gpu.WinRtDevice, poolFormat, 2, size);
                poolSize = size;
                onResized?.Invoke($"{old.Width}x{old.Height} -> {size.Width}x{size.Height}");
            }
            // Drop frames that arrive sooner than the minimum step after the latest one.
            long t = frame.SystemRelativeTime.Ticks;
            // A frame is always kept right after a resize, and whenever its time is earlier than
            // the latest one, so a clock step back does not block frames.
            if (!poolChanged && latest is not null && t >= LatestTime && t - LatestTime < minStepTicks)
                return;
            using var src = Gpu.TextureOf(frame.Surface);
            var sd = src.Description;
            // Clamped to the smaller of the content size and the surface size, then rounded down
            // to even, since video encoders need even sizes; 1281x721 becomes 1280x720.
            int w = Math.Min(size.Width, (int)sd.Width) & ~1;
            int h = Math.Min(size.Height, (int)sd.Height) & ~1;
            // Content smaller than 2x2 would give an empty texture, so the frame is skipped.
            if (w < 2 || h < 2) return;
            lock (gate)
            {
                if (disposed) return;
                // An HDR surface that can be sampled is tone-mapped into an
                // SDR texture; everything else is copied as it is.
                bool convert = Hdr && (sd.BindFlags & Direct3D11.BindFlags.ShaderResource) != 0;
                // Without shader access the FP16 frame is stored as it is, so `latest` may be HDR
                // and consumers must check its format.
                var srcBgra = convert ? DXGI.Format.B8G8R8A8_UNorm :
                    Hdr ? DXGI.Format.R16G16B16A16_Float : DXGI.Format.B8G8R8A8_UNorm;
                // A change in size or format means a new texture; consumers are only safe because
                // they read `latest` under gate.
                if (latest is null || Width != w || Height != h || latestFormat != srcBgra)
                {
                    latestView?.Dispose(); latestView = null;
                    latest?.Dispose();
                    latest = gpu.Device.CreateTexture2D(new Direct3D11.Texture2DDescription
                    {
                        Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
                        Format = srcBgra,
                        SampleDescription = new DXGI.SampleDescription(1, 0),
                        Usage = Direct3D11.ResourceUsage.Default,
                        BindFlags = Direct3D11.BindFlags.RenderTarget | Direct3D11.BindFlags.ShaderResource,
                    });
                    // Only the converting path renders into `latest`.
                    if (convert) latestView = gpu.Device.CreateRenderTargetView(latest);
                    latestFormat = srcBgra;
                    Width = w; Height = h;
                }
                if (convert)
                {
                    hdrToSdr ??= new HdrToSdr(gpu);
                    hdrToSdr.ConvertInto(src, latestView!, w, h, display);
                }
                else gpu.Context.CopySubresourceRegion(latest, 0, 0, 0, 0, src, 0,
                    new Box(0, 0, 0, w, h, 1));
                if (FrameTrace.On) FrameTrace.Note(
                    $"capture t={frame.SystemRelativeTime.Ticks / 10_000.0:F2} surface={src.NativePointer:x} {w}x{h}");
                LatestTime = frame.SystemRelativeTime.Ticks;
                Frames++;
                // Auto-reset event: one waiting consumer is woken for each published frame, and
                // frames published while nobody waits collapse into one signal.
                Native.SetEvent(FrameEvent);
            }
            // Set outside the lock; it is only reached after a successful publish.
            FirstFrame.Set();
        }
        catch (Exception ex)
        {
            // Capture continues. Errors are reported through `onError` at most
            // once every five seconds; the others are counted.
            if (!disposed && onError is not null)
            {
                var now = Native.NowHns();
                // The read and exchange are not one step, so two threads failing together may both
                // report once.
                if (now - Interlocked.Read(ref lastErrorAt) >= TimeSpan.TicksPerSecond * 5)
                {
                    Interlocked.Exchange(ref lastErrorAt, now);
                    var suppressed = Interlocked.Exchange(ref suppressedErrors, 0);
                    var extra = suppressed > 0 ? $" (+{suppressed} more)" : "";
                    onError($"{ex.GetType().Name}: {ex.Message} (0x{ex.HResult:X8}){extra}");
                }
                else Interlocked.Increment(ref suppressedErrors);
            }
        }
        finally { frame?.Dispose(); }
    }

    /// <summary>Hands the latest frame to `use` under the lock. Returns false when there is none.</summary>
    public bool WithLatest(Action<Direct3D11.ID3D11Texture2D, int, int, DisplayColor> use)
    {
        lock (gate)
        {
            if (latest is null || disposed) return false;
            use(latest, Width, Height, display);
            return true;
        }
    }

    public void Dispose()
    {
        // Set first so a frame already in OnFrame sees it under gate and does not touch textures
        // that are about to be released.
        lock (gate) disposed = true;
        try
        {
            pool.FrameArrived -= OnFrame;
            session.Dispose();
            pool.Dispose();
        }
        catch { }
        lock (gate)
        {
            latestView?.Dispose(); latestView = null;
            latest?.Dispose(); latest = null;
            hdrToSdr?.Dispose(); hdrToSdr = null;
        }
        FirstFrame.Dispose();
        // Closed last; a consumer still waiting on the handle must be stopped before Dispose.
        Native.CloseHandle(FrameEvent);
    }
}

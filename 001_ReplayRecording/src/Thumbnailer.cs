using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Replay.Recording;

/// Small JPEG stills of the recording for the .thumbs sidecar. A frame is scaled down on the video
/// processor into a render target and copied to a staging texture; the copy is read back once the
/// GPU has finished it, some frames later, so the frame path never waits for it, and the JPEG is
/// encoded with Windows Imaging Component on the thread pool.
internal sealed unsafe class Thumbnailer : IDisposable
{
    /// <summary>Thumbnails are at most this wide; the height follows the video's shape.</summary>
    private const int MaxWidth = 320;
    /// <summary>Read-backs in flight at once. One is asked for every 5 s of video, so a few is plenty.</summary>
    private const int Slots = 4;
    private const int DXGI_ERROR_WAS_STILL_DRAWING = unchecked((int)0x887A000A);

    private readonly Gpu gpu;
    private readonly ID3D11VideoDevice videoDevice;
    private readonly ID3D11VideoContext videoContext;
    private readonly int frameRate, width, height;
    private readonly ID3D11Texture2D target;
    private readonly ID3D11Texture2D[] staging = new ID3D11Texture2D[Slots];
    /// <summary>Read-backs in the order they were queued; slots are used round in that order.</summary>
    private readonly Queue<Pending> pending = new();
    private int nextSlot;

    private ID3D11VideoProcessorEnumerator? enumerator;
    private ID3D11VideoProcessor? processor;
    private ID3D11VideoProcessorOutputView? outputView;
    private int inWidth, inHeight;
    private ID3D11Texture2D? inputTexture;
    private ID3D11VideoProcessorInputView? inputView;

    private readonly record struct Pending(int Slot, SegmentWriter Writer, long Ms);

    /// <summary>For a video of videoWidth × videoHeight; throws when the GPU cannot scale it.</summary>
    public Thumbnailer(Gpu gpu, int videoWidth, int videoHeight, int frameRate)
    {
        if (videoWidth < 2 || videoHeight < 2)
            throw new ArgumentOutOfRangeException(nameof(videoWidth), $"{videoWidth}x{videoHeight} is too small for a thumbnail");
        this.gpu = gpu;
        this.frameRate = frameRate;
        // Even sizes, as the video's; at least 2 pixels each way.
        width = Math.Max(2, Math.Min(MaxWidth, videoWidth) & ~1);
        height = Math.Max(2, (int)Math.Round((double)width * videoHeight / videoWidth) & ~1);
        videoDevice = gpu.Device.QueryInterface<ID3D11VideoDevice>();
        videoContext = gpu.Context.QueryInterface<ID3D11VideoContext>();
        try
        {
            target = gpu.Device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget,
            });
            for (int i = 0; i < Slots; i++)
                staging[i] = gpu.Device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
                    Format = Format.B8G8R8A8_UNorm,
                    SampleDescription = new(1, 0),
                    Usage = ResourceUsage.Staging,
                    BindFlags = BindFlags.None,
                    CPUAccessFlags = CpuAccessFlags.Read,
                });
            // Built once for the video's own size, so a size the processor cannot take fails here
            // rather than on the frame path.
            Prepare(videoWidth, videoHeight);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private void Prepare(int srcW, int srcH)
    {
        // Rebuilt when the captured size changes.
        if (processor is not null && srcW == inWidth && srcH == inHeight) return;
        DropProcessor();
        inWidth = srcW;
        inHeight = srcH;

        var content = new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputFrameRate = new Rational((uint)frameRate, 1),
            InputWidth = (uint)srcW, InputHeight = (uint)srcH,
            OutputFrameRate = new Rational((uint)frameRate, 1),
            OutputWidth = (uint)width, OutputHeight = (uint)height,
            Usage = VideoUsage.PlaybackNormal,
        };
        videoDevice.CreateVideoProcessorEnumerator(ref content, out enumerator).CheckError();
        var support = enumerator!.CheckVideoProcessorFormat(Format.B8G8R8A8_UNorm);
        if ((support & VideoProcessorFormatSupport.Input) == 0 || (support & VideoProcessorFormatSupport.Output) == 0)
            throw new NotSupportedException("the video processor cannot scale BGRA frames");
        videoDevice.CreateVideoProcessor(enumerator, 0, out processor).CheckError();
        videoDevice.CreateVideoProcessorOutputView(target, enumerator, new VideoProcessorOutputViewDescription
        {
            ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
            Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 },
        }, out outputView).CheckError();

        // Fitted the way the video is, letter- or pillarboxed on black and centred.
        var scale = Math.Min((double)width / srcW, (double)height / srcH);
        int fitW = Math.Min(width, (int)Math.Round(srcW * scale)), fitH = Math.Min(height, (int)Math.Round(srcH * scale));
        int x = (width - fitW) / 2, y = (height - fitH) / 2;
        videoContext.VideoProcessorSetStreamFrameFormat(processor, 0, VideoFrameFormat.Progressive);
        videoContext.VideoProcessorSetStreamSourceRect(processor, 0, true, new Vortice.RawRect(0, 0, srcW, srcH));
        videoContext.VideoProcessorSetStreamDestRect(processor, 0, true, new Vortice.RawRect(x, y, x + fitW, y + fitH));
        videoContext.VideoProcessorSetOutputTargetRect(processor, true, new Vortice.RawRect(0, 0, width, height));
        videoContext.VideoProcessorSetOutputBackgroundColor(processor, false, new VideoColor
        {
            Rgba = new VideoColorRgba { R = 0, G = 0, B = 0, A = 1 },
        });
        videoContext.VideoProcessorSetStreamAutoProcessingMode(processor, 0, false);
        using var context1 = videoContext.QueryInterfaceOrNull<ID3D11VideoContext1>();
        if (context1 is not null)
        {
            // SDR in, SDR out: full-range sRGB/BT.709 both sides, so only the size changes.
            context1.VideoProcessorSetStreamColorSpace1(processor, 0, ColorSpaceType.RgbFullG22NoneP709);
            context1.VideoProcessorSetOutputColorSpace1(processor, ColorSpaceType.RgbFullG22NoneP709);
        }
        else
        {
            // The default description is full-range RGB on both sides.
            videoContext.VideoProcessorSetStreamColorSpace(processor, 0, new VideoProcessorColorSpace());
            videoContext.VideoProcessorSetOutputColorSpace(processor, new VideoProcessorColorSpace());
        }
    }

    /// <summary>
    /// Scales the SDR frame down and queues its copy for reading back; the writer counts it as asked
    /// for until Collect hands it the JPEG.
    /// </summary>
    public void Take(ID3D11Texture2D sdrBgra, int srcW, int srcH, SegmentWriter writer, long ms)
    {
        // Every slot still waiting: the oldest, queued seconds ago, is finished first.
        while (pending.Count >= Slots) CollectOldest(true);
        Prepare(srcW, srcH);
        // The view is cached, with a reference of its own on the texture, while the same texture
        // keeps coming back.
        if (inputView is null || inputTexture is null || inputTexture.NativePointer != sdrBgra.NativePointer)
        {
            inputView?.Dispose();
            inputView = null;
            inputTexture?.Dispose();
            inputTexture = null;
            videoDevice.CreateVideoProcessorInputView(sdrBgra, enumerator!, new VideoProcessorInputViewDescription
            {
                FourCC = 0,
                ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                Texture2D = new Texture2DVideoProcessorInputView { MipSlice = 0, ArraySlice = 0 },
            }, out inputView).CheckError();
            sdrBgra.AddRef();
            inputTexture = new ID3D11Texture2D(sdrBgra.NativePointer);
        }
        var stream = new VideoProcessorStream { Enable = true, InputSurface = inputView! };
        videoContext.VideoProcessorBlt(processor!, outputView!, 0, 1, [stream]).CheckError();
        int slot = nextSlot;
        nextSlot = (nextSlot + 1) % Slots;
        gpu.Context.CopyResource(staging[slot], target);
        pending.Enqueue(new Pending(slot, writer, ms));
        writer.ThumbAsked();
    }

    /// <summary>
    /// Reads back the thumbnails whose copy the GPU has finished (all of them when wait) and
    /// encodes each on the thread pool for its writer.
    /// </summary>
    public void Collect(bool wait)
    {
        while (pending.Count > 0)
            if (!CollectOldest(wait)) return;
    }

    /// <summary>False when the oldest copy is not finished; the ones after it are not either.</summary>
    private bool CollectOldest(bool wait)
    {
        var p = pending.Peek();
        var texture = staging[p.Slot];
        var hr = gpu.Context.Map(texture, 0, MapMode.Read, wait ? Vortice.Direct3D11.MapFlags.None : Vortice.Direct3D11.MapFlags.DoNotWait, out var mapped);
        if (hr.Code == DXGI_ERROR_WAS_STILL_DRAWING) return false;
        pending.Dequeue();
        if (hr.Failure)
        {
            // Counted down with no picture, then the failure is reported.
            p.Writer.ThumbMade(p.Ms, null!);
            hr.CheckError();
        }
        byte[] bgr;
        try { bgr = Pixels(mapped); }
        finally { gpu.Context.Unmap(texture, 0); }
        var (writer, ms, w, h) = (p.Writer, p.Ms, width, height);
        Task.Run(() => writer.ThumbMade(ms, Jpeg(bgr, w, h)!));
        return true;
    }

    /// <summary>The mapped BGRA rows as tightly packed 24-bit BGR, the layout the JPEG encoder takes.</summary>
    private byte[] Pixels(MappedSubresource mapped)
    {
        var bgr = new byte[width * height * 3];
        for (int y = 0; y < height; y++)
        {
            byte* row = (byte*)mapped.DataPointer + (nint)y * mapped.RowPitch;
            int o = y * width * 3;
            for (int x = 0; x < width; x++)
            {
                bgr[o++] = row[x * 4];
                bgr[o++] = row[x * 4 + 1];
                bgr[o++] = row[x * 4 + 2];
            }
        }
        return bgr;
    }

    /// <summary>Encodes the pixels as a JPEG through Windows Imaging Component; null when that fails.</summary>
    private static byte[]? Jpeg(byte[] bgr, int w, int h)
    {
        // Thread-pool threads join the process's multithreaded apartment once each; WIC needs COM.
        if (!comStarted) { comStarted = true; Native.CoInitializeEx(0, 0); } // COINIT_MULTITHREADED
        nint factory = 0, stream = 0, encoder = 0, frame = 0, options = 0;
        // WIC writes into this; a JPEG is far smaller than the raw pixels it is made from.
        var output = new byte[bgr.Length + 64 * 1024];
        try
        {
            fixed (byte* o = output, pixels = bgr)
            {
                Native.Check(Native.CoCreateInstance(Native.CLSID_WICImagingFactory, 0, 1 /* CLSCTX_INPROC_SERVER */, Native.IID_IWICImagingFactory, out factory), "CoCreateInstance(WICImagingFactory)");
                // IWICImagingFactory::CreateStream, IWICStream::InitializeFromMemory.
                Native.Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Fn(factory, 14))(factory, &stream), "IWICImagingFactory::CreateStream");
                Native.Check(((delegate* unmanaged[Stdcall]<nint, byte*, uint, int>)Fn(stream, 16))(stream, o, (uint)output.Length), "IWICStream::InitializeFromMemory");
                Guid container = Native.ContainerFormatJpeg;
                Native.Check(((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, nint*, int>)Fn(factory, 8))(factory, &container, null, &encoder), "IWICImagingFactory::CreateEncoder");
                // 2 is WICBitmapEncoderNoCache.
                Native.Check(((delegate* unmanaged[Stdcall]<nint, nint, int, int>)Fn(encoder, 3))(encoder, stream, 2), "IWICBitmapEncoder::Initialize");
                Native.Check(((delegate* unmanaged[Stdcall]<nint, nint*, nint*, int>)Fn(encoder, 10))(encoder, &frame, &options), "IWICBitmapEncoder::CreateNewFrame");
                Native.Check(((delegate* unmanaged[Stdcall]<nint, nint, int>)Fn(frame, 3))(frame, options), "IWICBitmapFrameEncode::Initialize");
                Native.Check(((delegate* unmanaged[Stdcall]<nint, uint, uint, int>)Fn(frame, 4))(frame, (uint)w, (uint)h), "IWICBitmapFrameEncode::SetSize");
                // The encoder answers with the format it will take; anything but 24-bit BGR is not
                // what the pixels are.
                Guid format = Native.WICPixelFormat24bppBGR;
                Native.Check(((delegate* unmanaged[Stdcall]<nint, Guid*, int>)Fn(frame, 6))(frame, &format), "IWICBitmapFrameEncode::SetPixelFormat");
                if (format != Native.WICPixelFormat24bppBGR) return null;
                Native.Check(((delegate* unmanaged[Stdcall]<nint, uint, uint, uint, byte*, int>)Fn(frame, 10))(frame, (uint)h, (uint)(w * 3), (uint)bgr.Length, pixels), "IWICBitmapFrameEncode::WritePixels");
                Native.Check(((delegate* unmanaged[Stdcall]<nint, int>)Fn(frame, 12))(frame), "IWICBitmapFrameEncode::Commit");
                Native.Check(((delegate* unmanaged[Stdcall]<nint, int>)Fn(encoder, 11))(encoder), "IWICBitmapEncoder::Commit");
                // The stream's position after the commit is the JPEG's length (IStream::Seek, STREAM_SEEK_CUR).
                ulong length;
                Native.Check(((delegate* unmanaged[Stdcall]<nint, long, uint, ulong*, int>)Fn(stream, 5))(stream, 0, 1, &length), "IStream::Seek");
                return output.AsSpan(0, (int)length).ToArray();
            }
        }
        catch (Exception) { return null; }
        finally
        {
            foreach (var p in new[] { options, frame, encoder, stream, factory })
                if (p != 0) Marshal.Release(p);
        }
    }

    [ThreadStatic] private static bool comStarted;

    /// <summary>Entry index of the COM vtable: the object's first pointer-sized word points to the table.</summary>
    private static nint Fn(nint obj, int index) => (*(nint**)obj)[index];

    private void DropProcessor()
    {
        inputView?.Dispose();
        inputView = null;
        inputTexture?.Dispose();
        inputTexture = null;
        // The output view belongs to the old processor's enumerator, so it goes with it.
        outputView?.Dispose();
        outputView = null;
        processor?.Dispose();
        processor = null;
        enumerator?.Dispose();
        enumerator = null;
    }

    public void Dispose()
    {
        // Read-backs never collected still count at their writers: they are settled with no picture.
        while (pending.Count > 0)
        {
            var p = pending.Dequeue();
            p.Writer.ThumbMade(p.Ms, null!);
        }
        DropProcessor();
        foreach (var texture in staging) texture?.Dispose();
        target?.Dispose();
        videoContext.Dispose();
        videoDevice.Dispose();
    }
}

internal static partial class Native
{
    public static readonly Guid CLSID_WICImagingFactory = new("cacaf262-9370-4615-a13b-9f5539da4c0a");
    public static readonly Guid IID_IWICImagingFactory = new("ec5ec8a9-c395-4314-9c77-54d7a935ff70");
    public static readonly Guid ContainerFormatJpeg = new("19e4a5aa-5662-4fc5-a0c0-1758028e1057");
    public static readonly Guid WICPixelFormat24bppBGR = new("6fddc324-4e03-4bfe-b185-3d77768dc90c");
}

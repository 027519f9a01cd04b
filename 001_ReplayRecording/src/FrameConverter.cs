/*
 * Converts captured frames into the output size and colour format on the GPU's video processor.
 * Convert tone-maps half-float sources through HdrToSdr, calls Prepare to build the processor for
 * the current input size, then reuses cached input and output views before one blit into the
 * target. The processor, enumerator and every view are dropped together whenever the input size
 * changes, because the views are created against the enumerator. Dispose releases these objects
 * along with the video interfaces, but leaves the shared Gpu to its owner.
 */
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Replay.Recording;

/// Converts frames into the recording format on the video processor — the GPU fixed-function unit.
/// It scales and converts colour space and pixel layout. Half-float HDR frames are routed through a
/// tone-map first; everything else goes straight to the processor.
internal sealed class FrameConverter : IDisposable
{
    private readonly Gpu gpu;
    private readonly ID3D11VideoDevice videoDevice;
    private readonly ID3D11VideoContext videoContext;
    private readonly int outWidth, outHeight, frameRate;

    private ID3D11VideoProcessorEnumerator? enumerator;
    private ID3D11VideoProcessor? processor;
    private int inWidth, inHeight;
    /// <summary>
    /// A reference of the converter's own to the texture the input view was built on; its pointer
    /// is what later frames are compared against.
    /// </summary>
    private ID3D11Texture2D? inputTexture;
    private ID3D11VideoProcessorInputView? inputView;
    private HdrToSdr? hdr;

    /// <summary>
    /// Output views keyed by the target texture's pointer plus the array slice, filled once per
    /// target and slice and cleared in DropProcessor.
    /// </summary>
    private readonly Dictionary<nint, ID3D11VideoProcessorOutputView> outputViews = [];

    public FrameConverter(Gpu gpu, int outWidth, int outHeight, int frameRate)
    {
        this.gpu = gpu;
        this.outWidth = outWidth;
        this.outHeight = outHeight;
        this.frameRate = frameRate;
        // Both video interfaces are queried from the shared device and context, and released in
        // Dispose.
        videoDevice = gpu.Device.QueryInterface<ID3D11VideoDevice>();
        videoContext = gpu.Context.QueryInterface<ID3D11VideoContext>();
    }

    private void Prepare(int width, int height)
    {
        // Rebuilt on a resize.
        if (processor is not null && width == inWidth && height == inHeight) return;
        DropProcessor();
        inWidth = width;
        inHeight = height;

        var content = new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputFrameRate = new Rational((uint)frameRate, 1),
            InputWidth = (uint)width, InputHeight = (uint)height,
            OutputFrameRate = new Rational((uint)frameRate, 1),
            OutputWidth = (uint)outWidth, OutputHeight = (uint)outHeight,
            Usage = VideoUsage.PlaybackNormal,
        };
        videoDevice.CreateVideoProcessorEnumerator(ref content, out enumerator).CheckError();
        videoDevice.CreateVideoProcessor(enumerator, 0, out processor).CheckError();

        // Fit rather than stretch: the tighter dimension fills, the other keeps its proportions
        // (letter- or pillarboxed), centred on a black background.
        var scale = Math.Min((double)outWidth / width, (double)outHeight / height);
        // Example: 1920x1200 into 1920x1080 gives scale min(1, 0.9) = 0.9, so the image is
        // 1728x1080 at x = 96, y = 0; Min keeps rounding from going past the output.
        int fitW = Math.Min(outWidth, (int)Math.Round(width * scale)), fitH = Math.Min(outHeight, (int)Math.Round(height * scale));
        int x = (outWidth - fitW) / 2, y = (outHeight - fitH) / 2;

        videoContext.VideoProcessorSetStreamFrameFormat(processor, 0, VideoFrameFormat.Progressive);
        videoContext.VideoProcessorSetStreamSourceRect(processor, 0, true, new Vortice.RawRect(0, 0, width, height));
        videoContext.VideoProcessorSetStreamDestRect(processor, 0, true, new Vortice.RawRect(x, y, x + fitW, y + fitH));
        videoContext.VideoProcessorSetOutputTargetRect(processor, true, new Vortice.RawRect(0, 0, outWidth, outHeight));
        // The false flag marks the background colour as RGB rather than YCbCr; opaque black fills
        // the bars.
        videoContext.VideoProcessorSetOutputBackgroundColor(processor, false, new VideoColor
        {
            Rgba = new VideoColorRgba { R = 0, G = 0, B = 0, A = 1 },
        });

        // Automatic processing is turned off so the stream is only scaled and converted.
        videoContext.VideoProcessorSetStreamAutoProcessingMode(processor, 0, false);
        using var context1 = videoContext.QueryInterfaceOrNull<ID3D11VideoContext1>();
        if (context1 is not null)
        {
            // Input is full-range RGB with gamma 2.2 and BT.709 primaries; output is studio-range
            // BT.709 YCbCr.
            context1.VideoProcessorSetStreamColorSpace1(processor, 0, ColorSpaceType.RgbFullG22NoneP709);
            context1.VideoProcessorSetOutputColorSpace1(processor, ColorSpaceType.YcbcrStudioG22LeftP709);
        }
        else
        {
            // Without ID3D11VideoContext1, default-initialised colour-space descriptions are set
            // instead.
            videoContext.VideoProcessorSetStreamColorSpace(processor, 0, new VideoProcessorColorSpace());
            videoContext.VideoProcessorSetOutputColorSpace(processor, new VideoProcessorColorSpace());
        }
    }

    /// <summary>
    /// Returns the texture that was actually processed, which is the tone-mapped one for an HDR
    /// source; width and height are the source's size.
    /// </summary>
    public ID3D11Texture2D Convert(ID3D11Texture2D source, int width, int height, DisplayColor display, ID3D11Texture2D target, uint slice)
    {
        // Half-float HDR sources go through the tone-map first.
        if (source.Description.Format == Format.R16G16B16A16_Float)
        {
            hdr ??= new HdrToSdr(gpu);
            source = hdr.Convert(source, width, height, display);
        }
        // Prepare comes after the tone-map so it is given the dimensions of the texture that is
        // processed.
        Prepare(width, height);

        // Both views are cached: pooled capture textures keep their identity for the session, so
        // the views are built once, not once a frame.
        var key = target.NativePointer + (nint)slice;
        if (inputView is null || inputTexture is null || inputTexture.NativePointer != source.NativePointer)
        {
            inputView?.Dispose();
            inputTexture?.Dispose();
            inputTexture = null;
            videoDevice.CreateVideoProcessorInputView(source, enumerator!, new VideoProcessorInputViewDescription
            {
                FourCC = 0,
                ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                Texture2D = new Texture2DVideoProcessorInputView { MipSlice = 0, ArraySlice = 0 },
            }, out inputView).CheckError();
            // Our own reference to the texture, so the pointer compared above stays the one the
            // view was built on.
            source.AddRef();
            // AddRef followed by wrapping the pointer gives a reference that disposing
            // inputTexture releases, without touching the caller's.
            inputTexture = new ID3D11Texture2D(source.NativePointer);
        }
        if (!outputViews.TryGetValue(key, out var output))
        {
            // An array target gets a view of just the given slice; for a single texture the slice
            // is ignored in the view, though it still forms part of the key.
            var od = target.Description.ArraySize > 1
                ? new VideoProcessorOutputViewDescription
                {
                    ViewDimension = VideoProcessorOutputViewDimension.Texture2DArray,
                    Texture2DArray = new Texture2DArrayVideoProcessorOutputView { MipSlice = 0, FirstArraySlice = slice, ArraySize = 1 },
                }
                : new VideoProcessorOutputViewDescription
                {
                    ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
                    Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 },
                };
            videoDevice.CreateVideoProcessorOutputView(target, enumerator!, od, out output).CheckError();
            outputViews[key] = output;
        }

        var stream = new VideoProcessorStream { Enable = true, InputSurface = inputView! };
        // One enabled stream is blitted into output frame 0.
        videoContext.VideoProcessorBlt(processor!, output!, 0, 1, [stream]).CheckError();
        return source;
    }

    private void DropProcessor()
    {
        // Views are released before the processor and enumerator they were made from.
        inputView?.Dispose();
        inputView = null;
        inputTexture?.Dispose();
        inputTexture = null;
        foreach (var output in outputViews.Values) output.Dispose();
        outputViews.Clear();
        processor?.Dispose();
        processor = null;
        enumerator?.Dispose();
        enumerator = null;
    }

    public void Dispose()
    {
        DropProcessor();
        hdr?.Dispose();
        videoContext.Dispose();
        videoDevice.Dispose();
    }
}

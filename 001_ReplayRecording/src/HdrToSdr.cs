using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using static Vortice.Direct3D11.D3D11;
using Vortice.Mathematics;

namespace Replay.Recording;

// Tone-maps an HDR capture frame down to SDR on the GPU with a single full-screen
// triangle. The pixel shader gets the SDR white scale, the highlight ceiling taken
// from the display's peak and a knee through a small constant buffer.
internal sealed partial class HdrToSdr : IDisposable
{
    private readonly Gpu gpu;
    private readonly ID3D11Multithread multithread;
    private readonly ID3D11VertexShader vertexShader;
    private readonly ID3D11PixelShader pixelShader;
    private readonly ID3D11Buffer constants;
    private ID3D11Texture2D? output;
    private ID3D11RenderTargetView? outputView;
    private ID3D11Texture2D? inputTexture;
    private ID3D11ShaderResourceView? inputView;
    private int width, height;

    public HdrToSdr(Gpu gpu)
    {
        this.gpu = gpu;
        multithread = gpu.Device.QueryInterface<ID3D11Multithread>();
        vertexShader = gpu.Device.CreateVertexShader(Compile("vs", "vs_5_0"));
        pixelShader = gpu.Device.CreatePixelShader(Compile("ps", "ps_5_0"));
        // Sixteen bytes holds exactly the four floats Draw writes: the white scale, the highlight
        // ceiling, the knee, and a zero pad.
        constants = gpu.Device.CreateBuffer(new BufferDescription(16,
            BindFlags.ConstantBuffer));
    }

    // Tone-map the source into a render target the caller owns.
    public void ConvertInto(ID3D11Texture2D source, ID3D11RenderTargetView targetView,
        int w, int h, DisplayColor display)
    {
        using var view = gpu.Device.CreateShaderResourceView(source);
        Draw(view, targetView, w, h, display);
    }

    // Convert the source into the converted texture and return it. The draw is
    // queued on the same device context as the work that follows, so no CPU sync
    // is needed.
    public ID3D11Texture2D Convert(ID3D11Texture2D source, int w, int h, DisplayColor display)
    {
        // Rebuild only on the first call or a size change. Otherwise the same output texture is
        // reused, so callers must finish with the returned texture before the next Convert.
        if (output is null || w != width || h != height)
        {
            // Release the old view before its texture, and both before replacing them, so a resize
            // does not hold two render targets.
            outputView?.Dispose();
            output?.Dispose();
            output = gpu.Device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
                Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
                SampleDescription = new(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
            });
            outputView = gpu.Device.CreateRenderTargetView(output);
            width = w; height = h;
        }

        // The same few source textures keep coming back. Cache the input view (and
        // a holder reference, so the pointer under it can't be recycled) and rebuild
        // only when the underlying texture changes, instead of a new view per frame.
        if (inputView is null || inputTexture is null ||
            inputTexture.NativePointer != source.NativePointer)
        {
            inputView?.Dispose();
            inputTexture?.Dispose();
            inputView = gpu.Device.CreateShaderResourceView(source);
            // The new wrapper takes over this extra reference and releases it on Dispose. The
            // pointer compared above therefore stays alive and cannot be reused by a different
            // texture while it is cached.
            source.AddRef();
            inputTexture = new ID3D11Texture2D(source.NativePointer);
        }
        Draw(inputView!, outputView!, w, h, display);
        return output;
    }

    private void Draw(ID3D11ShaderResourceView sourceView,
        ID3D11RenderTargetView targetView, int w, int h, DisplayColor display)
    {
        // Clamped to at least 1 so a zero or missing SDR white level cannot divide by zero.
        float sdrWhite = Math.Max(1f, display.SdrWhiteNits);
        Span<float> cb = stackalloc float[4];
        // Scale from scRGB (1.0 = 80 nits) to SDR white. For example, a 240-nit SDR white gives 80
        // / 240 ≈ 0.333.
        cb[0] = 80f / sdrWhite;
        // Highlight ceiling in SDR-white units, never below 1.23. For example, a 1000-nit peak
        // over 200-nit white gives 5. A 250-nit peak over 240-nit white (≈1.04) is raised to 1.23.
        cb[1] = Math.Max(1.23f, display.PeakNits / sdrWhite);
        cb[2] = 0.98f;
        cb[3] = 0f;
        var context = gpu.Context;
        // The immediate context is shared with other threads, so every state change and the draw
        // must run under the device lock, and the lock is always left even if a call throws.
        multithread.Enter();
        try
        {
            context.UpdateSubresource(cb, constants);
            context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            // No input layout and no vertex buffer: the three vertices of the full-screen triangle
            // come from the vertex shader alone.
            context.IASetInputLayout(null);
            context.VSSetShader(vertexShader);
            context.PSSetShader(pixelShader);
            context.PSSetShaderResource(0, sourceView);
            context.PSSetConstantBuffer(0, constants);
            // The viewport follows the w and h passed in, not the texture size, so they must match
            // the target for a full-frame result.
            context.RSSetViewport(new Viewport(0, 0, w, h));
            context.OMSetRenderTargets(targetView);
            context.Draw(3, 0);
            // Unbind the input and output after the draw. A texture left bound in one role would
            // be unbound by D3D11 when the next stage binds it in the other.
            context.PSSetShaderResource(0, null);
            context.OMSetRenderTargets((ID3D11RenderTargetView?)null);
        }
        finally { multithread.Leave(); }
    }

    // The vertex shader makes the full-screen triangle from SV_VertexID alone. The pixel shader
    // reads the scRGB (FP16, linear, 1.0 = 80 nits) texel under the pixel (the viewport matches
    // the source, and no sampler is bound), scales it to SDR white (cb[0]), rolls the brightest
    // channel off above the knee (cb[2]) so the highlight ceiling (cb[1]) lands on white, and
    // writes sRGB-encoded values, as the UNorm BGRA target holds them.
    private const string Source = """
        cbuffer Constants : register(b0)
        {
            float scale;
            float ceiling;
            float knee;
            float pad;
        };
        Texture2D<float4> source : register(t0);

        float4 vs(uint id : SV_VertexID) : SV_Position
        {
            float2 uv = float2((id << 1) & 2, id & 2);
            return float4(uv * float2(2, -2) + float2(-1, 1), 0, 1);
        }

        float3 ToSrgb(float3 c)
        {
            return c <= 0.0031308 ? c * 12.92 : 1.055 * pow(abs(c), 1.0 / 2.4) - 0.055;
        }

        float4 ps(float4 position : SV_Position) : SV_Target
        {
            float3 c = max(source.Load(int3(position.xy, 0)).rgb, 0) * scale;
            float peak = max(c.r, max(c.g, c.b));
            if (peak > knee)
            {
                // Extended Reinhard over the part above the knee: slope 1 at the knee, and the
                // ceiling maps to exactly 1. Scaling all three channels keeps the hue.
                float over = min(peak, ceiling) - knee;
                float room = 1 - knee;
                float span = ceiling - knee;
                float mapped = knee + over * (1 + over * room / (span * span)) / (1 + over / room);
                c *= mapped / peak;
            }
            return float4(ToSrgb(saturate(c)), 1);
        }
        """;

    // Compiles one entry point of Source for profile and returns its bytecode; a failure throws
    // with the compiler's messages.
    private static unsafe byte[] Compile(string entry, string profile)
    {
        var text = System.Text.Encoding.ASCII.GetBytes(Source);
        var name = System.Text.Encoding.ASCII.GetBytes("HdrToSdr.hlsl\0");
        var entryName = System.Text.Encoding.ASCII.GetBytes(entry + "\0");
        var target = System.Text.Encoding.ASCII.GetBytes(profile + "\0");
        nint code, errors;
        int hr;
        fixed (byte* pText = text, pName = name, pEntry = entryName, pTarget = target)
            // 1 << 15 is D3DCOMPILE_OPTIMIZATION_LEVEL3.
            hr = D3DCompile(pText, (nuint)text.Length, pName, 0, 0, pEntry, pTarget, 1u << 15, 0, out code, out errors);
        try
        {
            if (hr < 0)
            {
                var message = errors != 0 ? Marshal.PtrToStringAnsi(BlobPointer(errors), (int)BlobSize(errors)) : "";
                throw new COMException($"D3DCompile {entry} ({profile}) failed: {message}", hr);
            }
            var bytecode = new byte[(int)BlobSize(code)];
            Marshal.Copy(BlobPointer(code), bytecode, 0, bytecode.Length);
            return bytecode;
        }
        finally
        {
            Native.Release(code);
            Native.Release(errors);
        }
    }

    // ID3DBlob: GetBufferPointer is slot 3 and GetBufferSize slot 4.
    private static unsafe nint BlobPointer(nint blob) =>
        ((delegate* unmanaged[Stdcall]<nint, nint>)(*(nint**)blob)[3])(blob);
    private static unsafe nuint BlobSize(nint blob) =>
        ((delegate* unmanaged[Stdcall]<nint, nuint>)(*(nint**)blob)[4])(blob);

    [DllImport("d3dcompiler_47.dll", CallingConvention = CallingConvention.Winapi,
        CharSet = CharSet.Ansi)]
    private static extern unsafe int D3DCompile(byte* data, nuint size, byte* name,
        nint defines, nint include, byte* entry, byte* target, uint flags1,
        uint flags2, out nint code, out nint errors);

    public void Dispose()
    {
        // Views go before the textures they were made from, and the multithread interface goes
        // last.
        inputView?.Dispose(); inputTexture?.Dispose();
        outputView?.Dispose(); output?.Dispose();
        constants.Dispose();
        pixelShader.Dispose(); vertexShader.Dispose(); multithread.Dispose();
    }
}

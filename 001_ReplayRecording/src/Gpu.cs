using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;

namespace Replay.Recording;

/// The one D3D11 device for the whole pipeline, on the default adapter, shared with Media
/// Foundation through a DXGI device manager and with WinRT as an IDirect3DDevice.
internal sealed class Gpu : IDisposable
{
    /// <summary>
    /// Written by both constructor and DefaultIsShared without locks; the value is just 0 or 1
    /// either way.
    /// </summary>
    private static int shared = -1; // cached; -1 unknown, 0, 1
    private static int started; // MF startup is once per process

    public ID3D11Device Device { get; }
    public ID3D11DeviceContext Context { get; }
    public IMFDXGIDeviceManager Manager { get; }
    public Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice WinRtDevice { get; }

    public string AdapterName { get; }

    // HRESULT from the device state; 0 while the device is healthy, -1 when it can't be read.
    public int DeviceRemovedReason
    {
        get
        {
            try { return Device.DeviceRemovedReason.Code; }
            catch (Exception) { return -1; }
        }
    }

    public static void StartMediaFoundation()
    {
        // Only the first caller starts Media Foundation; it is never shut down here.
        if (Interlocked.Exchange(ref started, 1) == 0)
            MediaFactory.MFStartup(false).CheckError();
    }

    public Gpu()
    {
        StartMediaFoundation();

        var levels = new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
        D3D11.D3D11CreateDevice(IntPtr.Zero, DriverType.Hardware,
            DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport, levels,
            out var device, out var context).CheckError();
        Device = device;
        Context = context;

        // The device is used by capture, this pipeline and Media Foundation from different
        // threads, so its context is serialised.
        using (var multithread = Device.QueryInterface<ID3D11Multithread>())
            multithread.SetMultithreadProtected(true);

        Manager = MediaFactory.MFCreateDXGIDeviceManager();
        Manager.ResetDevice(Device).CheckError();

        using var dxgi = Device.QueryInterface<IDXGIDevice>();
        AdapterName = "unknown";
        try
        {
            using (var adapter = dxgi.GetAdapter())
                AdapterName = adapter.Description.Description?.Trim() ?? "unknown";
        }
        catch (Exception) { }
        // Raised GPU thread priority, so recording keeps its share of the GPU.
        try { dxgi.GPUThreadPriority = 7; } catch (Exception) { }

        // The WinRT device, for handing DXGI surfaces to the Windows Graphics Capture API.
        Native.Check(Native.CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var winrt), "CreateDirect3D11DeviceFromDXGIDevice");
        try { WinRtDevice = WinRT.MarshalInterface<Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice>.FromAbi(winrt); }
        finally { System.Runtime.InteropServices.Marshal.Release(winrt); }

        // Cache the answer for DefaultIsShared.
        try { shared = SharedMemory ? 1 : 0; } catch (Exception) { }
    }

    /// <summary>
    /// The D3D11 texture behind a WinRT Direct3D surface (a capture frame's), through its
    /// IDirect3DDxgiInterfaceAccess. The caller owns the returned reference.
    /// </summary>
    public static unsafe ID3D11Texture2D TextureOf(Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface surface)
    {
        nint unknown = WinRT.MarshalInterface<Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface>.FromManaged(surface);
        try
        {
            Native.Check(System.Runtime.InteropServices.Marshal.QueryInterface(unknown, in Native.IID_IDirect3DDxgiInterfaceAccess, out var access), "IDirect3DDxgiInterfaceAccess");
            try
            {
                var iid = Native.IID_ID3D11Texture2D;
                nint texture;
                // GetInterface(riid, out object) is the one method after IUnknown's three.
                var getInterface = (delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)(*(nint**)access)[3];
                Native.Check(getInterface(access, &iid, &texture), "IDirect3DDxgiInterfaceAccess.GetInterface");
                return new ID3D11Texture2D(texture);
            }
            finally { System.Runtime.InteropServices.Marshal.Release(access); }
        }
        finally { System.Runtime.InteropServices.Marshal.Release(unknown); }
    }

    // Is the adapter's memory the same the CPU reads (unified memory architecture)?
    public bool SharedMemory => Device.CheckFeatureOptions2().UnifiedMemoryArchitecture;

    // The default GPU's answer, cached; a device is created to ask if none has been yet.
    public static bool DefaultIsShared()
    {
        if (shared < 0)
        {
            // A throwaway device answers the question; if none can be made, memory is taken as not
            // shared.
            try { using var gpu = new Gpu(); shared = gpu.SharedMemory ? 1 : 0; }
            catch (Exception) { shared = 0; }
        }
        return shared == 1;
    }

    public void Dispose()
    {
        WinRtDevice?.Dispose();
        Manager.Dispose();
        // State is cleared and pending work flushed before the context and device are released.
        Context.ClearState();
        Context.Flush();
        Context.Dispose();
        Device.Dispose();
    }
}

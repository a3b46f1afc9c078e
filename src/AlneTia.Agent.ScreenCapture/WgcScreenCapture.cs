using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Threading;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace AlneTia.Agent.ScreenCapture;

/// <summary>
/// Screen capture via Windows.Graphics.Capture (WGC), framed with Direct3D11.
/// This is the highest-performance path, and it should
/// be preferred over GDI / DXGI Desktop Duplication when available.
/// </summary>
public sealed partial class WgcScreenCapture : IScreenCapture
{
    private const string DxgiFormatMismatch =
        "The capture frame arrived in an unexpected pixel format; the pipeline requires BGRA8.";

    /// <summary>
    /// Guards every use of the D3D and capture objects, so CaptureInto and Dispose cannot
    /// interleave.
    /// </summary>
    private readonly object _captureLock = new();
    
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private ID3D11Texture2D? _staging;
    
    private IDirect3DDevice? _rtDevice;
    private GraphicsCaptureItem? _item;
    private Direct3D11CaptureFramePool? _framePool;
    private GraphicsCaptureSession? _session;
    /// <summary>
    /// Holds the last delivered frame; a call with no new frame copies from here, so after the
    /// first frame callers always get a complete image.
    /// </summary>
    private byte[]? _frameBuffer;
    private bool _disposed;
    
    /// <summary>
    /// Whether this capture session has ever delivered a frame.
    /// </summary>
    private bool _hasReceivedFrame;

    /// <summary>
    /// How long to wait for the FIRST frame before reporting the capture as failed.
    /// </summary>
    private const int FirstFrameTimeoutMs = 2000;

    [LibraryImport("user32.dll")]
    private static partial nint MonitorFromPoint(POINT pt, int flags);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    private const int MONITOR_DEFAULTTOPRIMARY = 0x00000001;

    // ComWrappers for interop
    private static readonly StrategyBasedComWrappers ComWrappers = new();

    // Interface identifiers
    private static readonly Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
    private static readonly Guid IID_GraphicsCaptureItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid IID_IGraphicsCaptureItemInterop = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");

    [GeneratedComInterface]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    internal partial interface IDirect3DDxgiInterfaceAccess
    {
        void GetInterface(ref Guid iid, out nint result);
    }

    [GeneratedComInterface]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    internal partial interface IGraphicsCaptureItemInterop
    {
        void CreateForWindow(nint window, ref Guid iid, out nint result);
        void CreateForMonitor(nint monitor, ref Guid iid, out nint result);
    }

    public int Width { get; }
    public int Height { get; }
    public string BackendName => "WGC/Direct3D11";

    /// <summary>
    /// Starts capturing the primary monitor through a Direct3D11 device on the DXGI adapter at
    /// <paramref name="adapterIndex"/> (0 is the first).
    /// </summary>
    /// <exception cref="NotSupportedException">Graphics Capture is not available on this system.</exception>
    public WgcScreenCapture(int adapterIndex)
    {
        if (!IsSupportedOnThisSystem())
        {
            throw new NotSupportedException("Windows.Graphics.Capture is not supported on this system.");
        }

        TryDisableBorderRequirementOnlyIfPolicyDemands();
        try
        {
            using (var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>())
            {
                factory.EnumAdapters1((uint)adapterIndex, out var adapter).CheckError();
                using (adapter)
                {
                    _device = CreateDevice(adapter);
                }
            }

            _context = _device.ImmediateContext;

            using (var dxgiDevice = _device.QueryInterface<IDXGIDevice>())
            {
                Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out var inspectable));
                try
                {
                    // FromAbi takes its own reference, as in CreateItemForMonitor.
                    _rtDevice = MarshalInterface<IDirect3DDevice>.FromAbi(inspectable);
                }
                finally
                {
                    Marshal.Release(inspectable);
                }
            }

            _item = CreateItemForMonitor(GetPrimaryMonitor());
            var size = _item.Size;
            Width = size.Width;
            Height = size.Height;

            // Free-threaded, so frames are pulled by CaptureInto on any thread instead of being
            // raised on a dispatcher this process does not run.
            _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(_rtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
            _session = _framePool.CreateCaptureSession(_item);
            _session.StartCapture();

            _staging = CreateStagingTexture(_device, Width, Height);
            _frameBuffer = new byte[Width * Height * 4];
        }
        catch
        {
            // Releases whatever was created before the failing step.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// True when the current OS supports Graphics Capture (agent-side fallback check).
    /// </summary>
    public static bool IsSupportedOnThisSystem()
    {
        try { return GraphicsCaptureSession.IsSupported(); }
        catch { return false; }
    }


    [DllImport("d3d11.dll", SetLastError = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string sourceString, int length, out nint hstring);

    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(nint hstring);

    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(nint activatableClassId, ref Guid iid, out nint factory);

    /// <summary>
    /// Deliberately does nothing.
    /// </summary>
    private void TryDisableBorderRequirementOnlyIfPolicyDemands()
    {
    }

    private static GraphicsCaptureItem CreateItemForMonitor(nint hmonitor)
    {
        var factoryPtr = GetActivationFactory("Windows.Graphics.Capture.GraphicsCaptureItem", IID_IGraphicsCaptureItemInterop);
        try
        {
            // GetOrCreateObjectForComInstance takes its own reference, so the factory pointer is
            // still released in the finally below.
            var interop = (IGraphicsCaptureItemInterop)ComWrappers.GetOrCreateObjectForComInstance(factoryPtr, CreateObjectFlags.None);

            var itemIid = IID_GraphicsCaptureItem;

            // The IID asked for is the GraphicsCaptureItem interface, so the returned pointer is
            // projected as that WinRT type.
            interop.CreateForMonitor(hmonitor, ref itemIid, out var itemPtr);
            if (itemPtr == nint.Zero)
            {
                throw new NotSupportedException("CreateForMonitor returned no capture item for this monitor.");
            }

            try
            {
                // MarshalInterface.FromAbi wraps the pointer and AddRefs it, after which the +1 this call
                // took is surplus.
                return MarshalInterface<GraphicsCaptureItem>.FromAbi(itemPtr);
            }
            finally
            {
                Marshal.Release(itemPtr);
            }
        }
        finally
        {
            Marshal.Release(factoryPtr);
        }
    }

    private static nint GetActivationFactory(string runtimeClassName, Guid iid)
    {
        // The HSTRING is created from the class name and deleted in the finally below once the
        // factory is obtained or the lookup has failed.
        var hr = WindowsCreateString(runtimeClassName, runtimeClassName.Length, out var hstring);
        if (hr != 0)
        {
            throw new NotSupportedException($"WindowsCreateString failed (0x{hr:X8}).");
        }

        try
        {
            hr = RoGetActivationFactory(hstring, ref iid, out var factoryPtr);
            // A success code with a null pointer is treated as failure too, so callers never get a
            // zero factory.
            if (hr != 0 || factoryPtr == nint.Zero)
            {
                throw new NotSupportedException(
                    $"Could not obtain the {runtimeClassName} activation factory (0x{hr:X8}).");
            }

            return factoryPtr;
        }
        finally
        {
            WindowsDeleteString(hstring);
        }
    }

    private static nint GetPrimaryMonitor()
    {
        // MONITOR_DEFAULTTOPRIMARY returns the primary monitor even if no monitor contains point
        // (0,0).
        return MonitorFromPoint(new POINT { X = 0, Y = 0 }, MONITOR_DEFAULTTOPRIMARY);
    }

    public byte[] CaptureFrame()
    {
        // A fresh BGRA buffer of four bytes per pixel, e.g. 1920x1080 gives 8,294,400 bytes.
        var dest = new byte[Width * Height * 4];
        CaptureInto(dest);
        return dest;
    }

    public void CaptureInto(byte[] destination)
    {
        ArgumentNullException.ThrowIfNull(destination);
        // Only the first Width*Height*4 bytes of a larger destination are written; the rest is
        // left untouched.
        var required = Width * Height * 4;
        if (destination.Length < required)
        {
            throw new ArgumentException(
                $"The destination is {destination.Length} bytes, short of the {required} a {Width}x{Height} BGRA frame needs.",
                nameof(destination));
        }

        lock (_captureLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var pool = _framePool ?? throw new InvalidOperationException("The frame pool is not initialised.");
            var context = _context!;
            var staging = _staging!;
            var fallbackBuffer = _frameBuffer!;

            // TryGetNextFrame does not block; it returns null when the compositor has nothing new.
            var frame = pool.TryGetNextFrame();

            // No frame is ready, and nothing has ever been delivered: wait out the first frame,
            // up to FirstFrameTimeoutMs. Once a frame has been delivered, a miss means nothing new
            // and the last frame is handed back instead.
            if (frame is null && !_hasReceivedFrame)
            {
                frame = WaitForFirstFrame(pool);
                if (frame is null)
                {
                    throw new InvalidOperationException(
                        $"Windows.Graphics.Capture delivered no frame within {FirstFrameTimeoutMs} ms of starting. " +
                        "The session started but the compositor is producing nothing for this monitor.");
                }
            }

            if (frame is null)
            {
                System.Buffer.BlockCopy(fallbackBuffer, 0, destination, 0, required);
                return;
            }

            using (frame)
            {
                using var sourceTexture = GetTextureFromSurface(frame.Surface);

                var srcDesc = sourceTexture.Description;
                // Only BGRA8 is accepted, since the copy below assumes four bytes per pixel in
                // that order.
                if (srcDesc.Format != Format.B8G8R8A8_UNorm)
                {
                    throw new InvalidOperationException(
                        $"{DxgiFormatMismatch} Got {srcDesc.Format}.");
                }

                // The GPU texture cannot be read by the CPU directly, so it is copied into the
                // staging texture first and that copy is mapped.
                context.CopyResource(staging, sourceTexture);

                CopyStagingInto(context, staging, fallbackBuffer, Width, Height);
            }

            // Set only after a full copy, so a format error or failed map on the first frame keeps
            // the first-frame wait in force.
            _hasReceivedFrame = true;
            System.Buffer.BlockCopy(fallbackBuffer, 0, destination, 0, required);
        }
    }

    /// <summary>
    /// A Direct3D11 device on <paramref name="adapter"/>, with BGRA support: both backends hand
    /// over BGRA surfaces, which a device without it cannot copy.
    /// </summary>
    internal static ID3D11Device CreateDevice(IDXGIAdapter adapter)
    {
        D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport,
            [FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0], out var device).CheckError();
        return device!;
    }

    /// <summary>
    /// A BGRA texture of the frame's size that the CPU can map and read.
    /// </summary>
    internal static ID3D11Texture2D CreateStagingTexture(ID3D11Device device, int width, int height) =>
        device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            CPUAccessFlags = CpuAccessFlags.Read,
        });

    /// <summary>
    /// Maps <paramref name="staging"/> and copies it into <paramref name="frameBuffer"/> as packed
    /// BGRA rows of <paramref name="width"/> pixels.
    /// </summary>
    internal static void CopyStagingInto(ID3D11DeviceContext context, ID3D11Texture2D staging, byte[] frameBuffer, int width, int height)
    {
        var mapped = context.Map(staging, 0, Vortice.Direct3D11.MapMode.Read);
        try
        {
            var rowBytes = width * 4;
            // Drivers may pad each row; when RowPitch equals the packed width the whole
            // image is copied in one block, otherwise row by row, dropping the padding.
            if ((int)mapped.RowPitch == rowBytes)
            {
                Marshal.Copy(mapped.DataPointer, frameBuffer, 0, rowBytes * height);
            }
            else
            {
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(
                        mapped.DataPointer + (int)(y * mapped.RowPitch),
                        frameBuffer,
                        y * rowBytes,
                        rowBytes);
                }
            }
        }
        finally
        {
            // Unmap runs even if a copy throws, so the staging texture is never left
            // mapped for the next call.
            context.Unmap(staging, 0);
        }
    }

    /// <summary>
    /// Polls the frame pool until a frame arrives or the bound in <see cref="FirstFrameTimeoutMs"/>
    /// passes.
    /// </summary>
    private static Direct3D11CaptureFrame? WaitForFirstFrame(Direct3D11CaptureFramePool pool)
    {
        var deadline = Environment.TickCount64 + FirstFrameTimeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            var frame = pool.TryGetNextFrame();
            if (frame is not null)
            {
                return frame;
            }

            // Coarse on purpose: this is only ever waiting out the very first frame.
            Thread.Sleep(16);
        }

        return null;
    }

    /// <summary>
    /// Pulls the D3D11 texture out of a WinRT IDirect3DSurface.
    /// </summary>
    private static ID3D11Texture2D GetTextureFromSurface(IDirect3DSurface surface)
    {
        // FromManaged returns an owned reference, released below.
        var surfaceIUnknown = MarshalInspectable<IDirect3DSurface>.FromManaged(surface);
        if (surfaceIUnknown == nint.Zero)
        {
            throw new InvalidOperationException("The capture frame surface has no underlying COM object.");
        }

        try
        {
            var access = (IDirect3DDxgiInterfaceAccess)ComWrappers.GetOrCreateObjectForComInstance(surfaceIUnknown, CreateObjectFlags.None);

            var resultIID = IID_ID3D11Texture2D;
            access.GetInterface(ref resultIID, out var resultPtr);

            if (resultPtr == nint.Zero)
            {
                throw new InvalidOperationException("The capture frame surface exposed no D3D11 texture.");
            }

            return new ID3D11Texture2D(resultPtr);
        }
        finally
        {
            // Balances the reference returned by FromManaged; the texture wrapper keeps
            // its own reference from GetInterface.
            Marshal.Release(surfaceIUnknown);
        }
    }

    public void Dispose()
    {
        lock (_captureLock)
        {
            if (_disposed)
            {
                return;
            }

            // Set first so a second Dispose returns at once and CaptureInto afterwards throws
            // ObjectDisposedException.
            _disposed = true;

            try
            {
                // The session is stopped before the pool and devices it draws from are released.
                _session?.Dispose();
            }
            catch
            {
            }

            _session = null;

            try
            {
                _framePool?.Dispose();
            }
            catch
            {
            }

            _framePool = null;
            _item = null;

            // Failures from the WinRT device are swallowed like the session and pool.
            try
            {
                _rtDevice?.Dispose();
            }
            catch
            {
            }

            _rtDevice = null;
            // The staging texture and context are released before the device that created them.
            _staging?.Dispose();
            _staging = null;
            _context?.Dispose();
            _context = null;
            _device?.Dispose();
            _device = null;
            _frameBuffer = null;
        }
    }
}

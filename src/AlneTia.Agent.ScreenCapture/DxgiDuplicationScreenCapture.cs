using System;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace AlneTia.Agent.ScreenCapture;

/// <summary>
/// Screen capture via DXGI Desktop Duplication of the first output of one adapter. The fallback
/// when Windows.Graphics.Capture is unavailable; still GPU-side, so far cheaper than GDI.
/// </summary>
public sealed class DxgiDuplicationScreenCapture : IScreenCapture
{
    /// <summary>
    /// Guards every use of the D3D and duplication objects, so CaptureInto and Dispose cannot
    /// interleave.
    /// </summary>
    private readonly object _captureLock = new();

    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private ID3D11Texture2D? _staging;
    private IDXGIOutputDuplication? _duplication;
    /// <summary>
    /// Holds the last delivered frame; a call with no new frame copies from here.
    /// </summary>
    private byte[]? _frameBuffer;
    private bool _disposed;

    /// <summary>
    /// Whether this duplication has ever delivered a frame.
    /// </summary>
    private bool _hasReceivedFrame;

    /// <summary>
    /// How long to wait for the FIRST frame before reporting the capture as failed.
    /// </summary>
    private const uint FirstFrameTimeoutMs = 2000;

    public int Width { get; }
    public int Height { get; }
    public string BackendName => "DXGI/DesktopDuplication";

    /// <summary>
    /// Duplicates output 0 of the DXGI adapter at <paramref name="adapterIndex"/> (0 is the first).
    /// </summary>
    public DxgiDuplicationScreenCapture(int adapterIndex)
    {
        try
        {
            using (var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>())
            {
                factory.EnumAdapters1((uint)adapterIndex, out var adapter).CheckError();
                using (adapter)
                {
                    // The duplication must be created on a device of the adapter that drives the
                    // output.
                    _device = WgcScreenCapture.CreateDevice(adapter);
                    adapter.EnumOutputs(0, out var output).CheckError();
                    using (output)
                    using (var output1 = output.QueryInterface<IDXGIOutput1>())
                    {
                        _duplication = output1.DuplicateOutput(_device);
                    }
                }
            }

            _context = _device.ImmediateContext;
            var mode = _duplication.Description.ModeDescription;
            Width = (int)mode.Width;
            Height = (int)mode.Height;

            _staging = WgcScreenCapture.CreateStagingTexture(_device, Width, Height);
            _frameBuffer = new byte[Width * Height * 4];
        }
        catch
        {
            // Releases whatever was created before the failing step.
            Dispose();
            throw;
        }
    }

    public byte[] CaptureFrame()
    {
        var dest = new byte[Width * Height * 4];
        CaptureInto(dest);
        return dest;
    }

    public void CaptureInto(byte[] destination)
    {
        ArgumentNullException.ThrowIfNull(destination);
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
            var duplication = _duplication ?? throw new InvalidOperationException("The output duplication is not initialised.");
            var context = _context!;
            var staging = _staging!;
            var fallbackBuffer = _frameBuffer!;

            // Until a frame has been delivered, the first one is waited out; afterwards only a frame
            // that is already there is taken, and a miss hands back the last frame.
            var result = duplication.AcquireNextFrame(_hasReceivedFrame ? 0 : FirstFrameTimeoutMs, out _, out var resource);
            if (result == Vortice.DXGI.ResultCode.WaitTimeout)
            {
                if (!_hasReceivedFrame)
                {
                    throw new InvalidOperationException(
                        $"DXGI Desktop Duplication delivered no frame within {FirstFrameTimeoutMs} ms of starting.");
                }

                System.Buffer.BlockCopy(fallbackBuffer, 0, destination, 0, required);
                return;
            }

            result.CheckError();
            try
            {
                using var texture = resource.QueryInterface<ID3D11Texture2D>();
                context.CopyResource(staging, texture);
            }
            finally
            {
                resource.Dispose();
                // The desktop image stays locked for this process until the frame is released.
                duplication.ReleaseFrame();
            }

            WgcScreenCapture.CopyStagingInto(context, staging, fallbackBuffer, Width, Height);
            _hasReceivedFrame = true;
            System.Buffer.BlockCopy(fallbackBuffer, 0, destination, 0, required);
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

            _disposed = true;
            // The duplication, staging texture and context are released before their device.
            _duplication?.Dispose();
            _duplication = null;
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

using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace AlneTia.Agent.ScreenCapture;

/// <summary>
/// Screen capture via GDI: BitBlt of a display into a DIB section. The slowest path and the last
/// resort, used where no GPU backend can capture.
/// </summary>
public sealed partial class GdiScreenCapture : IScreenCapture
{
    /// <summary>
    /// Guards every use of the device contexts and the bitmap, so CaptureInto and Dispose cannot
    /// interleave.
    /// </summary>
    private readonly object _captureLock = new();

    private nint _screenDc;
    private nint _memoryDc;
    private nint _bitmap;
    private nint _previousBitmap;
    /// <summary>
    /// The DIB section's pixels, owned by <see cref="_bitmap"/>.
    /// </summary>
    private nint _bits;
    private bool _disposed;

    private const int HORZRES = 8;
    private const int VERTRES = 10;
    private const uint BI_RGB = 0;
    private const uint DIB_RGB_COLORS = 0;
    private const uint SRCCOPY = 0x00CC0020;
    private const uint CAPTUREBLT = 0x40000000;

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public uint Compression, SizeImage;
        public int XPelsPerMeter, YPelsPerMeter;
        public uint ClrUsed, ClrImportant;
    }

    [LibraryImport("gdi32.dll", EntryPoint = "CreateDCW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint CreateDC(string driver, string? device, string? output, nint initData);

    [LibraryImport("gdi32.dll")]
    private static partial nint CreateCompatibleDC(nint hdc);

    [LibraryImport("gdi32.dll")]
    private static partial int GetDeviceCaps(nint hdc, int index);

    [LibraryImport("gdi32.dll")]
    private static partial nint CreateDIBSection(nint hdc, in BITMAPINFOHEADER info, uint usage, out nint bits, nint section, uint offset);

    [LibraryImport("gdi32.dll")]
    private static partial nint SelectObject(nint hdc, nint gdiObject);

    [LibraryImport("gdi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool BitBlt(nint destination, int x, int y, int width, int height, nint source, int sourceX, int sourceY, uint rop);

    [LibraryImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GdiFlush();

    [LibraryImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DeleteObject(nint gdiObject);

    [LibraryImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DeleteDC(nint hdc);

    public int Width { get; }
    public int Height { get; }
    public string BackendName => "GDI/DIB";

    /// <summary>
    /// Captures the display named <paramref name="deviceName"/> (such as <c>\\.\DISPLAY2</c>), or
    /// the primary display when it is null.
    /// </summary>
    public GdiScreenCapture(string? deviceName)
    {
        var display = deviceName ?? "DISPLAY";
        try
        {
            _screenDc = CreateDC(display, null, null, nint.Zero);
            if (_screenDc == nint.Zero)
            {
                throw new NotSupportedException($"CreateDC could not open the display {display}.");
            }

            Width = GetDeviceCaps(_screenDc, HORZRES);
            Height = GetDeviceCaps(_screenDc, VERTRES);
            _memoryDc = CreateCompatibleDC(_screenDc);
            // A negative height makes the DIB top-down, so its rows come in the order of a
            // BGRA frame, and at 32 bits they need no padding.
            var header = new BITMAPINFOHEADER
            {
                Size = Marshal.SizeOf<BITMAPINFOHEADER>(),
                Width = Width,
                Height = -Height,
                Planes = 1,
                BitCount = 32,
                Compression = BI_RGB,
            };
            _bitmap = _memoryDc == nint.Zero ? nint.Zero : CreateDIBSection(_memoryDc, header, DIB_RGB_COLORS, out _bits, nint.Zero, 0);
            if (_bitmap == nint.Zero)
            {
                throw new NotSupportedException($"Could not create a {Width}x{Height} DIB section for {display}.");
            }

            _previousBitmap = SelectObject(_memoryDc, _bitmap);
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
            // CAPTUREBLT takes layered windows too, which a plain SRCCOPY leaves out.
            if (!BitBlt(_memoryDc, 0, 0, Width, Height, _screenDc, 0, 0, SRCCOPY | CAPTUREBLT))
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "BitBlt from the display failed.");
            }

            // GDI may batch the blit; it must have landed before the DIB's pixels are read.
            GdiFlush();
            Marshal.Copy(_bits, destination, 0, required);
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
            // The DIB is selected out before it is deleted, and the memory DC before the display DC.
            if (_previousBitmap != nint.Zero)
            {
                SelectObject(_memoryDc, _previousBitmap);
            }

            if (_bitmap != nint.Zero)
            {
                DeleteObject(_bitmap);
            }

            if (_memoryDc != nint.Zero)
            {
                DeleteDC(_memoryDc);
            }

            if (_screenDc != nint.Zero)
            {
                DeleteDC(_screenDc);
            }

            _previousBitmap = _bitmap = _memoryDc = _screenDc = _bits = nint.Zero;
        }
    }
}

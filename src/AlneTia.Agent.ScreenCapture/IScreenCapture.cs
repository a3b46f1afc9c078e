using System;

namespace AlneTia.Agent.ScreenCapture;

/// <summary>
/// Health of a capture session.
/// </summary>
public enum CaptureHealthState
{
    /// <summary>No opinion yet — too early in the sample window to say.</summary>
    Unknown,

    /// <summary>Frames are being delivered within the expected cadence.</summary>
    Capturing,

    /// <summary>
    /// The session is locked and capture is paused.
    /// </summary>
    PausedLocked,

    /// <summary>
    /// Fewer frames arrived than the interval warrants and no legitimate pause
    /// explains it.
    /// </summary>
    Failing,
}

/// <summary>
/// Abstraction over a screen capture backend. Capture backends (WGC, DXGI, etc.)
/// implement this interface to hide their GPU/framework details.
/// </summary>
public interface IScreenCapture : IDisposable
{
    int Width { get; }
    int Height { get; }
    string BackendName { get; }
    /// <summary>
    /// Returns a new BGRA buffer of Width*Height*4 bytes on each call.
    /// </summary>
    byte[] CaptureFrame();

    /// <summary>
    /// Fills <paramref name="destination"/> with a BGRA frame instead of allocating one.
    /// </summary>
    /// <remarks>
    /// Length must be at least <c>Width * Height * 4</c>.
    /// </remarks>
    void CaptureInto(byte[] destination);
}

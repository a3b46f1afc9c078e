using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AlneTia.Agent.ScreenCapture;

/// <summary>
/// One capture backend the factory tried, and what came of it.
/// </summary>
/// <param name="BackendName">The backend's name, e.g. "WGC/Direct3D11", "DXGI/DesktopDuplication", "GDI/DIB".</param>
/// <param name="Succeeded">Whether this backend produced a usable frame.</param>
/// <param name="Reason">When it did not, why — in a form that survives into a diagnostics report and an operator's explanation. Null on success.</param>
public sealed record CaptureBackendAttempt(string BackendName, bool Succeeded, string? Reason);

/// <summary>
/// The result of selecting a capture backend: the backend that won, and the record of every
/// backend that was tried on the way there.
/// </summary>
/// <param name="Capture">The live capture surface.</param>
/// <param name="Attempts">Every backend tried, in order, including those that failed and why.</param>
/// <remarks>
/// The attempt list is the operator's explanation when capture is refused: a single "capture
/// failed" message can never say which backend was rejected and why.
/// </remarks>
public sealed record ScreenCaptureSelection(IScreenCapture Capture, IReadOnlyList<CaptureBackendAttempt> Attempts)
{
    /// <summary>
    /// A short human account of the selection — which backend won and, if it won with
    /// fallback, what it had to get past — for the connection diagnostics.
    /// </summary>
    public string Describe()
    {
        // Only rejections go into the trail; the winner's own success entry is left out because
        // Capture.BackendName already names it.
        var failed = Attempts.Where(a => !a.Succeeded).Select(a => $"{a.BackendName} rejected: {a.Reason}").ToArray();
        var trail = string.Join("; ", failed);
        // With no rejections the account is just the backend name, e.g. "WGC/Direct3D11";
        // otherwise it reads like "GDI/DIB (WGC/Direct3D11 rejected: …; DXGI/DesktopDuplication
        // rejected: …)".
        return trail.Length == 0 ? Capture.BackendName : $"{Capture.BackendName} ({trail})";
    }
}

/// <summary>
/// Chooses a screen capture backend, picking the highest-performance one that actually works on
/// this machine: Windows.Graphics.Capture (Direct3D11), falling back down the chain
/// to DXGI Desktop Duplication and finally GDI. Which backend won, and why the better ones were
/// refused, is kept and reported rather than discarded.
/// </summary>
public static class ScreenCaptureFactory
{
    /// <summary>
    /// The smallest byte count a real screen frame can have. A capture that returns fewer bytes
    /// than this is not a screen.
    /// </summary>
    private const int MinimumPlausibleFrameBytes = 16384;

    /// <summary>
    /// Tries each capture backend in priority order and returns the first one that both starts
    /// and produces a frame. Every rejection is in
    /// <see cref="ScreenCaptureSelection.Attempts"/> and travels in the diagnostics report.
    /// </summary>
    /// <param name="allowGdiFallback">
    /// When true, a GDI backend may be selected. When false, <see cref="NotSupportedException"/>
    /// is thrown if no GPU backend is available.
    /// </param>
    /// <exception cref="NotSupportedException">No backend could produce a frame on this machine.
    /// The message is the full trail, so a log line is enough to see what was tried.</exception>
    public static ScreenCaptureSelection Create(bool allowGdiFallback = true)
    {
        var attempts = new List<CaptureBackendAttempt>();

        // Order is priority: the first backend that starts and yields a plausible frame wins, and
        // later backends are never constructed.
        if (TryBackend("WGC/Direct3D11", () => new WgcScreenCapture(0), attempts, out var wgcWinner))
        {
            // The winner is non-null whenever TryBackend returns true, so the null-forgiving
            // operator only silences the out-parameter's nullable type.
            return new(wgcWinner!, attempts);
        }

        if (TryBackend("DXGI/DesktopDuplication", () => new DxgiDuplicationScreenCapture(0), attempts, out var dxgiWinner))
        {
            return new(dxgiWinner!, attempts);
        }

        // Checked after both GPU attempts, so with the fallback disabled the error trail lists
        // exactly the WGC and DXGI rejections.
        if (!allowGdiFallback)
        {
            throw new NotSupportedException(
                "No GPU capture backend is available and the GDI fallback is disabled. Tried: " +
                string.Join("; ", attempts.Select(a => $"{a.BackendName}: {a.Reason}")));
        }

        if (TryBackend("GDI/DIB", () => new GdiScreenCapture(null), attempts, out var gdiWinner))
        {
            return new(gdiWinner!, attempts);
        }

        // Reached only when every backend tried has failed; the message repeats each name and
        // reason in the order tried.
        throw new NotSupportedException(
            "No screen capture backend could produce a frame. Tried: " +
            string.Join("; ", attempts.Select(a => $"{a.BackendName}: {a.Reason}")));
    }

    /// <summary>
    /// Constructs one backend, proves it by pulling a frame, and records the outcome either way.
    /// </summary>
    /// <remarks>
    /// Constructing a capture session is not enough: a frame that is too small to be a screen, or
    /// a backend that reports no surface, is a failure and the next backend is tried.
    /// </remarks>
    private static bool TryBackend(
        string name,
        Func<IScreenCapture> construct,
        List<CaptureBackendAttempt> attempts,
        out IScreenCapture? capture)
    {
        // Cleared first so every false return leaves the out value null.
        capture = null;
        IScreenCapture? candidate = null;
        try
        {
            // Construction itself may throw; the catch below turns that into a recorded rejection
            // rather than letting it escape Create.
            candidate = construct();
            var probe = candidate.CaptureFrame();
            // A null frame counts as zero bytes. 16384 bytes is, for example, a 64x64 BGRA frame,
            // so anything smaller is rejected.
            if (probe is null || probe.Length < MinimumPlausibleFrameBytes)
            {
                var got = probe?.Length ?? 0;
                // Each rejected candidate is disposed before the next backend is tried, so a
                // failed backend never keeps its session open.
                candidate.Dispose();
                attempts.Add(new(name, false, $"constructed but returned a {got}-byte frame, which is not a screen"));
                return false;
            }

            // When the retry window yields nothing non-blank, the original blank probe stands and
            // the checks below still decide.
            if (IsUniformlyBlank(probe))
            {
                // A brand-new capture session may have no frame ready on its very first request
                // even though the surface is live. Give the session a moment before accepting the blank.
                probe = RetryForNonBlankFrame(candidate) ?? probe;
            }

            // Checked after the probe, so the reported size comes from a session that has already
            // produced a frame.
            if (candidate.Width <= 0 || candidate.Height <= 0)
            {
                candidate.Dispose();
                attempts.Add(new(name, false, $"reports a {candidate.Width}x{candidate.Height} surface"));
                return false;
            }

            // Records the backend's own BackendName rather than the label passed in, so the trail
            // shows what the instance reports.
            attempts.Add(new(candidate.BackendName, true, null));
            capture = candidate;
            return true;
        }
        catch (Exception ex)
        {
            // Disposal of a half-built candidate may itself throw; that is swallowed so the
            // original exception is the reason recorded.
            try
            {
                candidate?.Dispose();
            }
            catch
            {
            }

            // Any exception from construction or probing becomes a rejection, never a throw, so
            // the next backend still gets its turn.
            attempts.Add(new(name, false, Summarise(ex)));
            return false;
        }
    }

    /// <summary>
    /// True when the sampled bytes of the frame are all zero.
    /// </summary>
    /// <remarks>
    /// Samples rather than scanning the whole frame, so a handful of samples decides it in a
    /// fraction of the time a full pass would take.
    /// </remarks>
    private static bool IsUniformlyBlank(byte[] frame)
    {
        const int samples = 4096;
        // Aims at about 4096 samples: an 8 MB frame (1920x1080x4 = 8,294,400 bytes) gives a step
        // of 2025. Frames under 4096 bytes use a step of 1 and are fully scanned.
        var step = Math.Max(1, frame.Length / samples);
        // An empty frame never enters the loop and therefore counts as blank.
        for (int i = 0; i < frame.Length; i += step)
        {
            if (frame[i] != 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the first non-blank frame the capture produces within a short window, or null if it
    /// keeps producing blanks or fails.
    /// </summary>
    private static byte[]? RetryForNonBlankFrame(IScreenCapture capture)
    {
        // TickCount64 is monotonic and does not wrap, so the 500 ms window cannot be disturbed by
        // a clock change. With a 50 ms sleep first, that allows roughly ten more tries.
        var deadline = Environment.TickCount64 + 500;
        while (Environment.TickCount64 < deadline)
        {
            // Sleeps before each try, since the first attempt right after the blank probe would
            // likely see the same empty session.
            Thread.Sleep(50);
            try
            {
                var frame = capture.CaptureFrame();
                if (frame is not null && !IsUniformlyBlank(frame))
                {
                    return frame;
                }
            }
            catch
            {
                return null; // a hard error is a failure
            }
        }

        return null;
    }

    /// <summary>
    /// The exception as one line, with the inner cause appended when it adds something — enough
    /// for an operator to act on, short enough to survive into a log viewer.
    /// </summary>
    private static string Summarise(Exception ex)
    {
        var message = ex.Message;
        var inner = ex.InnerException;
        // Ordinal containment skips the inner message when the outer already quotes it, so the
        // same text is not printed twice.
        if (inner is not null && !message.Contains(inner.Message, StringComparison.Ordinal))
        {
            message = $"{message} ({inner.Message})";
        }

        // Caps the summary at 400 characters and adds an ellipsis when cut, keeping one attempt
        // from flooding the trail.
        return message.Length <= 400 ? message : message[..400] + "…";
    }
}

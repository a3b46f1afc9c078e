using AlneTia.Agent.ScreenCapture;
using Xunit;

namespace AlneTia.Agent.Tests;

public sealed class ScreenCaptureFactoryTests
{
    // There is no Windows here, so every backend refuses and Create reports the whole trail.
    [Fact]
    public void EveryRefusedBackendIsReportedInPriorityOrder()
    {
        var message = Assert.Throws<NotSupportedException>(() => ScreenCaptureFactory.Create()).Message;
        // WGC is tried first; the later backends are matched by their "; " separators to prove the
        // trail keeps priority order.
        var wgc = message.IndexOf("WGC/Direct3D11: Windows.Graphics.Capture is not supported", StringComparison.Ordinal);
        var dxgi = message.IndexOf("; DXGI/DesktopDuplication: ", StringComparison.Ordinal);
        var gdi = message.IndexOf("; GDI/DIB: ", StringComparison.Ordinal);
        Assert.True(wgc >= 0 && dxgi > wgc && gdi > dxgi, message);
        // Something must follow the GDI label, so even the last refusal carries a reason.
        Assert.True(message.Length > gdi + "; GDI/DIB: ".Length, message);
    }

    [Fact]
    public void WithoutTheGdiFallbackOnlyTheGpuBackendsAreTried()
    {
        var message = Assert.Throws<NotSupportedException>(() => ScreenCaptureFactory.Create(allowGdiFallback: false)).Message;
        Assert.Contains("WGC/Direct3D11: ", message);
        Assert.Contains("DXGI/DesktopDuplication: ", message);
        // With the fallback off, GDI is not merely skipped as a winner; it never enters the trail.
        Assert.DoesNotContain("GDI/DIB", message);
    }

    private sealed class TestCapture : IScreenCapture
    {
        public int Width => 64;
        public int Height => 64;
        public string BackendName => "GDI/DIB";
        public byte[] CaptureFrame() => new byte[Width * Height * 4];
        public void CaptureInto(byte[] destination) { }
        public void Dispose() { }
    }

    [Fact]
    public void DescribeNamesTheWinnerAndWhatItGotPast()
    {
        // A first attempt that succeeds leaves nothing to report, so Describe is just the winner's
        // name.
        var clean = new ScreenCaptureSelection(new TestCapture(), [new("GDI/DIB", true, null)]);
        Assert.Equal("GDI/DIB", clean.Describe());

        // Rejections follow the winner in parentheses, in the order tried, joined by "; ".
        var fallback = new ScreenCaptureSelection(new TestCapture(),
            [new("WGC/Direct3D11", false, "not supported"), new("DXGI/DesktopDuplication", false, "access lost"), new("GDI/DIB", true, null)]);
        Assert.Equal("GDI/DIB (WGC/Direct3D11 rejected: not supported; DXGI/DesktopDuplication rejected: access lost)", fallback.Describe());
    }
}

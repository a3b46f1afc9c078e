using System;
using System.Threading;
using AlneTia.Agent.ScreenCapture;
using AlneTia.Agent.SessionHelper;

using var monitor = new SessionLockMonitor();
monitor.LockStateChanged += locked => Console.WriteLine($"Session lock state changed: locked={locked}");
monitor.Start();
Console.WriteLine($"Session locked: {monitor.IsLocked}");

// Stays null when every backend refuses; the helper then only reports lock changes until Ctrl+C.
IScreenCapture? capture = null;
try
{
    var selection = ScreenCaptureFactory.Create();
    capture = selection.Capture;
    Console.WriteLine($"Capture backend: {selection.Describe()}, {capture.Width}x{capture.Height}");
}
catch (NotSupportedException ex)
{
    Console.WriteLine(ex.Message);
    var note = SessionRenderState.DiagnoseIfNotRendering();
    if (note is not null) Console.WriteLine(note);
}

using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) =>
{
    // Cancelling the default termination lets Wait return, so the capture and the using
    // declarations are disposed.
    e.Cancel = true;
    stop.Set();
};
stop.Wait();
capture?.Dispose();

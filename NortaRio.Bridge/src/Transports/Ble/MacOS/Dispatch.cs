using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace NortaRio.Bridge.Transports.Ble.MacOS;

/// <summary>
/// One serial libdispatch queue. The central manager is made on it, so CoreBluetooth delivers
/// every callback there, and every call into CoreBluetooth is posted to it as well; nothing
/// touches the radio from two threads at once.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class Dispatch
{
    private const string Library = "/usr/lib/system/libdispatch.dylib";

    // The trampoline libdispatch calls with the GCHandle of the work as its context.
    private static readonly nint Trampoline = typeof(Dispatch)
        .GetMethod(nameof(Run), BindingFlags.NonPublic | BindingFlags.Static)!
        .MethodHandle.GetFunctionPointer();

    public Dispatch(string label)
    {
        // No attributes makes a serial queue.
        Handle = dispatch_queue_create(label, nint.Zero);
    }

    /// <summary>The dispatch_queue_t, for initWithDelegate:queue:.</summary>
    public nint Handle { get; }

    /// <summary>
    /// Runs the work on the queue and completes once it has run; a failure comes back through the
    /// task. The work's result is only there so a message send can be the whole lambda.
    /// </summary>
    public Task RunAsync(Func<nint> work)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try
            {
                work();
                done.TrySetResult();
            }
            catch (Exception error)
            {
                done.TrySetException(error);
            }
        });
        return done.Task;
    }

    /// <summary>Queues the work and returns at once.</summary>
    public void Post(Action work)
    {
        var handle = GCHandle.Alloc(work);
        dispatch_async_f(Handle, GCHandle.ToIntPtr(handle), Trampoline);
    }

    [UnmanagedCallersOnly]
    private static void Run(nint context)
    {
        var handle = GCHandle.FromIntPtr(context);
        var work = (Action)handle.Target!;
        handle.Free();

        // Whatever the work autoreleases is let go when it ends.
        var pool = ObjC.PushAutoreleasePool();
        try
        {
            work();
        }
        catch (Exception)
        {
            // A managed exception must not unwind into libdispatch; posted work has nobody to
            // report to, and RunAsync catches its own.
        }
        finally
        {
            ObjC.PopAutoreleasePool(pool);
        }
    }

    [DllImport(Library)]
    private static extern nint dispatch_queue_create(string label, nint attributes);

    [DllImport(Library)]
    private static extern void dispatch_async_f(nint queue, nint context, nint work);
}

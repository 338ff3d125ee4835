/*
 * Runs in the xUnit "3D models" collection, so it never runs in parallel with the other tests in
 * that collection. It walks the native viewer lifecycle. Before initialization, Tick returns false
 * and Show fails with -999. After initialization, windows open, a point cloud is displayed and
 * Tick returns true. Unknown windows fail with -5 and bad arguments with -3. After shutdown, Tick
 * returns false again.
 */
using ProcessCore;

namespace ShapeMatch.Tests;

[Collection("3D models")]
public class DisplayTests
{
    [Fact]
    public void WindowLifecycleAndItsErrors()
    {
        Assert.False(ProcessCoreNative.TickProcessCoreCS());
        Assert.Equal(-999, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.Show3DWindowCS("viewer")).ErrorCode);
        ProcessCoreNative.InitializeProcessCoreCS();
        ProcessCoreNative.CreateObject3DModelFromPointCloudCS([0, 0, 0, 1, 1, 1], 2, "shown");
        ProcessCoreNative.Show3DWindowCS("viewer");
        var handle = ProcessCoreNative.CreateViewerWindowCS("embedded", 320, 240);
        Assert.NotEqual(0, handle);
        // Creating a viewer window under a name that already exists returns the same handle.
        Assert.Equal(handle, ProcessCoreNative.CreateViewerWindowCS("embedded", 320, 240));
        ProcessCoreNative.DisplayPointCloudCS("viewer", "shown", 2, "#FF8800");
        Assert.True(ProcessCoreNative.TickProcessCoreCS());

        Assert.Equal(-5, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.DisplayPointCloudCS("no window", "shown")).ErrorCode);
        // A colour given as a name rather than in the "#RRGGBB" form is rejected with -3.
        Assert.Equal(-3, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.DisplayPointCloudCS("viewer", "shown", 1, "purple")).ErrorCode);
        Assert.Equal(-3, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.DisplayPlaneCS("viewer", "shown")).ErrorCode);
        ProcessCoreNative.RemoveDisplayElementCS("viewer", "shown");

        ProcessCoreNative.CloseAllViewerWindowsCS();
        // After all windows are closed, "viewer" no longer exists, yet Tick still returns true
        // until shutdown.
        Assert.Equal(-5, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.Close3DWindowCS("viewer")).ErrorCode);
        Assert.True(ProcessCoreNative.TickProcessCoreCS());
        ProcessCoreNative.ShutdownProcessCoreCS();
        Assert.False(ProcessCoreNative.TickProcessCoreCS());
    }
}

/*
 * Tests the native 3D model store, which holds point clouds by name. Models are built from xyz
 * arrays, depth maps or files, read back as flat x, y, z float arrays, then selected, clipped,
 * moved with homogeneous matrices and freed. The class shares the "3D models" collection with
 * PlaneTests, so xUnit never runs them in parallel and FreeAll3DModelsCS cannot remove another
 * test's models mid-run.
 */
using ProcessCore;

namespace ShapeMatch.Tests;

/// <summary>The 3D tests share one collection because freeing all models would reach the others.</summary>
[Collection("3D models")]
public class Model3DTests
{
    /// <summary>
    /// Each axis gets a different resolution and offset, so the expected points show which value is
    /// applied to which axis.
    /// </summary>
    private static readonly PointCloudContext Context = new()
    {
        XResolution = 0.5f, YResolution = 2, ZResolution = 10, XOffset = 1, YOffset = 2, ZOffset = 3
    };

    /// <summary>
    /// The point count is the array length divided by three, one x, y, z triple per point.
    /// </summary>
    private static void Create(string name, params float[] xyz) =>
        ProcessCoreNative.CreateObject3DModelFromPointCloudCS(xyz, xyz.Length / 3, name);

    /// <summary>Stores a one-channel float image through a PFM file (rows bottom to top, little-endian).</summary>
    internal static string LoadFloatImage(string name, float[] values, int width, int height)
    {
        var path = Path.Combine(TestImages.TempDirectory(), name + ".pfm");
        // PFM stores the bottom row first, so rows are emitted in reverse. The header's -1.0 scale
        // marks the floats, written by BitConverter in host byte order, as little-endian.
        var rows = Enumerable.Range(0, height).Reverse().SelectMany(r => values.Skip(r * width).Take(width));
        File.WriteAllBytes(path, System.Text.Encoding.ASCII.GetBytes($"Pf\n{width} {height}\n-1.0\n")
            .Concat(rows.SelectMany(BitConverter.GetBytes)).ToArray());
        ProcessCoreNative.ReadImageCS(path, name);
        return name;
    }

    [Fact]
    public void DepthMapGivesOnePointPerFinitePixel()
    {
        float[] depth = [1, float.NaN, 3, 4, 5, float.PositiveInfinity];
        // A pixel (col, row) with depth d becomes (col*0.5+1, row*2+2, d*10+3), and the NaN and
        // infinite pixels give no point. For example, pixel 4 at (1, 1) with depth 5 becomes (1.5,
        // 4, 53).
        float[] expected = [1, 2, 13, 2, 2, 33, 1, 4, 43, 1.5f, 4, 53];
        ProcessCoreNative.CreateObject3DModelFromDepthMapCS(depth, 3, 2, "depth data", Context);
        Assert.Equal(expected, ProcessCoreNative.Get3DModelPointsCS("depth data"));
        ProcessCoreNative.CreateObject3DModelFromDepthMapCS(LoadFloatImage("depth image", depth, 3, 2), "depth image", Context);
        Assert.Equal(expected, ProcessCoreNative.Get3DModelPointsCS("depth image"));
        // A zero Z resolution is rejected.
        Assert.Equal(-3, Assert.Throws<ProcessCoreException>(() =>
            ProcessCoreNative.CreateObject3DModelFromDepthMapCS(depth, 3, 2, "x", Context with { ZResolution = 0 })).ErrorCode);
    }

    [Fact]
    public void PointsReadBackAndRoundTripThroughFiles()
    {
        float[] xyz = [0, 0, 0, 1, 2, 3, -4, 5.5f, 6];
        Create("cloud", xyz);
        Assert.Equal(3, ProcessCoreNative.Get3DModelPointCountCS("cloud"));
        Assert.Equal(xyz, ProcessCoreNative.Get3DModelPointsCS("cloud"));
        var buffer = new float[9];
        var count = 3;
        // count passes a capacity in points, so 3 fits nine floats. The next check shows that a
        // capacity of 2 gives -2.
        ProcessCoreNative.Get3DModelPointsCS("cloud", buffer, ref count);
        Assert.Equal(xyz, buffer);
        count = 2;
        Assert.Equal(-2, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.Get3DModelPointsCS("cloud", buffer, ref count)).ErrorCode);

        var dir = TestImages.TempDirectory();
        // Both PLY and PCD round-trip, and the upper-case extension is still recognised.
        foreach (var file in new[] { "cloud.ply", "cloud.PCD" })
        {
            ProcessCoreNative.WriteObject3DModelToFileCS("cloud", Path.Combine(dir, file));
            ProcessCoreNative.ReadObject3DModelFromFileCS(Path.Combine(dir, file), file);
            Assert.Equal(xyz, ProcessCoreNative.Get3DModelPointsCS(file));
        }
        // An unknown extension such as .txt is rejected with -3.
        Assert.Equal(-3, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.WriteObject3DModelToFileCS("cloud", Path.Combine(dir, "c.txt"))).ErrorCode);
        Assert.Equal(-1, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.ReadObject3DModelFromFileCS(Path.Combine(dir, "none.ply"), "x")).ErrorCode);
    }

    [Fact]
    public void SelectionAndClippingKeepTheMatchingPoints()
    {
        Create("grid", 0, 0, 1, 4, 0, 2, 0, 4, 3, 1, 1, 4);
        // Keeps points whose z lies in [2, 3] inclusive. From z = 1, 2, 3, 4 that leaves the
        // second and third points.
        ProcessCoreNative.SelectObject3DModelPointsCS("grid", "z", 2, 3, "middle");
        Assert.Equal(new float[] { 4, 0, 2, 0, 4, 3 }, ProcessCoreNative.Get3DModelPointsCS("middle"));
        var axis = Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.SelectObject3DModelPointsCS("grid", "Q", 0, 1, "x"));
        Assert.Equal(-2, axis.ErrorCode);
        Assert.Contains("点筛选轴无效", axis.Message);

        // The three vertices (-1,-1), (4,-1), (-1,4) form a triangle bounded by x + y = 3. (0,0)
        // and (1,1) fall inside, while (4,0) and (0,4) do not.
        ProcessCoreNative.ClipObject3DModelWithRegionCS("grid", [-1, 4, -1], [-1, -1, 4], 3, "clipped");
        Assert.Equal(new float[] { 0, 0, 1, 1, 1, 4 }, ProcessCoreNative.Get3DModelPointsCS("clipped"));
    }

    [Fact]
    public void HomMat3DTransformsAndInvertsAPoint()
    {
        Create("point", 1, 0, 0);
        // 90 degrees about Z, column-major: X goes to Y.
        var fromMatrix = ProcessCoreNative.CreateHomMat3DCS([0, 1, 0, -1, 0, 0, 0, 0, 1], [10, 20, 30]);
        var fromEuler = ProcessCoreNative.CreateHomMat3DCS([0, 0, (float)(Math.PI / 2)], [10, 20, 30], ProcessCoreNative.HOM_ROT_EULER_XYZ);
        for (var i = 0; i < 7; i++) Assert.Equal(fromMatrix[i], fromEuler[i], 5);
        ProcessCoreNative.TransformObject3DModelCS("point", fromMatrix, "moved");
        var moved = ProcessCoreNative.Get3DModelPointsCS("moved");
        Assert.Equal(new[] { 10.0, 21, 30 }, moved.Select(v => Math.Round(v, 4)));
        ProcessCoreNative.TransformObject3DModelCS("moved", ProcessCoreNative.InvertHomMat3DCS(fromMatrix), "back");
        Assert.Equal(new[] { 1.0, 0, 0 }, ProcessCoreNative.Get3DModelPointsCS("back").Select(v => Math.Round(v, 4) + 0));
        // A diagonal entry of 2 does not make a rotation matrix, so it is rejected.
        Assert.Equal(-3, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.CreateHomMat3DCS([2, 0, 0, 0, 1, 0, 0, 0, 1], [0, 0, 0])).ErrorCode);
        // A matrix needs nine values; three are enough only for the Euler angles.
        Assert.Throws<ArgumentException>(() => ProcessCoreNative.CreateHomMat3DCS([0, 0, 1], [0, 0, 0]));
    }

    [Fact]
    public void RecycledAndFreedModelsAreUnknown()
    {
        // After the pool is initialised, a recycled model's name becomes unknown. The next checks
        // show that a pool size of 0 is rejected.
        ProcessCoreNative.InitializePointCloudPoolCS(100);
        Create("recycled", 1, 2, 3);
        ProcessCoreNative.Recycle3DModelCS("recycled");
        Assert.Equal(-1, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.Get3DModelPointCountCS("recycled")).ErrorCode);
        Assert.Equal(-3, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.InitializePointCloudPoolCS(0)).ErrorCode);
        Create("freed", 1, 2, 3);
        // FreeAll3DModelsCS removes every model in the store, including ones made by other tests.
        ProcessCoreNative.FreeAll3DModelsCS();
        Assert.Equal(-1, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.Get3DModelPointCountCS("freed")).ErrorCode);
    }
}

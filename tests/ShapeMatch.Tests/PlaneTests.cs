/*
 * Tests plane work on native 3D models: RANSAC and least-squares fitting, plane models built from
 * coefficients and their poses, grid triangulation of organized clouds, and projection onto a
 * plane as a float depth image. Plane coefficients are (a, b, c, d) for ax + by + cz + d = 0.
 * Triangle counts are read from the PLY header that WriteObject3DModelToFileCS produces. The class
 * is in the same collection as Model3DTests because both use the shared model store.
 */
using ProcessCore;

namespace ShapeMatch.Tests;

[Collection("3D models")]
public class PlaneTests
{
    /// <summary>
    /// With unit resolutions and zero offsets, depth pixel (c, r) becomes the point (c, r, depth).
    /// </summary>
    private static readonly PointCloudContext Unit = new() { XResolution = 1, YResolution = 1, ZResolution = 1 };

    private static float[] Points(IEnumerable<(double X, double Y, double Z)> points) =>
        points.SelectMany(p => new[] { (float)p.X, (float)p.Y, (float)p.Z }).ToArray();

    private static void Create(string name, float[] xyz) => ProcessCoreNative.CreateObject3DModelFromPointCloudCS(xyz, xyz.Length / 3, name);

    private static int TriangleCount(string model)
    {
        var path = Path.Combine(TestImages.TempDirectory(), model + ".ply");
        ProcessCoreNative.WriteObject3DModelToFileCS(model, path);
        var header = File.ReadLines(path, System.Text.Encoding.ASCII).TakeWhile(l => l != "end_header");
        // Returns the third token of the header's "element face N" line.
        return int.Parse(header.Single(l => l.StartsWith("element face")).Split(' ')[2]);
    }

    [Fact]
    public void RansacAndLeastSquaresRecoverThePlane()
    {
        // z = 0.1x - 0.2y + 1, so the unit normal with c >= 0 is (-0.1, 0.2, 1) / |.| and d = -1 / |.|.
        var length = Math.Sqrt(1.05);
        double[] expected = [-0.1 / length, 0.2 / length, 1 / length, -1 / length];
        var random = new Random(1);
        // A 20x20 grid with 0.5 spacing covers x and y from 0 to 9.5.
        var grid = Enumerable.Range(0, 400).Select(i => (X: i % 20 * 0.5, Y: i / 20 * 0.5)).ToList();
        // The noise stays within ±0.002 of the plane. The 30 extra points have z from 5 upward,
        // while the plane is only 0.6 + 0.03i at those places, so the fit must leave them out.
        var noisy = grid.Select(p => (p.X, p.Y, 0.1 * p.X - 0.2 * p.Y + 1 + (random.NextDouble() - 0.5) * 0.004))
            .Concat(Enumerable.Range(0, 30).Select(i => (X: i * 0.3, Y: 2.0, Z: 5.0 + i)));
        Create("noisy", Points(noisy));
        var plane = ProcessCoreNative.FitPlaneToObject3DModelCS("noisy", "inliers", 0.01f, 3, 1000);
        for (var i = 0; i < 4; i++) Assert.InRange(plane[i] - expected[i], -0.01, 0.01);
        // Exactly the 400 grid points are stored as inliers.
        Assert.Equal(400, ProcessCoreNative.Get3DModelPointCountCS("inliers"));

        // This keeps the 3x3 subgrid with x, y in {0, 0.5, 1}, placed exactly on the plane.
        Create("exact", Points(grid.Where(p => p.X <= 1 && p.Y <= 1).Select(p => (p.X, p.Y, 0.1 * p.X - 0.2 * p.Y + 1))));
        var fitted = ProcessCoreNative.FitPlaneToObject3DModelLeastSquaresCS("exact");
        for (var i = 0; i < 4; i++) Assert.Equal(expected[i], fitted[i], 6);

        // A third argument of 0 gives -5 with the fitting-specific message.
        var bad = Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.FitPlaneToObject3DModelCS("noisy", "x", 0));
        Assert.Equal(-5, bad.ErrorCode);
        Assert.Contains("平面拟合参数无效", bad.Message);
        // No point has z in [100, 200], so the "empty" model has no points, and fitting it gives
        // -6.
        ProcessCoreNative.SelectObject3DModelPointsCS("noisy", "Z", 100, 200, "empty");
        Assert.Equal(-6, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.FitPlaneToObject3DModelCS("empty", "x")).ErrorCode);
        Create("line", [0, 0, 0, 1, 1, 1, 2, 2, 2]);
        // Collinear points fix no plane, and the least-squares fit gives -7.
        Assert.Equal(-7, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.FitPlaneToObject3DModelLeastSquaresCS("line")).ErrorCode);
    }

    [Fact]
    public void PlaneModelPoseHasTheOriginAndTheNormal()
    {
        // c < 0 is flipped towards +Z.
        ProcessCoreNative.CreatePlaneModelFromCoefficientsCS([0.1, -0.2, -1, 1], "pose plane", [0, 0, 10, 10]);
        // The plane model over the extent (0, 0) to (10, 10) has 101 points on each side.
        Assert.Equal(101 * 101, ProcessCoreNative.Get3DModelPointCountCS("pose plane"));
        Create("frame", [0, 0, 0, 0, 0, 1]);
        ProcessCoreNative.TransformObject3DModelCS("frame", ProcessCoreNative.PlaneToHomMat3DCS("pose plane"), "frame in world");
        var moved = ProcessCoreNative.Get3DModelPointsCS("frame in world");
        var length = Math.Sqrt(1.05);
        // The frame's origin lands at the centre of the extent, (5, 5), on the plane at z = 0.1*5
        // - 0.2*5 + 1 = 0.5. Its point (0, 0, 1) lands one unit along the normal from there.
        double[] expected = [5, 5, 0.5, 5 - 0.1 / length, 5 + 0.2 / length, 0.5 + 1 / length];
        for (var i = 0; i < 6; i++) Assert.Equal(expected[i], moved[i], 4);
        // A model not made as a plane has no plane pose and is rejected.
        Assert.Equal(-3, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.PlaneToHomMat3DCS("frame")).ErrorCode);
        // A plane with c = 0 is vertical and is rejected.
        Assert.Equal(-3, Assert.Throws<ProcessCoreException>(() =>
            ProcessCoreNative.CreatePlaneModelFromCoefficientsCS([1, 0, 0, 1], "vertical", [0, 0, 1, 1])).ErrorCode);
    }

    [Fact]
    public void GridTriangulationSkipsHoles()
    {
        var depth = Enumerable.Repeat(1f, 12).ToArray();
        ProcessCoreNative.CreateObject3DModelFromDepthMapCS(depth, 4, 3, "full", Unit);
        ProcessCoreNative.TriangulateObject3DModelWithGridCS("full", 4, 3, "full mesh");
        // The 4x3 grid has 3x2 = 6 cells with two triangles each, so 12 triangles.
        Assert.Equal(12, TriangleCount("full mesh"));
        depth[5] = float.NaN;
        ProcessCoreNative.CreateObject3DModelFromDepthMapCS(depth, 4, 3, "holed", Unit);
        ProcessCoreNative.TriangulateObject3DModelWithGridCS("holed", 4, 3, "holed mesh");
        // With pixel 5, at (1, 1), missing, the 6 triangles that use it are dropped, which leaves
        // 6.
        Assert.Equal(6, TriangleCount("holed mesh"));

        // A file cloud of width x height points is the grid in row order; its NaN point is a hole.
        var pcd = Path.Combine(TestImages.TempDirectory(), "organized.pcd");
        // WIDTH 4 and HEIGHT 3 make the cloud organized, and point i sits at (i % 4, i / 4, 1),
        // with index 5 missing.
        File.WriteAllLines(pcd, new[] { "VERSION 0.7", "FIELDS x y z", "SIZE 4 4 4", "TYPE F F F", "COUNT 1 1 1",
            "WIDTH 4", "HEIGHT 3", "VIEWPOINT 0 0 0 1 0 0 0", "POINTS 12", "DATA ascii" }
            .Concat(Enumerable.Range(0, 12).Select(i => i == 5 ? "nan nan nan" : $"{i % 4} {i / 4} 1")));
        ProcessCoreNative.ReadObject3DModelFromFileCS(pcd, "organized");
        ProcessCoreNative.TriangulateObject3DModelWithGridCS("organized", 4, 3, "organized mesh");
        Assert.Equal(6, TriangleCount("organized mesh"));
        // The same 12 points with width and height swapped are rejected.
        Assert.Equal(-3, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.TriangulateObject3DModelWithGridCS("full", 3, 4, "x")).ErrorCode);
    }

    [Fact]
    public void ProjectionsKeepHeightsNotAboveThePlane()
    {
        // With the flipped sign this is the plane z = 0.3x + 2. Projecting it onto itself should
        // give heights near 0, with -5 marking the pixels no point reaches.
        ProcessCoreNative.CreatePlaneModelFromCoefficientsCS([0.3, 0, -1, 2], "tilted", [0, 0, 10, 10]);
        ProcessCoreNative.ProjectObject3DModelToPlaneCS("tilted", "tilted", "tilted depth", "tilted x", null, -5);
        ProcessCoreNative.GetImageInfoCS("tilted depth", out var width, out _, out _, out _);
        var depth = ProcessCoreNative.GetImageDataCS("tilted depth");
        // The depth bytes are 4-byte floats. Pixels left at the -5 fill are dropped before the
        // checks.
        var valid = Enumerable.Range(0, depth.Length / 4).Select(i => BitConverter.ToSingle(depth, 4 * i)).Where(v => v != -5).ToList();
        Assert.True(valid.Count > width * 50, $"{valid.Count} filled pixels");
        Assert.All(valid, v => Assert.InRange(v, -1e-4, 1e-4));
        // The second output image increases along the row from column 0 to column 1.
        Assert.True(ProcessCoreNative.GetImagePixelValueCS("tilted x", 1, 0) > ProcessCoreNative.GetImagePixelValueCS("tilted x", 0, 0));

        // A point at positive plane Z is invalid, even where it is above a valid one.
        ProcessCoreNative.CreatePlaneModelFromCoefficientsCS([0, 0, 1, 0], "ground", [0, 0, 7, 2]);
        // Over z = 0, pixel (0, 0) receives -1 from below and 2 from above, and only the -1 is
        // kept.
        Create("below and above", [0, 0, -1, 0, 0, 2, 1, 0, 3]);
        ProcessCoreNative.ProjectObject3DModelToPlaneCS("below and above", "ground", "signed depth");
        ProcessCoreNative.GetImageInfoCS("signed depth", out width, out _, out _, out _);
        Assert.Equal(-1, ProcessCoreNative.GetImagePixelValueCS("signed depth", 0, 0));
        // With no fill value passed, the far column, which has no valid height, reads -0.01.
        Assert.Equal(-0.01f, ProcessCoreNative.GetImagePixelValueCS("signed depth", width - 1, 0));

        // Two levels, z = -1 for x < 4 and z = 3 (invalid) from x = 4, over the plane z = 0.
        var levels = Enumerable.Range(0, 24).Select(i => i % 8 < 4 ? -1f : 3f).ToArray();
        // With Unit, columns 0 to 3 sit at z = -1 and columns 4 to 7 at z = 3. Triangulating the
        // grid turns it into a mesh for ray projection.
        ProcessCoreNative.CreateObject3DModelFromDepthMapCS(levels, 8, 3, "steps", Unit);
        ProcessCoreNative.TriangulateObject3DModelWithGridCS("steps", 8, 3, "steps mesh");
        var (x, y) = ProcessCoreNative.ProjectObject3DModelToPlaneWithRayCS("steps mesh", "ground", "steps depth", 0.5f, 0.5f);
        Assert.Equal((-3.5, -1.0), (x, y));
        // Pixel (2, 2) lies over the lower step and reads -1. The next check shows that pixel (13,
        // 2), over the invalid step, reads the -0.01 default.
        Assert.Equal(-1, ProcessCoreNative.GetImagePixelValueCS("steps depth", 2, 2), 4);
        Assert.Equal(-0.01f, ProcessCoreNative.GetImagePixelValueCS("steps depth", 13, 2));

        // A range of a whole number of steps keeps its last row and column.
        var centred = new PointCloudContext { XResolution = 1, YResolution = 1, ZResolution = 1, XOffset = -1, YOffset = -0.5f };
        ProcessCoreNative.CreateObject3DModelFromDepthMapCS(Enumerable.Repeat(-1f, 6).ToArray(), 3, 2, "span", centred);
        ProcessCoreNative.TriangulateObject3DModelWithGridCS("span", 3, 2, "span mesh");
        ProcessCoreNative.CreatePlaneModelFromCoefficientsCS([0, 0, 1, 0], "centred", [-1, -0.5f, 1, 0.5f]);
        ProcessCoreNative.ProjectObject3DModelToPlaneWithRayCS("span mesh", "centred", "span depth", 0.05f, 0.05f);
        ProcessCoreNative.GetImageInfoCS("span depth", out width, out var height, out _, out _);
        // With a 0.05 step, 2/0.05 = 40 steps give 41 columns and 1/0.05 = 20 steps give 21 rows,
        // so the last row and column are included.
        Assert.Equal((41, 21), (width, height));
        // "steps" is the untriangulated cloud, which ray projection rejects.
        Assert.Equal(-3, Assert.Throws<ProcessCoreException>(() =>
            ProcessCoreNative.ProjectObject3DModelToPlaneWithRayCS("steps", "ground", "x")).ErrorCode);
    }
}

/*
 * Tests 2D shape matching on synthetic images from TestImages. A model is trained from a 100x90
 * shape, copies are placed into larger images with known poses, and what
 * FindShapeModelsFromArrayCS returns is compared against those poses. Options start from the
 * default with MinScore 0.7, and single fields are changed with `with`.
 */
using ProcessCore;

namespace ShapeMatch.Tests;

public class ShapeModelTests
{
    private static readonly ShapeImageArray Model = TestImages.Shape(100, 90);

    private static ShapeMatchOptions Options(float minScore = 0.7f) =>
        ShapeMatchOptions.Default with { MinScore = minScore };

    private static string Train(string name, ShapeImageArray? mask = null)
    {
        // The mask, when given, limits which part of the training image the model may use.
        ProcessCoreNative.CreateShapeModelFromArrayCS(Model, name, ShapeModelCreateOptions.Default, mask);
        return name;
    }

    [Fact]
    public void FindsARotatedShiftedCopyWithItsTransform()
    {
        var model = Train("rotated");
        // (49.5, 44.5) is (99/2, 89/2), the middle of the 100x90 model, and it is placed at (170,
        // 110) rotated by 30 degrees.
        var pose = TestImages.Pose(49.5, 44.5, 170, 110, 30);
        var search = TestImages.Place(Model, pose, 320, 240);

        var results = ProcessCoreNative.FindShapeModelsFromArrayCS(search, model, Options());

        var result = Assert.Single(results);
        Assert.InRange(result.Angle, 29, 31);
        Assert.InRange(result.CenterX, 169, 171);
        Assert.InRange(result.CenterY, 109, 111);
        Assert.True(result.Score >= 0.8, $"score {result.Score}");
        // The transform is rebuilt from the result and the model size. Both corners must land
        // within 2 pixels of where the true pose puts them.
        var found = ProcessCoreNative.GetShapeMatchTransformCS(result, 100, 90);
        foreach (var corner in new[] { new AffinePoint2D(0, 0), new AffinePoint2D(99, 89) })
        {
            var expected = ProcessCoreNative.AffineTransPointCS(pose, corner);
            var actual = ProcessCoreNative.AffineTransPointCS(found, corner);
            Assert.InRange(actual.X - expected.X, -2, 2);
            Assert.InRange(actual.Y - expected.Y, -2, 2);
        }
    }

    [Fact]
    public void CountsPolarityAndScaleFollowTheOptions()
    {
        var model = Train("options");
        var first = TestImages.Place(Model, TestImages.Pose(49.5, 44.5, 80, 80, 0), 360, 180);
        var second = TestImages.Place(Model, TestImages.Pose(49.5, 44.5, 260, 90, -45), 360, 180);
        // The pixelwise maximum overlays the two placements in one image.
        var two = new ShapeImageArray(first.Data.Zip(second.Data, Math.Max).ToArray(), 360, 180);
        Assert.Equal(2, ProcessCoreNative.FindShapeModelsFromArrayCS(two, model, Options()).Length);
        Assert.Single(ProcessCoreNative.FindShapeModelsFromArrayCS(two, model, Options() with { MaxTargets = 1 }));
        // A ScaleStep of 0 still finds the unscaled copy.
        Assert.Single(ProcessCoreNative.FindShapeModelsFromArrayCS(first, model, Options() with { ScaleStep = 0 }));

        var inverted = new ShapeImageArray(first.Data.Select(v => (byte)(255 - v)).ToArray(), 360, 180);
        // Inverted intensities find no match while polarity is used, and do match once it is
        // ignored.
        Assert.Empty(ProcessCoreNative.FindShapeModelsFromArrayCS(inverted, model, Options() with { UsePolarity = 1 }));
        Assert.Single(ProcessCoreNative.FindShapeModelsFromArrayCS(inverted, model, Options() with { UsePolarity = 0 }));

        var larger = TestImages.Place(Model, TestImages.Pose(49.5, 44.5, 150, 120, 0, 1.2), 300, 240);
        var scaled = Assert.Single(ProcessCoreNative.FindShapeModelsFromArrayCS(larger, model,
            Options() with { ScaleMin = 0.8f, ScaleMax = 1.3f, ScaleStep = 0.1f }));
        // The copy is placed at scale 1.2 and must be found within ±0.06 of it.
        Assert.InRange(scaled.Scale, 1.14, 1.26);
    }

    [Fact]
    public void MaskConfinesTheContour()
    {
        var mask = new byte[100 * 90];
        // The mask is 1 only in columns x < 50.
        for (var i = 0; i < mask.Length; i++) mask[i] = (byte)(i % 100 < 50 ? 1 : 0);
        var contour = ProcessCoreNative.GetShapeModelContourCS(Train("masked", new ShapeImageArray(mask, 100, 90)));
        Assert.Equal(100, contour.Width);
        Assert.NotEmpty(contour.Fine);
        Assert.All(contour.Fine, p => Assert.True(p.X < 50));
        // Without a mask, the contour reaches past x = 60, so the earlier limit comes from the
        // mask.
        Assert.Contains(ProcessCoreNative.GetShapeModelContourCS(Train("whole")).Fine, p => p.X > 60);
    }

    [Fact]
    public void WrittenModelReadBackFindsTheSameResults()
    {
        var model = Train("written");
        var path = Path.Combine(Path.GetTempPath(), $"shape-{Guid.NewGuid():N}.pcsm");
        ProcessCoreNative.WriteShapeModelCS(model, path);
        ProcessCoreNative.ReadShapeModelCS(path, "read back");
        var search = TestImages.Place(Model, TestImages.Pose(49.5, 44.5, 120, 100, 75), 240, 200);
        // The model read back from file must return results equal to the original's.
        Assert.Equal(ProcessCoreNative.FindShapeModelsFromArrayCS(search, model, Options()),
            ProcessCoreNative.FindShapeModelsFromArrayCS(search, "read back", Options()));
        // A top level beyond what a model file holds is kept within it, so the model reads back.
        ProcessCoreNative.CreateShapeModelFromArrayCS(TestImages.Shape(600, 560, 8), "deep",
            ShapeModelCreateOptions.Default with { PyramidLevel = 6 });
        ProcessCoreNative.WriteShapeModelCS("deep", path);
        ProcessCoreNative.ReadShapeModelCS(path, "deep read back");

        // A file cut to 30 bytes is rejected with -3, and once the file is deleted, reading gives
        // -1.
        File.WriteAllBytes(path, File.ReadAllBytes(path).Take(30).ToArray());
        Assert.Equal(-3, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.ReadShapeModelCS(path, "x")).ErrorCode);
        File.Delete(path);
        Assert.Equal(-1, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.ReadShapeModelCS(path, "x")).ErrorCode);
    }

    [Fact]
    public void FlatImageAndUnknownModelFail()
    {
        // A blank image gives nothing to build a model from, so creation is rejected.
        var flat = new ShapeImageArray(TestImages.Blank(50, 50), 50, 50);
        Assert.Equal(-3, Assert.Throws<ProcessCoreException>(() =>
            ProcessCoreNative.CreateShapeModelFromArrayCS(flat, "flat", ShapeModelCreateOptions.Default)).ErrorCode);
        Assert.Equal(-1, Assert.Throws<ProcessCoreException>(() =>
            ProcessCoreNative.FindShapeModelsFromArrayCS(flat, "no such model", Options())).ErrorCode);
    }

    [Fact]
    public void MoreThanSixtyFourResultsGoThroughTheResize()
    {
        ProcessCoreNative.CreateShapeModelFromArrayCS(TestImages.Shape(30, 28, 0.35), "small", ShapeModelCreateOptions.Default);
        var data = TestImages.Blank(10 * 34, 7 * 32);
        // Draws 70 copies, one per 34x32 cell of a 10x7 grid, with copy i centred at (i % 10 * 34
        // + 16.5, i / 10 * 32 + 15.5).
        for (var i = 0; i < 70; i++) TestImages.Draw(data, 340, i % 10 * 34 + 16.5, i / 10 * 32 + 15.5, 0.35);
        var results = ProcessCoreNative.FindShapeModelsFromArrayCS(new ShapeImageArray(data, 340, 224), "small",
            Options() with { AngleRange = 0 });
        // All 70 matches come back, more than 64.
        Assert.Equal(70, results.Length);
    }
}

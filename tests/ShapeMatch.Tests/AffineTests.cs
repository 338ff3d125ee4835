/*
 * Checks ProcessCoreNative's affine helpers through worked numbers: composing and inverting
 * matrices, moving points, building the matrix that places a trained model on a match, and warping
 * an image. It also checks that invalid input fails with a ProcessCoreException carrying error
 * code -3 and the native function name.
 */
using ProcessCore;

namespace ShapeMatch.Tests;

public class AffineTests
{
    [Fact]
    public void ComposedTransformInvertsBackToThePoint()
    {
        // This matrix sends (x, y) to (-y, x), so (3, 4) becomes (-4, 3), and the shift then gives
        // (1, 1). That result shows the first argument is applied first.
        var rotate = new AffineMatrix2D { M11 = 0, M12 = -1, M21 = 1, M22 = 0 };
        var shift = AffineMatrix2D.Identity;
        shift.M13 = 5;
        shift.M23 = -2;
        var both = ProcessCoreNative.ComposeAffineTransform2DCS(rotate, shift);
        var moved = ProcessCoreNative.AffineTransPointCS(both, new AffinePoint2D(3, 4));
        Assert.Equal(new AffinePoint2D(1, 1), moved);
        var back = ProcessCoreNative.AffineTransPointsCS(ProcessCoreNative.InvertAffineTransform2DCS(both), [moved]);
        // The inverse is compared to nine decimals because it is computed in floating point.
        Assert.Equal(3, back[0].X, 9);
        Assert.Equal(4, back[0].Y, 9);
    }

    [Fact]
    public void ShapeMatchTransformMovesTrainingCentreToMatchCentre()
    {
        // The model is 21×11, whose centre is (10, 5). That centre must land on the match centre
        // (100, 50).
        var match = new ShapeMatchResult { CenterX = 100, CenterY = 50, Angle = 90, Scale = 2 };
        var matrix = ProcessCoreNative.GetShapeMatchTransformCS(match, 21, 11);
        var centre = ProcessCoreNative.AffineTransPointCS(matrix, new AffinePoint2D(10, 5));
        Assert.Equal(100, centre.X, 9);
        Assert.Equal(50, centre.Y, 9);
        // One pixel right of the centre lands two pixels below it after 90 degrees at scale 2.
        var right = ProcessCoreNative.AffineTransPointCS(matrix, new AffinePoint2D(11, 5));
        Assert.Equal(100, right.X, 9);
        Assert.Equal(52, right.Y, 9);
        // A scale of zero makes the transform invalid, and the call reports error code -3.
        match.Scale = 0;
        Assert.Equal(-3, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.GetShapeMatchTransformCS(match, 21, 11)).ErrorCode);
    }

    [Fact]
    public void AffineTransImageMovesABrightPixelWhereTheMatrixSays()
    {
        // The image is a 20×10 array stored row by row. The single bright pixel sits at x = 4, y =
        // 3.
        var data = new byte[20 * 10];
        data[3 * 20 + 4] = 200;
        var matrix = AffineMatrix2D.Identity;
        matrix.M13 = 6;
        matrix.M23 = 2;
        // Shifting by (6, 2) with nearest interpolation moves the bright pixel to (10, 5), which
        // is index 5 × 20 + 10. The last argument, 7, is the border value.
        var output = ProcessCoreNative.AffineTransImageCS(new ShapeImageArray(data, 20, 10), matrix, 20, 10,
            AffineInterpolation.Nearest, 7);
        Assert.Equal(200, output.Data[5 * 20 + 10]);
        Assert.Equal(0, output.Data[5 * 20 + 12]);
        // Pixels that come from outside the source get the border value.
        Assert.Equal(7, output.Data[0]);
    }

    [Fact]
    public void SingularMatrixFailsWithInvalidArgument()
    {
        var ex = Assert.Throws<ProcessCoreException>(() =>
            ProcessCoreNative.InvertAffineTransform2DCS(new AffineMatrix2D { M11 = 1, M12 = 2, M21 = 2, M22 = 4 }));
        Assert.Equal(-3, ex.ErrorCode);
        // FunctionName carries the native function name without the CS suffix.
        Assert.Equal("InvertAffineTransform2D", ex.FunctionName);
    }
}

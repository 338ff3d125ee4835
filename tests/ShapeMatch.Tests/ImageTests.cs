/*
 * Checks the native image functions by writing raw pixels to a temporary file and registering them
 * under a name with ReadImageCS. Every later call then refers to the image by that name, and most
 * operations store their output under a second name that GetImageDataCS or single-pixel reads
 * inspect. Failures come back as ProcessCoreException, and the tests check its ErrorCode: -1 for a
 * missing file or an unknown image name, -2 for a buffer that is too small, and -3 for rejected
 * arguments.
 */
using System.Runtime.InteropServices;
using ProcessCore;

namespace ShapeMatch.Tests;

public class ImageTests
{
    /// <summary>Stores a single-channel 8-bit image through a PGM file, which OpenCV reads as one channel.</summary>
    private static string Load(string name, byte[] pixels, int width, int height)
    {
        // The file holds a binary PGM header ("P5", the size, maximum value 255) followed by the
        // bytes row by row. It is registered under the name, which is what the method returns.
        var path = Path.Combine(TestImages.TempDirectory(), name + ".pgm");
        File.WriteAllBytes(path, System.Text.Encoding.ASCII.GetBytes($"P5\n{width} {height}\n255\n").Concat(pixels).ToArray());
        ProcessCoreNative.ReadImageCS(path, name);
        return name;
    }

    /// <summary>
    /// For index i, x = i % size and y = i / size, and the pixel is 255 only when both lie in
    /// [from, to). For example, Square(20, 5, 15) is a white 10x10 block covering x and y 5 to 14.
    /// </summary>
    private static byte[] Square(int size, int from, int to) =>
        Enumerable.Range(0, size * size).Select(i => (byte)(i % size >= from && i % size < to && i / size >= from && i / size < to ? 255 : 0)).ToArray();

    /// <summary>
    /// Returns a float for any pixel type, so the same helper reads both 8-bit and converted float
    /// images.
    /// </summary>
    private static float At(string name, int x, int y) => ProcessCoreNative.GetImagePixelValueCS(name, x, y);

    [Fact]
    public void ReadInfoDataPixelMinMaxAndWriteRoundTrip()
    {
        // The ramp runs 5, 15, ..., 115, which gives min 5 and max 115. Pixel (2, 1) is index
        // 1*4+2 = 6, whose value is 65.
        var pixels = Enumerable.Range(0, 12).Select(i => (byte)(i * 10 + 5)).ToArray();
        var name = Load("ramp", pixels, 4, 3);
        ProcessCoreNative.GetImageInfoCS(name, out var width, out var height, out var channels, out var depth);
        // Depth 0 is OpenCV's 8-bit unsigned type, and 5 (used further down) is its 32-bit float
        // type.
        Assert.Equal((4, 3, 1, 0), (width, height, channels, depth));
        Assert.Equal(pixels, ProcessCoreNative.GetImageDataCS(name));
        var buffer = new byte[12];
        // The array is pinned so the native side can write through a raw address. Freeing it in
        // finally releases it even when an assertion throws.
        var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            ProcessCoreNative.GetImageDataCS(name, handle.AddrOfPinnedObject(), 12);
            // A capacity of 11 is one byte short of the 4*3 the image needs.
            Assert.Equal(-2, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.GetImageDataCS(name, handle.AddrOfPinnedObject(), 11)).ErrorCode);
        }
        finally
        {
            handle.Free();
        }
        Assert.Equal(pixels, buffer);
        Assert.Equal(65, At(name, 2, 1));
        // x = 4 is one past the last column of a 4-wide image.
        Assert.Equal(-3, Assert.Throws<ProcessCoreException>(() => At(name, 4, 0)).ErrorCode);
        ProcessCoreNative.GetImageMinMaxCS(name, out var min, out var max);
        Assert.Equal((5f, 115f), (min, max));

        var path = Path.Combine(TestImages.TempDirectory(), "ramp.png");
        // PNG is lossless, so the image read back under a new name has the same bytes.
        ProcessCoreNative.WriteImageCS(name, path);
        ProcessCoreNative.ReadImageCS(path, "ramp again");
        Assert.Equal(pixels, ProcessCoreNative.GetImageDataCS("ramp again"));
    }

    [Fact]
    public void ThresholdTruncateScaleAndConvertValues()
    {
        var name = Load("values", [10, 100, 200, 250], 4, 1);
        // Here 100 becomes 0 and 200 becomes 255, so only values above the threshold turn white.
        ProcessCoreNative.ThresholdImageCS(name, "thresholded", 100);
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, ProcessCoreNative.GetImageDataCS("thresholded"));
        // The call is rejected when the source and destination names are the same.
        Assert.Equal(-3, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.ThresholdImageCS(name, name, 100)).ErrorCode);
        // Values are clamped into [50, 200]. The next check shows that a lower bound above the
        // upper one is rejected.
        ProcessCoreNative.TruncateImageCS(name, "truncated", 50, 200);
        Assert.Equal(new byte[] { 50, 100, 200, 200 }, ProcessCoreNative.GetImageDataCS("truncated"));
        Assert.Equal(-3, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.TruncateImageCS(name, "t", 9, 8)).ErrorCode);
        // 100 maps to 0 and 200 maps to 255, and values outside that range clamp: 10 gives 0 and
        // 250 gives 255.
        ProcessCoreNative.ScaleImageRangeCS(name, "scaled", 100, 200);
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, ProcessCoreNative.GetImageDataCS("scaled"));
        ProcessCoreNative.ConvertImageTypeCS(name, "float", 5);
        ProcessCoreNative.GetImageInfoCS("float", out _, out _, out _, out var depth);
        Assert.Equal(5, depth);
        // After conversion to float, 250 stays 250 rather than being rescaled.
        Assert.Equal(250f, At("float", 3, 0));
        Assert.Equal(-3, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.ConvertImageTypeCS(name, "x", 7)).ErrorCode);
    }

    [Fact]
    public void FiltersSpreadAnImpulseAndRejectAnEvenKernel()
    {
        var impulse = new byte[49];
        // Index 24 is (3, 3), the centre of the 7x7 image.
        impulse[24] = 255;
        var name = Load("impulse", impulse, 7, 7);
        ProcessCoreNative.MeanFilterImageCS(name, "mean", 3);
        // The 3x3 window at (4, 4) still covers the impulse, so it holds 255/9 ≈ 28.3, checked to
        // zero decimal places.
        Assert.Equal(28, At("mean", 4, 4), 0);
        ProcessCoreNative.GaussianFilterImageCS(name, "gauss", 5, 0);
        // The Gaussian both spreads the impulse to its neighbour (3, 2) and lowers the peak.
        Assert.True(At("gauss", 3, 2) > 0 && At("gauss", 3, 3) < 255);
        ProcessCoreNative.MedianFilterImageCS(name, "median", 3);
        // A 3x3 window with one bright pixel among nine has median 0.
        Assert.Equal(0, At("median", 3, 3));
        ProcessCoreNative.BilateralFilterImageCS(name, "bilateral", 5, 500, 5);
        Assert.True(At("bilateral", 3, 3) < 255);
        // A kernel size of 4 is even and is rejected.
        Assert.Equal(-3, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.MeanFilterImageCS(name, "even", 4)).ErrorCode);
    }

    [Fact]
    public void EdgesMorphologyAndContoursOfASquare()
    {
        var name = Load("square", Square(20, 5, 15), 20, 20);
        ProcessCoreNative.CannyEdgeDetectionCS(name, "edges", 50, 150);
        // Canny may mark the boundary on either side of the step between x = 4 and x = 5, so the
        // maximum of both pixels is checked.
        Assert.Equal(255, Math.Max(At("edges", 5, 10), At("edges", 4, 10)));
        Assert.Equal(0, At("edges", 10, 10));

        var specked = Square(20, 5, 15);
        // This adds a lone white speck at (2, 2) outside the square and a lone black hole at (10,
        // 10) inside it.
        specked[2 * 20 + 2] = 255;
        specked[10 * 20 + 10] = 0;
        Load("specked", specked, 20, 20);
        ProcessCoreNative.OpenImageCS("specked", "opened", 3, 0);
        // Opening with a size-3 element removes the isolated white pixel.
        Assert.Equal(0, At("opened", 2, 2));
        ProcessCoreNative.CloseImageCS("specked", "closed", 3, 0);
        // Closing fills the single black pixel inside the square.
        Assert.Equal(255, At("closed", 10, 10));
        // Erosion with 3 as its last argument is rejected.
        Assert.Equal(-3, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.ErodeImageCS(name, "x", 3, 3)).ErrorCode);

        ProcessCoreNative.FindContoursInImageCS(name, "contours", 0, 1);
        ProcessCoreNative.GetImageInfoCS("contours", out _, out _, out var channels, out _);
        Assert.Equal(3, channels);
        var bgr = ProcessCoreNative.GetImageDataCS("contours");
        // Contours are drawn on a 3-channel image, so pixel (5, 10) on the square's left edge
        // starts at byte (10*20+5)*3 = 615. In BGR order, green is 0, 255, 0.
        var border = (10 * 20 + 5) * 3;
        Assert.Equal(new byte[] { 0, 255, 0 }, bgr.Skip(border).Take(3).ToArray());
        // The 3-channel contour image is itself rejected as input.
        Assert.Equal(-3, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.FindContoursInImageCS("contours", "x", 0, 1)).ErrorCode);
    }

    [Fact]
    public void MissingFileAndUnknownImageFail()
    {
        var missing = Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.ReadImageCS(Path.Combine(TestImages.TempDirectory(), "none.png"), "none"));
        // A missing file on read gives the function-specific "image read failed" text, not only
        // the code.
        Assert.Contains("图像读取失败", missing.Message);
        Assert.Equal(-1, Assert.Throws<ProcessCoreException>(() => ProcessCoreNative.GetImageDataCS("no such image")).ErrorCode);
    }
}

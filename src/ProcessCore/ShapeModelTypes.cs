/*
 * Plain data types for shape-model creation and matching: a 2D point, a six-entry affine matrix, a
 * contour holding coarse and fine point arrays with its size, a byte image buffer with a row
 * stride, and two option structs with defaults. Only the image buffer checks its input; the other
 * types accept any values.
 */
namespace ProcessCore;

public struct AffinePoint2D
{
    public double X;
    public double Y;

    public AffinePoint2D(double x, double y)
    {
        X = x;
        Y = y;
    }
}

public struct AffineMatrix2D
{
    public double M11;
    public double M12;
    public double M13;
    public double M21;
    public double M22;
    public double M23;

    /// <summary>
    /// Only the diagonal entries M11 and M22 are set to 1; every other entry keeps its default of
    /// zero.
    /// </summary>
    public static AffineMatrix2D Identity => new() { M11 = 1, M22 = 1 };
}

public sealed class ShapeModelContour
{
    public int Width { get; }
    public int Height { get; }
    public ShapeContourPoint[] Coarse { get; }
    public ShapeContourPoint[] Fine { get; }

    /// <summary>
    /// Internal, so contours can only be built inside this assembly; the arrays are kept as given,
    /// not copied.
    /// </summary>
    internal ShapeModelContour(int width, int height, ShapeContourPoint[] coarse, ShapeContourPoint[] fine)
    {
        Width = width;
        Height = height;
        Coarse = coarse;
        Fine = fine;
    }
}

public sealed class ShapeImageArray
{
    public byte[] Data { get; }
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }

    public ShapeImageArray(byte[] data, int width, int height)
        : this(data, width, height, width)
    {
    }

    public ShapeImageArray(byte[] data, int width, int height, int stride)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The last row starts at (height - 1) * stride and needs width bytes, so width 10, height
        // 3 and stride 12 need a 34-byte buffer; the long casts keep these products from
        // overflowing int.
        if (width <= 0 || height <= 0 || stride < width ||
            (long)width * height > int.MaxValue ||
            (long)(height - 1) * stride + width > data.Length)
            throw new ArgumentException("Invalid image dimensions, stride or buffer length.");
        Data = data;
        Width = width;
        Height = height;
        Stride = stride;
    }
}

public struct ShapeModelCreateOptions
{
    public int PyramidLevel;
    public int MinEdgeLength;
    public int AutoContrast;
    public int MinContrast;
    public int MaxContrast;
    public int GaussianKernelSize;
    public float PointSampling;

    public static ShapeModelCreateOptions Default => new()
    {
        PyramidLevel = -1,
        MinEdgeLength = 16,
        AutoContrast = 1,
        MinContrast = 10,
        MaxContrast = 30,
        GaussianKernelSize = 5,
        PointSampling = 0
    };
}

public struct ShapeMatchOptions
{
    public float MinScore;
    public int MaxTargets;
    public float MaxOverlap;
    public float AngleStart;
    public float AngleRange;
    public float AngleStep;
    public float ScaleMin;
    public float ScaleMax;
    public float ScaleStep;
    public float Greediness;
    public int UsePolarity;
    public int UseSubpixel;
    public int GaussianKernelSize;

    /// <summary>
    /// MaxTargets, AngleStart, AngleStep and UseSubpixel are not set here, so they stay zero.
    /// </summary>
    public static ShapeMatchOptions Default => new()
    {
        MinScore = 0.5f,
        MaxOverlap = 0.3f,
        AngleRange = 360f,
        ScaleMin = 1,
        ScaleMax = 1,
        ScaleStep = 0.1f,
        Greediness = 0.9f,
        UsePolarity = 1,
        GaussianKernelSize = 5
    };
}

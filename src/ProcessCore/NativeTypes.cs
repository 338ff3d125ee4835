/*
 * Value types and enums for the ProcessCore namespace: an affine interpolation choice, a point
 * cloud's per-axis resolution and offset, numeric status codes, integer contour points and a shape
 * match result.
 */
namespace ProcessCore;

public enum AffineInterpolation
{
    Nearest = 0,
    Linear = 1,
}

public struct PointCloudContext
{
    public float XResolution;
    public float YResolution;
    public float ZResolution;
    public float XOffset;
    public float YOffset;
    public float ZOffset;
}

/// <summary>
/// Ok is zero and every failure code is negative.
/// </summary>
public enum ProcessCoreErrorCode
{
    Ok = 0,
    ModelNotFound = -1,
    BufferTooSmall = -2,
    InvalidArgument = -3,
    NullPointer = -4,
    WindowNotFound = -5,
    EmptyPointCloud = -6,
    PlaneFitFailed = -7,
    FitError = -998,
    FunctionError = -999,
    LicenseInvalid = -1000,
}

public struct ShapeContourPoint
{
    public int X;
    public int Y;
}

public struct ShapeMatchResult
{
    public double CenterX;
    public double CenterY;
    public double Angle;
    public double Scale;
    public double Score;
}

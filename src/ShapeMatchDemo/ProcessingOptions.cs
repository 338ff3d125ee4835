/*
 * Holds editable settings for shape-model training and for shape matching, each with defaults and
 * Category/Description attributes that let a property editor group and annotate them. Each class's
 * ToOptions copies its values into the option type, turning bool flags into 1 or 0 and the
 * polarity enum into its underlying int, because those option fields are integers.
 */
using System.ComponentModel;

namespace ShapeMatchDemo;

// ToOptions方法把编辑类型转换为调用托管包装所需的数据载体。
public sealed class TrainingParameters
{
    [Category("金字塔"), Description("-1自动；非负值为最高层索引。")]
    public int PyramidLevel { get; set; } = -1;

    [Category("边缘")]
    public int MinEdgeLength { get; set; } = 16;

    /// <summary>
    /// Sent as 1 or 0. MinContrast and MaxContrast are copied whatever this flag holds.
    /// </summary>
    [Category("边缘")]
    public bool AutoContrast { get; set; } = true;

    [Category("边缘")]
    public int MinContrast { get; set; } = 10;

    [Category("边缘")]
    public int MaxContrast { get; set; } = 30;

    [Category("滤波与采样")]
    public int GaussianKernelSize { get; set; } = 5;

    [Category("滤波与采样"), Description("0不稀疏；是遍历序列采样系数，不是点间距离。")]
    public float PointSampling { get; set; } = 0.0f;

    public ProcessCore.ShapeModelCreateOptions ToOptions()
    {
        return new ProcessCore.ShapeModelCreateOptions
        {
            PyramidLevel = PyramidLevel,
            MinEdgeLength = MinEdgeLength,
            AutoContrast = AutoContrast ? 1 : 0,
            MinContrast = MinContrast,
            MaxContrast = MaxContrast,
            GaussianKernelSize = GaussianKernelSize,
            PointSampling = PointSampling
        };
    }
}

// ToOptions方法把编辑类型转换为调用托管包装所需的数据载体。
public sealed class MatchingParameters
{
    [Category("结果")]
    public float MinScore { get; set; } = 0.5f;

    [Category("结果"), Description("0不限数量；1只返回最高分实例。")]
    public int MaxTargets { get; set; } = 0;

    [Category("结果")]
    public float MaxOverlap { get; set; } = 0.3f;

    [Category("角度（度）")]
    public float AngleStart { get; set; } = 0.0f;

    /// <summary>
    /// With AngleStart 0 and AngleRange 360, the default search span is a full turn.
    /// </summary>
    [Category("角度（度）")]
    public float AngleRange { get; set; } = 360.0f;

    [Category("角度（度）"), Description("0自动。")]
    public float AngleStep { get; set; } = 0.0f;

    /// <summary>
    /// ScaleMin and ScaleMax both default to 1.0, so the default scale range is the single value
    /// 1.0 until it is widened.
    /// </summary>
    [Category("尺度")]
    public float ScaleMin { get; set; } = 1.0f;

    [Category("尺度")]
    public float ScaleMax { get; set; } = 1.0f;

    [Category("尺度")]
    public float ScaleStep { get; set; } = 0.1f;

    [Category("评分")]
    public float Greediness { get; set; } = 0.9f;

    [Category("评分")]
    public PolarityMode UsePolarity { get; set; } = PolarityMode.Preserve;

    [Category("细化与滤波")]
    public bool UseSubpixel { get; set; } = false;

    /// <summary>
    /// This is independent of TrainingParameters.GaussianKernelSize. Both default to 5, but each is
    /// copied only into its own options, so editing one leaves the other unchanged.
    /// </summary>
    [Category("细化与滤波")]
    public int GaussianKernelSize { get; set; } = 5;

    public ProcessCore.ShapeMatchOptions ToOptions()
    {
        // UsePolarity is cast to int here, so the PolarityMode member values are what the matching
        // options receive.
        return new ProcessCore.ShapeMatchOptions
        {
            MinScore = MinScore,
            MaxTargets = MaxTargets,
            MaxOverlap = MaxOverlap,
            AngleStart = AngleStart,
            AngleRange = AngleRange,
            AngleStep = AngleStep,
            ScaleMin = ScaleMin,
            ScaleMax = ScaleMax,
            ScaleStep = ScaleStep,
            Greediness = Greediness,
            UsePolarity = (int)UsePolarity,
            UseSubpixel = UseSubpixel ? 1 : 0,
            GaussianKernelSize = GaussianKernelSize
        };
    }
}

/*
 * Polarity choices, displayed through LocalizedPolarityConverter, which the TypeConverter
 * attribute attaches to the enum.
 */
using System.ComponentModel;

namespace ShapeMatchDemo;

[TypeConverter(typeof(LocalizedPolarityConverter))]
public enum PolarityMode
{
    GlobalInversion = 0,
    /// <summary>保持模型建立时的梯度极性。</summary>
    Preserve = 1,
    LocalInversion = 2
}

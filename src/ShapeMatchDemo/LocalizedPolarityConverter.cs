/*
 * Maps each PolarityMode value to a fixed Chinese name and shows it through L.T, so the shown name
 * follows the current language. Parsing accepts the Chinese name or its English table entry, so a
 * value stored in either language converts back. Values without a name and other destination types
 * are left to EnumConverter.
 */
using System.ComponentModel;
using System.Globalization;

namespace ShapeMatchDemo;

/// <summary>
/// Shows the PolarityMode values under localized names and converts those names, in either
/// language, back to the value.
/// </summary>
public sealed class LocalizedPolarityConverter : EnumConverter
{
    private static readonly Dictionary<PolarityMode, string> Names = new()
    {
        [PolarityMode.GlobalInversion] = "全局反转",
        [PolarityMode.Preserve] = "保持极性",
        [PolarityMode.LocalInversion] = "局部反转",
    };

    public LocalizedPolarityConverter() : base(typeof(PolarityMode))
    {
    }

    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
    {
        if (destinationType == typeof(string) && value is PolarityMode mode && Names.TryGetValue(mode, out var name))
            return L.T(name);
        return base.ConvertTo(context, culture, value, destinationType);
    }

    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
    {
        // The compare is exact and ordinal, so a text that differs in case or spacing is left to
        // the base converter.
        if (value is string text)
            foreach (var pair in Names)
                if (text == pair.Value || text == L.ToEnglish(pair.Value))
                    return pair.Key;
        return base.ConvertFrom(context, culture, value);
    }
}

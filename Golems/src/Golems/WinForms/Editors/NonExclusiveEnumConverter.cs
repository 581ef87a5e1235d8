using System.ComponentModel;
using System.Globalization;

namespace Golems.WinForms.Editors;

/// <summary>
/// An enum converter whose named values are offered as a list but are not the only ones allowed:
/// any number of the underlying type may be typed, and values without a name show as numbers.
/// </summary>
internal sealed class NonExclusiveEnumConverter : EnumConverter
{
    public NonExclusiveEnumConverter(Type type)
        : base(type)
    {
    }

    public override bool GetStandardValuesExclusive(ITypeDescriptorContext? context) => false;

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
    {
        if (value is string text && ulong.TryParse(text.Trim(), NumberStyles.Integer, culture, out var number))
        {
            var underlyingType = Enum.GetUnderlyingType(EnumType);
            return Enum.ToObject(EnumType, Convert.ChangeType(number, underlyingType, culture));
        }

        return base.ConvertFrom(context, culture, value);
    }

    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
    {
        if (destinationType == typeof(string) && value != null && value.GetType() == EnumType && !Enum.IsDefined(EnumType, value))
        {
            return Convert.ChangeType(value, Enum.GetUnderlyingType(EnumType), culture).ToString();
        }

        return base.ConvertTo(context, culture, value, destinationType);
    }
}

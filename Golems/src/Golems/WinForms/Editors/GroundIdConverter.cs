using System.ComponentModel;
using System.Globalization;

namespace Golems.WinForms.Editors;

/// <summary>
/// Shows a ground id as the name of its graphics file, VGAGR?.DAT, and offers every valid one.
/// </summary>
internal sealed class GroundIdConverter : ByteConverter
{
    private const string _prefix = "VGAGR";
    private const string _suffix = ".DAT";

    public override bool GetStandardValuesSupported(ITypeDescriptorContext? context) => true;

    public override bool GetStandardValuesExclusive(ITypeDescriptorContext? context) => true;

    public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? context)
    {
        var ids = new byte[FileNames.MaxGroundId + 1];

        for (var i = 0; i < ids.Length; i++)
        {
            ids[i] = (byte)i;
        }

        return new StandardValuesCollection(ids);
    }

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
    {
        // The id is one character counted up from '0', which may be a lower-case letter, so only
        // the fixed parts of the name ignore case.
        if (value is string text
            && text.Length == _prefix.Length + 1 + _suffix.Length
            && text.StartsWith(_prefix, StringComparison.OrdinalIgnoreCase)
            && text.EndsWith(_suffix, StringComparison.OrdinalIgnoreCase))
        {
            var id = text[_prefix.Length] - '0';

            if (id is >= 0 and <= FileNames.MaxGroundId)
            {
                return (byte)id;
            }
        }

        return base.ConvertFrom(context, culture, value);
    }

    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
    {
        if (destinationType == typeof(string) && value is byte id && FileNames.IsValidGroundId(id))
        {
            return FileNames.GetVgaGroundFileName(id);
        }

        return base.ConvertTo(context, culture, value, destinationType);
    }
}

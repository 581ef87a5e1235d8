using System.ComponentModel;
using System.Globalization;

namespace Golems.WinForms.Editors;

/// <summary>
/// Shows a special id as the name of its graphics file, VGASPEC?.DAT, or "(none)" for 0, and
/// offers every valid one.
/// </summary>
internal sealed class SpecialIdConverter : ByteConverter
{
    private const string _none = "(none)";

    public override bool GetStandardValuesSupported(ITypeDescriptorContext? context) => true;

    public override bool GetStandardValuesExclusive(ITypeDescriptorContext? context) => true;

    public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? context)
    {
        // Id 0 stands for no special graphics; ids 1 and up name VGASPEC0.DAT and on.
        var ids = new byte[FileNames.MaxSpecialId + 1];

        for (var i = 0; i < ids.Length; i++)
        {
            ids[i] = (byte)i;
        }

        return new StandardValuesCollection(ids);
    }

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
    {
        if (value is string text)
        {
            if (text == _none)
            {
                return (byte)0;
            }

            if (FileNames.TryParseVgaSpecialFileName(text, out var id))
            {
                return id;
            }
        }

        return base.ConvertFrom(context, culture, value);
    }

    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
    {
        if (destinationType == typeof(string) && value is byte id)
        {
            if (id == 0)
            {
                return _none;
            }

            if (FileNames.IsValidSpecialId(id))
            {
                return FileNames.GetVgaSpecialFileName(id);
            }
        }

        return base.ConvertTo(context, culture, value, destinationType);
    }
}

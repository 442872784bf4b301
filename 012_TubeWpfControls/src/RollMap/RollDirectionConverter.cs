using System;
using System.ComponentModel;
using System.Globalization;

namespace TubeWpfControls.RollMap
{
    // Converts a name, GUI name or file value to RollDirection through its explicit operators; to string gives the name.
    public class RollDirectionConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || sourceType == typeof(int) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
                return (RollDirection)(string)value;
            if (value is int)
                return (RollDirection)(int)value;
            return base.ConvertFrom(context, culture, value);
        }
    }
}

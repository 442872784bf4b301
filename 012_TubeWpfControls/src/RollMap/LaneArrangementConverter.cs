using System;
using System.ComponentModel;
using System.Globalization;

namespace TubeWpfControls.RollMap
{
    // Converts a name, GUI name or file value to LaneArrangement through its explicit operators; to string gives the name.
    public class LaneArrangementConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || sourceType == typeof(int) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
                return (LaneArrangement)(string)value;
            if (value is int)
                return (LaneArrangement)(int)value;
            return base.ConvertFrom(context, culture, value);
        }
    }
}

/*
 * Adds up the whole-number values from a multi-binding and returns the total as a negative number,
 * so several panel sizes become one offset. It works one way only.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;
using System.Globalization;

namespace DORMELIA.WPF.Converters
{
    public class PanelDimensionsConverter : IMultiValueConverter
    {
        #region IMultiValueConverter functions

        public Object Convert(
            Object[] values,
            Type targetType,
            Object parameter,
            CultureInfo culture)
        {
            Double? result = 0;

            foreach (Object value in values)
            {
                int intValue;
                // Each value is parsed from its ToString text, and text that is not a whole
                // number, such as "12.5", adds nothing. For example, inputs "200" and 50 give a
                // total of 250, which is returned as -250.
                if (Int32.TryParse(value.ToString(), 
                    out intValue))
                    result += intValue;
            } 

            result = result * -1;
            return result;
        }

        public Object[] ConvertBack(
            Object value,
            Type[] targetTypes,
            Object parameter,
            CultureInfo culture)
        { throw new NotSupportedException(); }

        #endregion
    }
}

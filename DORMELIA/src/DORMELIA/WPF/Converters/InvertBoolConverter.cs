/*
 * Negates a bound boolean in both directions, so a two-way binding hands back the original value:
 * true becomes false on the way in and true again on the way out.
 */
using System.Windows.Data;
using System;
using System.Windows;

namespace DORMELIA.WPF.Converters
{
  /// <summary>
  /// Invert bool converter.
  /// </summary>
[ValueConversion (typeof (bool), typeof (bool))]
  public class InvertBoolConverter:IValueConverter
	{
	/// <summary>
	/// Converts a value. 
	/// </summary>
	/// <param name="value">The value produced by the binding source.</param>
	/// <param name="targetType">The type of the binding target property.</param>
	/// <param name="parameter">The converter parameter to use.</param>
	/// <param name="culture">The culture to use in the converter.</param>
	/// <returns>
	/// A converted value. If the method returns null, the valid null value is used.
	/// </returns>
  public Object Convert (Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
    // Unboxing needs an actual bool; null throws NullReferenceException and any other type
    // InvalidCastException. The target type, parameter and culture are ignored.
    Boolean flag = (Boolean)value;
		return !flag;
		}

	/// <summary>
	/// Converts a value. 
	/// </summary>
	/// <param name="value">The value that is produced by the binding target.</param>
	/// <param name="targetType">The type to convert to.</param>
	/// <param name="parameter">The converter parameter to use.</param>
	/// <param name="culture">The culture to use in the converter.</param>
	/// <returns>
	/// A converted value. If the method returns null, the valid null value is used.
	/// </returns>
  public Object ConvertBack (Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
    // Same negation as Convert, which is its own inverse.
    Boolean flag = (Boolean)value;
		return !flag;
		}
	}
}

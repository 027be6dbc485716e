using System;
using System.Windows.Data;

namespace DORMELIA.WPF.Converters
{
  /// <summary>
  /// Converts between boolean value and a value of type T.
  /// </summary>
  public class BoolToValueConverter<T> : IValueConverter
  {
    /// <summary>
    /// Gets or sets the value returned for true.
    /// </summary>
    public T TrueValue { get; set; }

    /// <summary>
    /// Gets or sets the value returned for false.
    /// </summary>
    public T FalseValue { get; set; }

    /// <summary>
    /// Gets or sets the value returned for null.
    /// </summary>
    public T NullValue { get; set; }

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
    public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      if (value == null)
        return NullValue;
      return (bool)value ? TrueValue : FalseValue;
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
    public virtual object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      if (Equals(value, TrueValue))
        return true;
      if (Equals(value, FalseValue))
        return false;
      return null;
    }
  }
}

using System.Windows.Media;

namespace DORMELIA.WPF.Converters
{
  /// <summary>
  /// Converts between boolean value and Brush object.
  /// </summary>
  public class BoolToBrushConverter : BoolToValueConverter<Brush>
  {
  }
}

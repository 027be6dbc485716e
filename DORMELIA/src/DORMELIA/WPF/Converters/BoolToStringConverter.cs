/*
 * Fixes the inherited bool-to-value conversion to string results.
 */
namespace DORMELIA.WPF.Converters
{
  public class BoolToStringConverter : BoolToValueConverter<string>
  {
  }
}

/*
 * Fixes the inherited bool-to-value conversion to Visibility results.
 */
using System.Windows;
namespace DORMELIA.WPF.Converters
{
  public class BoolToVisibilityConverter : BoolToValueConverter<Visibility>
  {
  }
}

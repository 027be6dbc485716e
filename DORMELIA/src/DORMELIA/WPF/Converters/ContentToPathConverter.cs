/*
 * Turns a ContentPresenter's current rendered size into an open, tab-shaped outline for drawing
 * around the content.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace DORMELIA.WPF.Converters
{
  public class ContentToPathConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      PathSegmentCollection geomColl = new PathSegmentCollection(4);

      ContentPresenter contPresenter = (ContentPresenter)value;

      // The outline is larger than the content: a presenter of 100 by 20 gives height 28 and
      // length 125. A size of 10 or less, as before layout, becomes 10.
      double height = (contPresenter.ActualHeight > 10) ? 1.4 * contPresenter.ActualHeight : 10;
      double length = (contPresenter.ActualWidth > 10) ? 1.25 * contPresenter.ActualWidth : 10;

      // In the 28-high example: from (1,0) down to (1,19.6), then a curve into the bottom edge at
      // (8.4,28).
      geomColl.Add(new LineSegment(new Point(1, 0.7 * height), true));
      geomColl.Add(new BezierSegment(new Point(1, 0.9 * height),
                              new Point(0.1 * height, height),
                              new Point(0.3 * height, height),
                              true));
      geomColl.Add(new LineSegment(new Point(length, height), true));
      // Curves back up to the top line and ends at (161.4,0). The figure is left open, so no edge
      // joins it to the start.
      geomColl.Add(new BezierSegment(new Point(length + 0.6 * height, height),
                                     new Point(length + height, 0),
                                     new Point(length + height * 1.3, 0),
                                     true));

      PathFigure pathFigure1 = new PathFigure(new Point(1, 0), geomColl, false);
      PathGeometry pathGeom = new PathGeometry() { Figures = { pathFigure1 } };
      return (pathGeom);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // Only one-way bindings are supported, because converting back always throws.
      throw new NotImplementedException();
    }


  }
}

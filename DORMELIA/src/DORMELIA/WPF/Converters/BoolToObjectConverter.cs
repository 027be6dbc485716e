using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Markup;
using System.Xml;
using System.Windows;

namespace DORMELIA.WPF.Converters
{
  /// <summary>
  /// Converts between boolean value and any object.
  /// </summary>
  [ContentProperty("BoolValues")]
  public class BoolToObjectConverter : BoolToValueConverter<object>
  {
#if !SILVERLIGHT
    /// <summary>
    /// Gets or sets the BoolValues.
    /// </summary>
    /// <value>The BoolValues.</value>
    public List<BoolValueConfig> BoolValues
    {
      get { return _boolValues; }
      set { _boolValues = value; }
    }
    private List<BoolValueConfig> _boolValues;

    /// <summary>
    /// Initializes a new instance of the <see cref="BoolToObjectConverter"/> class.
    /// </summary>
    public BoolToObjectConverter()
    {
      _boolValues = new List<BoolValueConfig>();
    }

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
    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      LoadBoolValues();
      var obj = base.Convert(value, targetType, parameter, culture);
      // No configured value gives null, which has nothing to clone.
      if (obj == null)
        return null;

      StringBuilder stringBuilder = new StringBuilder();
      XmlWriter writer = XmlWriter.Create(stringBuilder, new XmlWriterSettings()
      {
        Indent = true,
        ConformanceLevel = ConformanceLevel.Fragment,
        OmitXmlDeclaration = true,
        NamespaceHandling = NamespaceHandling.OmitDuplicates
      });
      XamlDesignerSerializationManager manager = new XamlDesignerSerializationManager(writer);
      manager.XamlWriterMode = XamlWriterMode.Expression;
      XamlWriter.Save(obj, manager);
      var s = stringBuilder.ToString();
      var r = new StringReader(s);
      var xmlReader = XmlReader.Create(r);
      object newInstance = XamlReader.Load(xmlReader);
      if (newInstance == null)
      {
        throw new Exception("Unable to clone XAML object");
      }
      else
      {
        return newInstance;
      }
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
    public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      LoadBoolValues();
      return base.ConvertBack(value, targetType, parameter, culture);
    }

    private void LoadBoolValues()
    {
      bool setTrueValue = false, setFalseValue = false, setNullValue = false;
      foreach (var item in BoolValues)
      {
        if (item.BoolValue == null)
        { // Null Value
          if (setNullValue)
          {
            throw new InvalidOperationException("NullValue set multiple times");
          }
          NullValue = item.Value;
          setNullValue = true;
        }
        else if (item.BoolValue == false)
        { // False Value
          if (setFalseValue)
          {
            throw new InvalidOperationException("FalseValue set multiple times");
          }
          FalseValue = item.Value;
          setFalseValue = true;
        }
        else if (item.BoolValue == true)
        { // True Value
          if (setTrueValue)
          {
            throw new InvalidOperationException("TrueValue set multiple times");
          }
          TrueValue = item.Value;
          setTrueValue = true;
        }
      }
    }
#endif
  }

  /// <summary>
  /// Holds the value to be returned for specified BoolValue.
  /// </summary>
  [ContentProperty("Value")]
  public class BoolValueConfig
  {
    /// <summary>
    /// Gets or sets the bool value.
    /// </summary>
    /// <value>The bool value.</value>
    public Nullable<bool> BoolValue
    {
      get { return _boolValue; }
      set { _boolValue = value; }
    }
    private Nullable<bool> _boolValue;

    /// <summary>
    /// Gets or sets the value.
    /// </summary>
    /// <value>The value.</value>
    public object Value
    {
      get { return _value; }
      set { _value = value; }
    }
    private object _value;

    /// <summary>
    /// Initializes a new instance of the <see cref="BoolValueConfig"/> class.
    /// </summary>
    public BoolValueConfig()
    {

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="BoolValueConfig"/> class.
    /// </summary>
    /// <param name="boolValue">is used as a key when specifying multiple values.</param>
    /// <param name="value">The value.</param>
    public BoolValueConfig(Nullable<bool> boolValue, object value)
    {
      _boolValue = boolValue;
      _value = value;
    }
  }
}

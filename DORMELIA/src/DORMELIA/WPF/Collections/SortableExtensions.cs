/*
 * Sorts a sequence by several keys, each given as a dotted property path with a direction. For
 * each key it compiles one getter per path segment and chains them into a key selector. The first
 * key starts a LINQ ordering and later keys only break ties. Sorting is deferred until the result
 * is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using Csla.Reflection;
using System.Reflection;

namespace DORMELIA.WPF.Collections
{
  public static class SortableExtensions
  {
    public static IEnumerable<TSource> BuildSorts<TSource>(this IEnumerable<TSource> source, IEnumerable<SortDescription> sortDescriptions)
    {
      IOrderedEnumerable<TSource> sortedSource = null;
      int i = 0;
      foreach (var sortDescription in sortDescriptions)
      {
        // E.g. "Customer.Name" gives ["Customer","Name"]; empty segments from doubled or trailing
        // dots are dropped.
        var propStack = sortDescription.PropertyName.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
        // Declared inside the loop so that each key selector captures its own getter chain.
        var propertyMethods = new List<DynamicMemberGetDelegate>();
        Type currentType = typeof(TSource);
        // First need to build getter delegates for Properties            
        for (int j = 0; j < propStack.Length; j++)
        {
          var propName = propStack[j];
          if (j == 0)
          {
            PropertyInfo prop = typeof(TSource).GetProperty(propName);
            propertyMethods.Add(DynamicMethodHandlerFactory.CreatePropertyGetter(prop));
            currentType = prop.PropertyType;
          }
          else
          {
            // Later segments are looked up on the declared property type; a name not found there
            // gives null, and CreatePropertyGetter then throws ArgumentNullException.
            PropertyInfo prop = currentType.GetProperty(propName);
            propertyMethods.Add(DynamicMethodHandlerFactory.CreatePropertyGetter(prop));
            currentType = prop.PropertyType;
          }
        }

        Func<TSource, object> funcProp = ((TSource item) =>
        {
          object result = null;
          for (int j = 0; j < propertyMethods.Count; j++)
          {
            var method = propertyMethods[j];
            if (j == 0)
              result = method(item);
            // A null segment ends the path, and the key is null.
            else if (result != null)
              result = method(result);
          }
          return result;

        });

        if (i == 0)
        {
          if (sortDescription.Direction == SortDirection.Ascending)
            sortedSource = source.OrderBy(funcProp);
          else
            sortedSource = source.OrderByDescending(funcProp);
        }
        else
        {
          if (sortDescription.Direction == SortDirection.Ascending)
            sortedSource = sortedSource.ThenBy(funcProp);
          else
            sortedSource = sortedSource.ThenByDescending(funcProp);
        }
        i++;
      }

      // With no sort descriptions the source comes back unchanged.
      if (sortedSource != null)
        return sortedSource.AsEnumerable();
      else
        return source;
    }
  }

  [Serializable]
  public class SortDescription
  {
    public string PropertyName { get; set; }

    public SortDirection Direction { get; set; }
  }
}

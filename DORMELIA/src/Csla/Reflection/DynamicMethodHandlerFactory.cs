/*
 * Compiles, at run time, an IL method that reads one property from an object-typed argument and
 * returns the result as object.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Reflection.Emit;

namespace Csla.Reflection
{
  internal static class DynamicMethodHandlerFactory
  {
    public static DynamicMemberGetDelegate CreatePropertyGetter(PropertyInfo property)
    {
      if (property == null) throw new ArgumentNullException("property");
      // Write-only properties yield null instead of a delegate.
      if (!property.CanRead) return null;
      MethodInfo getMethod = property.GetGetMethod();
      if (getMethod == null) getMethod = property.GetGetMethod(true);
      // Attaching the method to the declaring type with visibility checks skipped lets it call
      // non-public getters.
      DynamicMethod dm = new DynamicMethod(
        "propg", typeof(object), new Type[] { typeof(object) }, property.DeclaringType, true);
      ILGenerator il = dm.GetILGenerator();
      // A static getter takes no instance, so the argument is ignored.
      if (!getMethod.IsStatic)
      {
        il.Emit(OpCodes.Ldarg_0);
        // A getter declared on a value type is called on the address of the unboxed value.
        if (property.DeclaringType.IsValueType)
        {
          il.Emit(OpCodes.Unbox, property.DeclaringType);
          il.EmitCall(OpCodes.Call, getMethod, null);
        }
        else
          il.EmitCall(OpCodes.Callvirt, getMethod, null);
      }
      else
        il.EmitCall(OpCodes.Call, getMethod, null);
      // A value-type result must be boxed to match the object return type.
      if (property.PropertyType.IsValueType)
        il.Emit(OpCodes.Box, property.PropertyType);
      il.Emit(OpCodes.Ret);
      return (DynamicMemberGetDelegate)dm.CreateDelegate(typeof(DynamicMemberGetDelegate));
    }
  }
}

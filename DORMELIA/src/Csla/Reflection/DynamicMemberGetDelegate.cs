using System;
using System.Linq.Expressions;

namespace Csla.Reflection
{
    /// <summary>
    /// Delegate for calling a getter on an 
    /// object.
    /// </summary>
    /// <param name="target">Object containing a readable property.</param>
    public delegate object DynamicMemberGetDelegate(object target);
}

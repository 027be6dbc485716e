/*
 * Stand-in for the Visual C++ runtime's support of a mixed managed and native image, which can't
 * be had here: the loader and its message slot, the module load exceptions, the uninitializer
 * registration, the module lock and the default-domain initialization that CAProxy.Module.cs calls.
 * There is no native half in this build, so no native initialization is ever needed.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// The module loader; its first field is the slot of the message reported when loading fails.
/// </summary>
internal struct a5
{
    internal a6 message;
}

/// <summary>
/// Slot holding the GCHandle of a string.
/// </summary>
internal struct a6
{
    internal long handle;
}

/// <summary>
/// Initialization state of a part of the module; 0 is not initialized.
/// </summary>
internal enum a4
{
}

/// <summary>
/// A type of this module, so the module can be found through it.
/// </summary>
internal class be
{
}

namespace fa
{
    public class ModuleLoadException : Exception
    {
        public ModuleLoadException(string message) : base(message) { }

        public ModuleLoadException(string message, Exception innerException)
            : base(message, innerException) { }
    }

    /// <summary>
    /// Thrown when cleaning up after a failed load failed too; the primary exception is the inner
    /// exception.
    /// </summary>
    public class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        public Exception NestedException { get; private set; }

        public ModuleLoadExceptionHandlerException(string message, Exception primary, Exception nested)
            : base(message, primary)
        {
            NestedException = nested;
        }
    }
}

namespace a1
{
    internal static class b
    {
        /// <summary>
        /// Has the handler called when the application domain unloads or the process exits.
        /// </summary>
        internal static void a(EventHandler handler)
        {
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }
    }
}

internal partial class Module1
{
    internal static int du;
    internal static bool dr;
    internal static bool dt;
    internal static bool dw;
    internal static bool dz;
    internal static int ez;
    internal static uint e3;
    internal static unsafe delegate*<void>* eh;
    internal static unsafe delegate*<void>* em;
    internal static ulong ei;

    internal static unsafe void a(object lockObject)
    {
        lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(lockObject)).ToPointer();
    }

    internal static unsafe void v()
    {
        GCHandle.FromIntPtr(new IntPtr(lockHandle)).Free();
        lockHandle = null;
    }

    internal static unsafe void d(a5* loader)
    {
        if (!IsDefaultDomainInitialized())
            InitializeDefaultAppDomain(loader);

        nativeInitialized = 1;
        RegisterModuleUninitializer(DomainUnload);
        e3 = 2u;
    }

    internal static void ah()
    {
        dr = true;
    }

    internal static unsafe void m()
    {
        if (dr)
            UninitializeDefaultDomain(null);
    }

    internal static void p()
    {
        dr = false;
    }

    internal static void y()
    {
        ResetNativeInitialized();
        ResetDomainUnloadEntered();
        ResetVtablesInitialized();
        ResetProcessState();
        ResetVtableState();
        ResetAppDomainState();
        ResetNativeState();
    }

    internal static bool al()
    {
        return false;
    }

    internal static bool ak()
    {
        return false;
    }
}

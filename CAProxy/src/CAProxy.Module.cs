/*
 * Connects native callers to managed objects and runs the module's load, unload and service
 * lifecycle. Managed objects are held behind GCHandle values. These are stored as 64-bit integers
 * in slots that native structures own: the factory, the CertAdmin and CertReq proxies, the logger
 * and the loader's message text. Each slot is filled by an Alloc method, given a target by a Set
 * method, read by a Get method and released once by a Free method, in that order. The CertAdmin
 * and CertReq entry points only log and return a fixed negative result. The remaining methods
 * count active loads, make domain unload clean up once, drive the service thread, size database
 * result columns and format exception chains.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;
using System.Threading;

internal partial class Module1
{
    /// <summary>
    /// Stub entry point. No argument is read and no output pointer is written, so callers must
    /// treat every out value as unset after the call.
    /// </summary>
    internal static unsafe int CertAdminSetExtension(d* admin, char* config, uint requestId, char* extensionName, uint type, uint flags, g* value)
    {
        // Logs at debug level and then a warning, both through a(admin). Every stub below follows
        // the same two steps.
        a(admin).Debug("CCertAdmin::SetExtension");
        a(admin).Warn("CCertAdmin::SetExtension: not implemented");
        // The value is negative, so a caller that reads it as an HRESULT sees a failure. Every
        // CertAdmin and CertReq stub in this class returns this same value.
        return -2147467263;
    }

    internal static unsafe int CertAdminSetAttributes(d* admin, char* config, uint requestId, char* attributes)
    {
        a(admin).Debug("CCertAdmin::SetAttributes");
        a(admin).Warn("CCertAdmin::SetAttributes: not implemented");
        return -2147467263;
    }

    internal static unsafe int CertAdminIsValidCertificate(d* admin, char* config, char* serialNumber, int* reason, int* disposition)
    {
        a(admin).Debug("CCertAdmin::IsValidCertificate");
        a(admin).Warn("CCertAdmin::IsValidCertificate: not implemented");
        return -2147467263;
    }

    internal static unsafe int CertAdminGetCrl(d* admin, char* config, g* crl)
    {
        a(admin).Debug("CCertAdmin::GetCRL");
        a(admin).Warn("CCertAdmin::GetCRL: not implemented");
        return -2147467263;
    }

    internal static unsafe int CertAdminServerControl(d* admin, char* config, uint flags, g* output)
    {
        a(admin).Debug("CCertAdmin::ServerControl");
        a(admin).Warn("CCertAdmin::ServerControl: not implemented");
        return -2147467263;
    }

    internal static unsafe int CertAdminBackupPrepare(d* admin, char* serverName, uint backupType, uint flags, char* comment, uint clientToken)
    {
        a(admin).Debug("CCertAdmin::BackupPrepare");
        a(admin).Warn("CCertAdmin::BackupPrepare: not implemented");
        return -2147467263;
    }

    internal static unsafe int CertAdminBackupEnd(d* admin)
    {
        a(admin).Debug("CCertAdmin::BackupEnd");
        a(admin).Warn("CCertAdmin::BackupEnd: not implemented");
        return -2147467263;
    }

    /// <summary>
    /// The list and size outputs are left untouched, like every other out pointer in these stubs.
    /// </summary>
    internal static unsafe int CertAdminBackupGetAttachmentInformation(d* admin, char** list, int* size)
    {
        a(admin).Debug("CCertAdmin::BackupGetAttachmentInformation");
        a(admin).Warn("CCertAdmin::BackupGetAttachmentInformation: not implemented");
        return -2147467263;
    }

    internal static unsafe int CertAdminBackupGetBackupLogs(d* admin, char** list, int* size)
    {
        a(admin).Debug("CCertAdmin::BackupGetBackupLogs");
        a(admin).Warn("CCertAdmin::BackupGetBackupLogs: not implemented");
        return -2147467263;
    }

    internal static unsafe int CertAdminBackupOpenFile(d* admin, char* fileName, ulong* size)
    {
        a(admin).Debug("CCertAdmin::BackupOpenFile");
        a(admin).Warn("CCertAdmin::BackupOpenFile: not implemented");
        return -2147467263;
    }

    internal static unsafe int CertAdminBackupReadFile(d* admin, byte* buffer, int bufferSize, int* bytesRead)
    {
        a(admin).Debug("CCertAdmin::BackupReadFile");
        a(admin).Warn("CCertAdmin::BackupReadFile: not implemented");
        return -2147467263;
    }

    internal static unsafe int CertAdminBackupCloseFile(d* admin)
    {
        a(admin).Debug("CCertAdmin::BackupCloseFile");
        a(admin).Warn("CCertAdmin::BackupCloseFile: not implemented");
        return -2147467263;
    }

    internal static unsafe int CertAdminBackupTruncateLogs(d* admin)
    {
        a(admin).Debug("CCertAdmin::BackupTruncateLogs");
        a(admin).Warn("CCertAdmin::BackupTruncateLogs: not implemented");
        return -2147467263;
    }

    internal static unsafe int CertAdminImportCertificate(d* admin, char* config, g* certificate, int flags, int* requestId)
    {
        a(admin).Debug("CCertAdmin::ImportCertificate");
        a(admin).Warn("CCertAdmin::ImportCertificate: not implemented");
        return -2147467263;
    }

    internal static unsafe int CertAdminBackupGetDynamicFiles(d* admin, char** list, int* size)
    {
        a(admin).Debug("CCertAdmin::BackupGetDynamicFiles");
        a(admin).Warn("CCertAdmin::BackupGetDynamicFiles: not implemented");
        return -2147467263;
    }

    internal static unsafe int CertAdminRestoreGetDatabaseLocations(d* admin, char** list, int* size)
    {
        a(admin).Debug("CCertAdmin::RestoreGetDatabaseLocations");
        a(admin).Warn("CCertAdmin::RestoreGetDatabaseLocations: not implemented");
        return -2147467263;
    }

    internal static unsafe int CertAdminSetCAProperty(d* admin, char* config, int propertyId, int propertyIndex, int propertyType, g* value)
    {
        a(admin).Debug("CCertAdmin::SetCAProperty");
        a(admin).Warn("CCertAdmin::SetCAProperty: not implemented");
        return -2147467263;
    }

    internal static unsafe int CertAdminGetCAPropertyInfo(d* admin, char* config, int* count, g* info)
    {
        a(admin).Debug("CCertAdmin::GetCAPropertyInfo");
        a(admin).Warn("CCertAdmin::GetCAPropertyInfo: not implemented");
        return -2147467263;
    }

    internal static unsafe int CertAdminSetCASecurity(d* admin, char* config, g* descriptor)
    {
        a(admin).Debug("CCertAdmin::SetCASecurity");
        a(admin).Warn("CCertAdmin::SetCASecurity: not implemented");
        return -2147467263;
    }

    internal static unsafe int CertAdminGetAuditFilter(d* admin, char* config, uint* filter)
    {
        a(admin).Debug("CCertAdmin::GetAuditFilter");
        a(admin).Warn("CCertAdmin::GetAuditFilter: not implemented");
        return -2147467263;
    }

    internal static unsafe int CertAdminSetAuditFilter(d* admin, char* config, uint filter)
    {
        a(admin).Debug("CCertAdmin::SetAuditFilter");
        a(admin).Warn("CCertAdmin::SetAuditFilter: not implemented");
        return -2147467263;
    }

    internal static unsafe int CertAdminGetOfficerRights(d* admin, char* config, int* enabled, g* rights)
    {
        a(admin).Debug("CCertAdmin::GetOfficerRights");
        a(admin).Warn("CCertAdmin::GetOfficerRights: not implemented");
        return -2147467263;
    }

    internal static unsafe int CertAdminSetOfficerRights(d* admin, char* config, int enable, g* rights)
    {
        a(admin).Debug("CCertAdmin::SetOfficerRights");
        a(admin).Warn("CCertAdmin::SetOfficerRights: not implemented");
        return -2147467263;
    }

    internal static unsafe int CertAdminImportKey(d* admin, char* config, uint requestId, char* certificateHash, uint flags, g* key)
    {
        a(admin).Debug("CCertAdmin::ImportKey");
        a(admin).Warn("CCertAdmin::ImportKey: not implemented");
        return -2147467263;
    }

    /// <summary>
    /// The date arrives by value as h. It is ignored here like every other argument.
    /// </summary>
    internal static unsafe int CertAdminDeleteRow(d* admin, char* config, uint flags, h date, uint table, uint rowId, int* deleted)
    {
        a(admin).Debug("CCertAdmin::DeleteRow");
        a(admin).Warn("CCertAdmin::DeleteRow: not implemented");
        return -2147467263;
    }

    [SecuritySafeCritical]
    internal static unsafe CAProxy.IManagedCAProxyFactory GetFactory(k* handle)
    {
        // Reads the slot's 64-bit value as a GCHandle and casts its Target. The slot must have
        // been filled by AllocFactoryHandle and not yet freed. A slot whose target is still null
        // yields null, while a target of another type makes the cast throw.
        return (CAProxy.IManagedCAProxyFactory)((GCHandle)new IntPtr(*(long*)handle)).Target;
    }

    /// <summary>
    /// Frees the handle and zeroes the slot. Each slot must be freed exactly once, and afterwards
    /// it no longer refers to a live handle, so no Get or Set may follow.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeFactoryHandle(k* handle)
    {
        ((GCHandle)new IntPtr(*(long*)handle)).Free();
        *(long*)handle = 0L;
    }

    [SecuritySafeCritical]
    internal static unsafe CAProxy.IManagedCertAdminProxy GetCertAdminProxy(l* handle)
    {
        // Same slot rules as GetFactory: the slot must be allocated and not freed, and it yields
        // null until SetCertAdminProxy has stored a proxy.
        return (CAProxy.IManagedCertAdminProxy)((GCHandle)new IntPtr(*(long*)handle)).Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe l* SetCertAdminProxy(l* handle, CAProxy.IManagedCertAdminProxy proxy)
    {
        // The handle stays the same and only its target changes, so native code holding the slot
        // sees the new proxy without being updated.
        GCHandle gcHandle = (GCHandle)new IntPtr(*(long*)handle);
        gcHandle.Target = proxy;
        return handle;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeCertAdminProxyHandle(l* handle)
    {
        ((GCHandle)new IntPtr(*(long*)handle)).Free();
        *(long*)handle = 0L;
    }

    /// <summary>
    /// Allocates a normal GCHandle with a null target and stores its integer value in the slot.
    /// Call it only on an unfilled slot, because whatever value the slot held before is overwritten
    /// without being freed.
    /// </summary>
    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe l* AllocCertAdminProxyHandle(l* handle)
    {
        *(long*)handle = ((IntPtr)GCHandle.Alloc(null)).ToInt64();
        return handle;
    }

    [SecuritySafeCritical]
    internal static unsafe Common.Logging.ILog GetLogger(m* handle)
    {
        // Returns the logger stored by SetLogger, or null if only AllocLoggerHandle has run.
        return (Common.Logging.ILog)((GCHandle)new IntPtr(*(long*)handle)).Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe m* SetLogger(m* handle, Common.Logging.ILog logger)
    {
        GCHandle gcHandle = (GCHandle)new IntPtr(*(long*)handle);
        // Only the handle's target changes. The slot keeps the same value, so native code that
        // holds the slot sees the new logger.
        gcHandle.Target = logger;
        return handle;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeLoggerHandle(m* handle)
    {
        ((GCHandle)new IntPtr(*(long*)handle)).Free();
        *(long*)handle = 0L;
    }

    /// <summary>
    /// Follows the same pattern as AllocCertAdminProxyHandle: a null target until SetLogger runs,
    /// and one FreeLoggerHandle call per allocation.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe m* AllocLoggerHandle(m* handle)
    {
        *(long*)handle = ((IntPtr)GCHandle.Alloc(null)).ToInt64();
        return handle;
    }

    /// <summary>
    /// CertReq stub with the same debug-then-warning logging and the same negative result as the
    /// CertAdmin stubs.
    /// </summary>
    internal static unsafe int CertReqGetCAPropertyInfo(ah* request, char* config, int* count, g* info)
    {
        a(request).Debug("CCertReq::GetCAPropertyInfo");
        a(request).Warn("CCertReq::GetCAPropertyInfo: not implemented");
        return -2147467263;
    }

    [SecuritySafeCritical]
    internal static unsafe CAProxy.IManagedCertReqProxy GetCertReqProxy(ak* handle)
    {
        // Requires a slot filled by AllocCertReqProxyHandle and not yet freed by
        // FreeCertReqProxyHandle.
        return (CAProxy.IManagedCertReqProxy)((GCHandle)new IntPtr(*(long*)handle)).Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe ak* SetCertReqProxy(ak* handle, CAProxy.IManagedCertReqProxy proxy)
    {
        GCHandle gcHandle = (GCHandle)new IntPtr(*(long*)handle);
        gcHandle.Target = proxy;
        return handle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeCertReqProxyHandle(ak* handle)
    {
        ((GCHandle)new IntPtr(*(long*)handle)).Free();
        *(long*)handle = 0L;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe ak* AllocCertReqProxyHandle(ak* handle)
    {
        *(long*)handle = ((IntPtr)GCHandle.Alloc(null)).ToInt64();
        return handle;
    }

    /// <summary>
    /// Computes how many bytes a result column's value takes. Each size is rounded up to a multiple
    /// of 4 with (n + 3) / 4 * 4, so values laid out one after another stay 4-byte aligned. An
    /// absent or null value counts as 0 bytes.
    /// </summary>
    internal static int GetColumnDataSize(CAProxy.Models.CertTransDbResultColumn column)
    {
        if (column.Type == 1)
        {
            // An integer is 4 bytes when present and 0 when absent. Rounding leaves both 4 and 0
            // unchanged.
            return ((column.IntValue.HasValue ? 4 : 0) + 3) / 4 * 4;
        }
        if (column.Type == 2)
        {
            // A date is 8 bytes when present and 0 when absent, and both are already multiples of
            // 4.
            return ((column.DateValue.HasValue ? 8 : 0) + 3) / 4 * 4;
        }
        if (column.Type == 3)
        {
            byte[] binaryValue = column.BinaryValue;
            int length;
            if (binaryValue != null)
            {
                length = binaryValue.Length;
            }
            else
            {
                length = 0;
            }
            // Example: a 5-byte array gives (5 + 3) / 4 * 4 = 8, while a 4-byte array stays 4.
            return (length + 3) / 4 * 4;
        }
        if (column.Type == 4)
        {
            string stringValue = column.StringValue;
            int length;
            if (stringValue != null)
            {
                // Counts UTF-16 bytes including a terminating null character. Example: "ab" gives
                // (2 + 1) * 2 = 6, which rounds up to 8. An empty string gives 2, which rounds to
                // 4, whereas a null string gives 0.
                length = (stringValue.Length + 1) * 2;
            }
            else
            {
                length = 0;
            }
            return (length + 3) / 4 * 4;
        }
        // Any Type other than 1 to 4, including 0, throws. The message names both the bad type and
        // the column index.
        throw new Exception(string.Format("Invalid value '{0}' for Type in column '{1}'", column.Type, column.ColumnIndex));
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe k* SetFactory(k* handle, CAProxy.IManagedCAProxyFactory factory)
    {
        GCHandle gcHandle = (GCHandle)new IntPtr(*(long*)handle);
        // Replaces only the handle's target. Native code that holds the slot reads the new factory
        // on its next GetFactory call.
        gcHandle.Target = factory;
        return handle;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe k* AllocFactoryHandle(k* handle)
    {
        *(long*)handle = ((IntPtr)GCHandle.Alloc(null)).ToInt64();
        return handle;
    }

    /// <summary>
    /// Builds one text block for an exception and every InnerException below it, outermost first. A
    /// null exception gives an empty string.
    /// </summary>
    internal static string DescribeException(Exception exception, [MarshalAs(UnmanagedType.U1)] bool messagesOnly)
    {
        StringBuilder stringBuilder = new StringBuilder();
        Exception ex = exception;
        if (exception != null)
        {
            do
            {
                COMException comException = ex as COMException;
                if (comException != null)
                {
                    // COM exceptions also show their ErrorCode as eight uppercase hex digits.
                    // Negative codes print in two's-complement form.
                    stringBuilder.AppendLine(string.Format("{0} ({1:X8})", comException.Message, comException.ErrorCode));
                }
                else
                {
                    stringBuilder.AppendLine(ex.Message);
                }
                if (!messagesOnly)
                {
                    // With messagesOnly false, the stack trace follows each message. A null
                    // StackTrace, as on an exception that was never thrown, adds only an empty
                    // line.
                    stringBuilder.AppendLine(ex.StackTrace);
                }
                // A blank line separates one exception in the chain from the next.
                stringBuilder.AppendLine();
                ex = ex.InnerException;
            }
            while (ex != null);
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Body of the service thread: it starts the native service, waits, and then stops it. It
    /// returns 0 however it ends.
    /// </summary>
    internal static unsafe uint ServiceWorkerThread(void* parameter)
    {
        try
        {
            // A negative start result is treated as failure and skips the wait, so the stop below
            // runs at once.
            if (StartServiceNative(c2) >= 0)
            {
                // Uses uint.MaxValue, the largest possible limit, so the thread stays here until
                // this native wait returns.
                WaitForHandle(c7, uint.MaxValue);
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so control still reaches the stop call.
            Common.Logging.LogManager.GetLogger("CAProxy::ServiceWrapper").ErrorFormat("Error in ServiceWorkerThread: {0}", DORMELIA.PlatformServices.LogHandler.FlattenException(ex, false));
        }
        // Runs after a normal wait, a failed start or a caught exception alike.
        StopServiceNative(c2);
        return 0u;
    }

    /// <summary>
    /// Only control code 0 stops the service and sets c4 to 1. Every control code, handled or not,
    /// returns 1.
    /// </summary>
    internal static unsafe int ServiceControlHandler(uint control)
    {
        if (control == 0u)
        {
            StopServiceNative(c2);
            c4 = 1;
        }
        return 1;
    }

    internal static void ThrowNestedModuleLoadException(Exception primary, Exception nested)
    {
        // Keeps both the failure that stopped the load and the one raised during cleanup, so
        // neither cause is lost.
        throw new fa.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", primary, nested);
    }

    internal static void ThrowModuleLoadException(string message)
    {
        throw new fa.ModuleLoadException(message);
    }

    internal static void ThrowModuleLoadException(string message, Exception inner)
    {
        throw new fa.ModuleLoadException(message, inner);
    }

    internal static void RegisterModuleUninitializer(System.EventHandler handler)
    {
        global::a1.b.a(handler);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInitializationComplete()
    {
        // True only once e3 is greater than 1. Values 0 and 1 both count as not complete.
        return e3 > 1u;
    }

    [SecuritySafeCritical]
    internal static unsafe int KeepAliveCallback(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    [SecuritySafeCritical]
    internal static bool IsInitializationPending()
    {
        // Pending in two cases. The first is when al() holds and dt is still false. The second is
        // when ak() holds, dz is false and ez is zero.
        if (al() && !dt)
        {
            return true;
        }
        return ak() && !dz && ez == 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDefaultDomainInitialized()
    {
        return dr;
    }

    /// <summary>
    /// Each Reset method returns one fixed-address field to zero or false. Clearing
    /// nativeInitialized makes DomainUnload skip its cleanup.
    /// </summary>
    internal static void ResetNativeInitialized()
    {
        nativeInitialized = 0;
    }

    internal static void ResetDomainUnloadEntered()
    {
        domainUnloadEntered = 0;
    }

    internal static void ResetVtablesInitialized()
    {
        vtablesInitialized = false;
    }

    internal static void ResetProcessState()
    {
        processState = 0;
    }

    internal static void ResetVtableState()
    {
        vtableState = 0;
    }

    internal static void ResetAppDomainState()
    {
        appDomainState = 0;
    }

    internal static void ResetNativeState()
    {
        nativeState = 0;
    }

    [SecuritySafeCritical]
    internal static unsafe void InitializeDefaultAppDomain(a5* loader)
    {
        // The text goes into the loader's string slot before ah() runs. If ah() throws, code that
        // reads the slot with GetString reports this text.
        SetString((a6*)loader, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        ah();
    }

    [SecurityCritical]
    internal static void UninitializeModule()
    {
        m();
    }

    [SecurityCritical]
    internal static unsafe int UninitializeDefaultDomain(void* cookie)
    {
        // After p(), dt and dz end up false whatever their earlier values were.
        p();
        dt = false;
        // NativeCall24 and the reset of ez run only while dw is set. Clearing dw makes a repeated
        // call skip them.
        if (dw)
        {
            NativeCall24();
            ez = 0;
            dw = false;
        }
        dz = false;
        return 0;
    }

    [PrePrepareMethod]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void DomainUnload(object source, System.EventArgs arguments)
    {
        // Runs only after native initialization, and only for the first caller.
        // Interlocked.Exchange stores 1 and returns the old value, so any later unload event sees
        // 1 and does nothing.
        if (nativeInitialized != 0 && Interlocked.Exchange(ref domainUnloadEntered, 1) == 0)
        {
            // du counts active loads, and only the unload that brings it to zero also calls y().
            // Example: with du at 2, one unload leaves 1 and skips y(), and the next leaves 0 and
            // calls it.
            int remaining = Interlocked.Decrement(ref du);
            UninitializeModule();
            if (remaining == 0)
            {
                y();
            }
        }
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void CleanupOnFailure(a5* loader, Exception primary)
    {
        try
        {
            // Undoes the load count raised in InitializeLoader. Unlike DomainUnload, it does not
            // check or set the entered flag.
            int remaining = Interlocked.Decrement(ref du);
            UninitializeModule();
            if (remaining == 0)
            {
                y();
            }
        }
        catch (Exception e)
        {
            // A failure during cleanup is rethrown as a nested load exception that carries the
            // original failure as well.
            ThrowNestedModuleLoadException(primary, e);
        }
        catch
        {
            // Catches thrown objects that are not Exception, so even these are reported with the
            // primary failure.
            ThrowNestedModuleLoadException(primary, null);
        }
    }

    [SecurityCritical]
    internal static unsafe a5* ConstructLoader(a5* loader)
    {
        // The loader's message slot lives from ConstructLoader to DestructLoader. SetString and
        // GetString on the loader are only valid between the two.
        AllocStringHandle((a6*)loader);
        return loader;
    }

    [SecurityCritical]
    internal static unsafe void DestructLoader(a5* loader)
    {
        FreeStringHandle((a6*)loader);
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void InitializeLoader(a5* loader)
    {
        bool incremented = false;
        // The increment sits in an empty try's finally so it cannot be interrupted by a thread
        // abort, and incremented records whether it happened so cleanup never decrements a
        // count that was not raised.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // The general message is stored first. Any later SetString on this loader replaces it
            // before a failure is reported.
            SetString((a6*)loader, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref du);
                incremented = true;
            }
            // Runs only after the count has been raised, so a failure here always reaches the
            // cleanup path.
            d(loader);
        }
        catch (Exception e)
        {
            if (incremented)
            {
                // Cleanup runs before the throw, so the load count is back down when callers see
                // the exception.
                CleanupOnFailure(loader, e);
            }
            // The message is read back from the loader's slot. The text thrown is whatever was
            // stored last, for example by InitializeDefaultAppDomain.
            ThrowModuleLoadException(GetString((a6*)loader), e);
        }
        catch
        {
            if (incremented)
            {
                CleanupOnFailure(loader, null);
            }
            ThrowModuleLoadException(GetString((a6*)loader), null);
        }
    }

    [SecuritySafeCritical]
    internal static unsafe string GetString(a6* handle)
    {
        // Returns the text stored by SetString, or null if only AllocStringHandle has run.
        return (string)((GCHandle)new IntPtr(*(long*)handle)).Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe a6* SetString(a6* handle, string value)
    {
        GCHandle gcHandle = (GCHandle)new IntPtr(*(long*)handle);
        gcHandle.Target = value;
        return handle;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeStringHandle(a6* handle)
    {
        ((GCHandle)new IntPtr(*(long*)handle)).Free();
        *(long*)handle = 0L;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe a6* AllocStringHandle(a6* handle)
    {
        *(long*)handle = ((IntPtr)GCHandle.Alloc(null)).ToInt64();
        return handle;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe ValueType GetLockHandle()
    {
        // lockHandle holds the raw handle value, and null means no lock exists. The GCHandle is
        // returned boxed as ValueType so that null can stand for "none".
        if (lockHandle != null)
        {
            return GCHandle.FromIntPtr(new IntPtr(lockHandle));
        }
        return null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void CreateLock(object lockObject)
    {
        // lockHandle is cleared before a(lockObject) runs. IsLockCreated reports true afterwards
        // only if lockHandle is non-null again.
        lockHandle = null;
        a(lockObject);
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    [SecurityCritical]
    internal static bool IsLockCreated()
    {
        return GetLockHandle() != null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void AddLockReference()
    {
        // The first reference creates the lock and restarts the count at 0, so the increment below
        // leaves it at 1.
        if (!IsLockCreated())
        {
            CreateLock(new object());
            lockCount = 0;
        }
        lockCount = lockCount + 1;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void ReleaseLockReference()
    {
        // Each release must match an earlier AddLockReference. Dropping the last reference calls
        // v().
        lockCount = lockCount - 1;
        if (lockCount == 0)
        {
            v();
        }
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool EnterLock()
    {
        AddLockReference();
        // Adds a reference and then reports whether a lock exists. The exit-table setup uses this
        // result to decide whether to allocate.
        return IsLockCreated();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ExitLock()
    {
        ReleaseLockReference();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe int InitializeExitTable()
    {
        int result = 0;
        if (EnterLock())
        {
            // 256 bytes hold 32 entries of 8 bytes each, which matches the 32 stored as the size.
            // The size therefore counts entries, not bytes.
            IntPtr table = Marshal.AllocHGlobal(256);
            // Only the encoded form of the block's address is kept, and it must go through
            // DecodePointer before use. Begin and end start equal, which marks the table as empty.
            eh = (delegate*<void>*)EncodePointer(table.ToPointer());
            em = eh;
            ei = 32uL;
            result = 1;
        }
        // Returns 0 without allocating when no lock exists, and 1 after allocating.
        return result;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe int InitializeAppDomainExitTable()
    {
        if (EnterLock())
        {
            IntPtr table = Marshal.AllocHGlobal(256);
            exitTableBegin = (delegate*<void>*)EncodePointer(table.ToPointer());
            exitTableEnd = exitTableBegin;
            exitTableSize = 32uL;
        }
        // Unlike InitializeExitTable, this returns 1 whether or not the table was allocated.
        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetModuleHandle()
    {
        // The handle of the module that contains type be.
        return typeof(be).Module.ModuleHandle;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> function)
    {
        // Reads the numeric value of the function pointer as a metadata token. It resolves that
        // token to a method in the same module as be and returns the method's native entry
        // address.
        return (delegate*<void*>)(void*)GetModuleHandle().ResolveMethodHandle((int)(nint)function).GetFunctionPointer();
    }

    /// <summary>
    /// Win32 counterpart of EncodePointer. It turns an encoded value back into the address that was
    /// given to EncodePointer in the same process.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint="DecodePointer")]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* DecodePointer(void* pointer);

    /// <summary>
    /// The result is not a usable address until it has passed back through DecodePointer.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint="EncodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* EncodePointer(void* pointer);

    /// <summary>
    /// The entry points declared below are bound with MethodImplOptions.Unmanaged, so their bodies
    /// are native code and only their signatures appear here.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint NativeCall1();

    /// <summary>
    /// ServiceWorkerThread reads a non-negative result from this call as a successful start.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int StartServiceNative(void* server);

    /// <summary>
    /// ServiceWorkerThread calls this on every exit path, and ServiceControlHandler calls it for
    /// control code 0, so it can run more than once.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void StopServiceNative(void* server);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* NativeCall2(ulong value);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* NativeCall3(ulong value);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint NativeCall4();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint NativeCall5();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void NativeCall6(void* pointer, ao* data);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void NativeCall7(void* pointer, ulong size);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void NativeCall8(aq* first, aq* second);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void NativeCall9(void* pointer, ulong size);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void NativeCall10(aq* value);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int NativeCall11(uint value);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int NativeCall12(void* pointer, uint value);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int NativeCall13(void* pointer, int value, aw* data, void* second, uint third, uint fourth, void* fifth, uint sixth, void* seventh);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int NativeCall14();

    /// <summary>
    /// Called by ServiceWorkerThread with uint.MaxValue as the time limit.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint WaitForHandle(void* handle, uint milliseconds);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int NativeCall15(c* first, e* second, uint third, uint fourth, uint* result);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void NativeCall16();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* NativeCall17(v* data, int first, int second, sbyte* text);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int NativeCall18(ax* data);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int NativeCall19(ay* first, az* second);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int NativeCall20(void* pointer);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint NativeCall21();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void NativeCall22(uint value);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* NativeCall23();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void NativeCall24();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void NativeCall25();

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void NativeCall26();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int NativeCall27(bd* data);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void NativeCall28();

    /// <summary>
    /// FixedAddressValueType keeps each of these static fields at one address for its whole
    /// lifetime, so native code can hold pointers to them.
    /// </summary>
    [FixedAddressValueType]
    internal static int domainUnloadEntered;

    [FixedAddressValueType]
    internal static a4 vtableState;

    [FixedAddressValueType]
    internal static a4 nativeState;

    /// <summary>
    /// Must be nonzero for DomainUnload to release the load count and uninitialize.
    /// </summary>
    [FixedAddressValueType]
    internal static int nativeInitialized;

    [FixedAddressValueType]
    internal static bool vtablesInitialized;

    [FixedAddressValueType]
    internal static a4 processState;

    [FixedAddressValueType]
    internal static a4 appDomainState;

    /// <summary>
    /// Encoded address just past the last used entry. It equals exitTableBegin while the table is
    /// empty.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate* <void>* exitTableEnd;

    /// <summary>
    /// Raw GCHandle value of the lock object, or null when no lock exists. GetLockHandle and
    /// IsLockCreated test this field.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* lockHandle;

    /// <summary>
    /// Number of outstanding lock references. It is raised by AddLockReference and lowered by
    /// ReleaseLockReference.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockCount;

    /// <summary>
    /// Capacity of the table in entries: 32 for the 256-byte block.
    /// </summary>
    [FixedAddressValueType]
    internal static ulong exitTableSize;

    /// <summary>
    /// Encoded start address of the block allocated in InitializeAppDomainExitTable.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate* <void>* exitTableBegin;
}

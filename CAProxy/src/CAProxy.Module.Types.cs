using System;

namespace CAProxy
{
    public interface IManagedCAProxyFactory
    {
    }

    public interface IManagedCertAdminProxy
    {
    }

    public interface IManagedCertReqProxy
    {
    }
}

namespace CAProxy.Models
{
    /// <summary>
    /// One column of a result row; Type tells which value is set: 1 long, 2 date, 3 binary,
    /// 4 string.
    /// </summary>
    public class CertTransDbResultColumn
    {
        public int Type { get; set; }
        public int ColumnIndex { get; set; }
        public int? IntValue { get; set; }
        public DateTime? DateValue { get; set; }
        public byte[] BinaryValue { get; set; }
        public string StringValue { get; set; }
    }
}

/// <summary>
/// Slot holding the GCHandle of a factory.
/// </summary>
internal struct k
{
    internal long handle;
}

/// <summary>
/// Slot holding the GCHandle of a CertAdmin proxy.
/// </summary>
internal struct l
{
    internal long handle;
}

/// <summary>
/// Slot holding the GCHandle of a logger.
/// </summary>
internal struct m
{
    internal long handle;
}

/// <summary>
/// Slot holding the GCHandle of a CertReq proxy.
/// </summary>
internal struct ak
{
    internal long handle;
}

/// <summary>
/// The native CCertAdmin, as far as the managed half reads it.
/// </summary>
internal struct d
{
    internal m logger;
}

/// <summary>
/// The native CCertReq, as far as the managed half reads it.
/// </summary>
internal struct ah
{
    internal m logger;
}

internal struct g { }
internal struct h { }
internal struct ao { }
internal struct aq { }
internal struct aw { }
internal struct ax { }
internal struct ay { }
internal struct az { }
internal struct bd { }
internal struct v { }
internal struct c { }
internal struct e { }

internal partial class Module1
{
    /// <summary>
    /// The native server the service wrapper starts and stops.
    /// </summary>
    internal static unsafe void* c2;

    /// <summary>
    /// The handle the service worker thread waits on.
    /// </summary>
    internal static unsafe void* c7;

    /// <summary>
    /// Set when the control handler stopped the server.
    /// </summary>
    internal static int c4;

    internal static unsafe Common.Logging.ILog a(d* admin)
    {
        return GetLogger(&admin->logger);
    }

    internal static unsafe Common.Logging.ILog a(ah* request)
    {
        return GetLogger(&request->logger);
    }
}

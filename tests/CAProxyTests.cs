/*
 * Checks the managed side of the CA proxy module. Unsupported CCertAdmin and CCertReq calls log
 * through the logger in each object's slot and return E_NOTIMPL. Slots hold their objects until
 * freed, and column sizes are padded to four bytes. Exceptions are described with their HRESULTs,
 * the module lock lives as long as its references, and loaders initialize and clean up as
 * expected. Slots are stack structs passed by pointer, so each test allocates a slot before use
 * and frees it at the end.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using CAProxy;
using CAProxy.Models;
using Common.Logging.Simple;
using Xunit;

namespace Security.Tests
{
    public unsafe class CAProxyTests
    {
        /// <summary>
        /// E_NOTIMPL as a signed int; DescribeException writes it as 80004001.
        /// </summary>
        private const int E_NOTIMPL = -2147467263;

        private class Factory : IManagedCAProxyFactory { }
        private class CertAdminProxy : IManagedCertAdminProxy { }
        private class CertReqProxy : IManagedCertReqProxy { }

        /// <summary>
        /// AllocLoggerHandle returns the slot pointer, so the allocation feeds SetLogger directly;
        /// the caller must free the slot afterwards.
        /// </summary>
        private static CapturingLogger Logger(m* slot)
        {
            var logger = (CapturingLogger)new CapturingLoggerFactoryAdapter().GetLogger("CAProxy");
            Module1.SetLogger(Module1.AllocLoggerHandle(slot), logger);
            return logger;
        }

        private static string[] Lines(CapturingLogger logger)
        {
            return logger.LoggerEvents.Select(e => e.Level + " " + e.RenderedMessage).ToArray();
        }

        [Fact]
        public void UnsupportedOperations_LogThroughTheObjectsLoggerAndReturnNotImplemented()
        {
            d admin;
            CapturingLogger adminLogger = Logger(&admin.logger);
            Assert.Equal(E_NOTIMPL, Module1.CertAdminDeleteRow(&admin, null, 0, default(h), 0, 0, null));
            // Each unsupported call logs a Debug line with its qualified name on entry, then a
            // Warn that it is not implemented.
            Assert.Equal(new[] { "Debug CCertAdmin::DeleteRow", "Warn CCertAdmin::DeleteRow: not implemented" }, Lines(adminLogger));
            Module1.FreeLoggerHandle(&admin.logger);

            ah request;
            CapturingLogger requestLogger = Logger(&request.logger);
            Assert.Equal(E_NOTIMPL, Module1.CertReqGetCAPropertyInfo(&request, null, null, null));
            Assert.Equal(new[] { "Debug CCertReq::GetCAPropertyInfo", "Warn CCertReq::GetCAPropertyInfo: not implemented" }, Lines(requestLogger));
            Module1.FreeLoggerHandle(&request.logger);
        }

        [Fact]
        public void Slots_KeepManagedObjectsUntilFreed()
        {
            k factorySlot;
            Module1.AllocFactoryHandle(&factorySlot);
            // A newly allocated slot reads back as null until SetFactory fills it.
            Assert.Null(Module1.GetFactory(&factorySlot));
            var factory = new Factory();
            Module1.SetFactory(&factorySlot, factory);
            // A collection is forced between set and get, and the slot must still return the same
            // instance afterwards.
            GC.Collect();
            Assert.Same(factory, Module1.GetFactory(&factorySlot));
            Module1.FreeFactoryHandle(&factorySlot);
            // Freeing resets the slot's handle field to 0.
            Assert.Equal(0L, factorySlot.handle);

            l adminSlot;
            var admin = new CertAdminProxy();
            Module1.SetCertAdminProxy(Module1.AllocCertAdminProxyHandle(&adminSlot), admin);
            Assert.Same(admin, Module1.GetCertAdminProxy(&adminSlot));
            Module1.FreeCertAdminProxyHandle(&adminSlot);
            Assert.Equal(0L, adminSlot.handle);

            ak requestSlot;
            var request = new CertReqProxy();
            Module1.SetCertReqProxy(Module1.AllocCertReqProxyHandle(&requestSlot), request);
            Assert.Same(request, Module1.GetCertReqProxy(&requestSlot));
            Module1.FreeCertReqProxyHandle(&requestSlot);
            Assert.Equal(0L, requestSlot.handle);

            // String slots follow the same alloc, set, get and free order; a loader's message slot
            // is of this kind.
            a6 stringSlot;
            Module1.SetString(Module1.AllocStringHandle(&stringSlot), "text");
            Assert.Equal("text", Module1.GetString(&stringSlot));
            Module1.FreeStringHandle(&stringSlot);
            Assert.Equal(0L, stringSlot.handle);
        }

        /// <summary>
        /// Index 3 is set so the error for a bad Type can name the column; without set, every value
        /// property stays null.
        /// </summary>
        private static int Size(int type, Action<CertTransDbResultColumn> set = null)
        {
            var column = new CertTransDbResultColumn { Type = type, ColumnIndex = 3 };
            set?.Invoke(column);
            return Module1.GetColumnDataSize(column);
        }

        [Fact]
        public void GetColumnDataSize_CountsEachTypePaddedToFourBytes()
        {
            // Sizes round up to a multiple of four: five binary bytes give 8, four give 4, three
            // string characters give 8 and an empty string 4.
            Assert.Equal(4, Size(1, c => c.IntValue = 7));
            Assert.Equal(8, Size(2, c => c.DateValue = DateTime.Now));
            Assert.Equal(8, Size(3, c => c.BinaryValue = new byte[5]));
            Assert.Equal(4, Size(3, c => c.BinaryValue = new byte[4]));
            Assert.Equal(8, Size(4, c => c.StringValue = "abc"));
            Assert.Equal(4, Size(4, c => c.StringValue = ""));
            // For all four types, a column whose value is null has size 0.
            Assert.Equal(new[] { 0, 0, 0, 0 }, new[] { Size(1), Size(2), Size(3), Size(4) });

            // A Type outside 1 to 4 throws a plain Exception naming the value and the column
            // index.
            Exception ex = Assert.Throws<Exception>(() => Size(7));
            Assert.Equal("Invalid value '7' for Type in column '3'", ex.Message);
        }

        [Fact]
        public void DescribeException_AddsHResultsAndStackTracesUnlessMessagesOnly()
        {
            // The exception is thrown and caught so that it carries a stack trace for the full
            // description.
            Exception ex;
            try
            {
                throw new InvalidOperationException("outer", new COMException("Not implemented", E_NOTIMPL));
            }
            catch (Exception caught)
            {
                ex = caught;
            }
            string nl = Environment.NewLine;

            // With messages only, each exception appears from outer to inner, each followed by a
            // blank line, and the COM one gets its HRESULT in hex in parentheses.
            Assert.Equal("outer" + nl + nl + "Not implemented (80004001)" + nl + nl, Module1.DescribeException(ex, true));
            string full = Module1.DescribeException(ex, false);
            // The full form includes stack traces, so this test's name appears; the inner
            // exception was never thrown, and the text ends with three line endings after its
            // message.
            Assert.Contains(nameof(DescribeException_AddsHResultsAndStackTracesUnlessMessagesOnly), full);
            Assert.EndsWith("Not implemented (80004001)" + nl + nl + nl, full);
            // A null exception yields an empty string.
            Assert.Equal("", Module1.DescribeException(null, false));
        }

        [Fact]
        public void LockReferences_CreateTheLockAndReleaseItWithTheLast()
        {
            // Expected lifecycle: no lock before the first reference, a lock that can be entered
            // and exited while referenced, and no lock and a null handle after the last release.
            Assert.False(Module1.IsLockCreated());
            Module1.AddLockReference();
            Assert.True(Module1.EnterLock());
            Module1.ExitLock();
            Assert.True(Module1.IsLockCreated());
            Module1.ReleaseLockReference();
            Assert.False(Module1.IsLockCreated());
            Assert.Null(Module1.GetLockHandle());
        }

        [Fact]
        public void InitializeLoader_CompletesInitializationAndDomainUnloadCleansUpOnce()
        {
            a5 first, second;
            // ConstructLoader returns the loader pointer, so each loader is built and initialized
            // in one statement; two loaders stand for two loads of the module.
            Module1.InitializeLoader(Module1.ConstructLoader(&first));
            Module1.InitializeLoader(Module1.ConstructLoader(&second));

            Assert.True(Module1.IsInitializationComplete());
            Assert.Equal(2, Module1.du);
            // Only the first loader initializes the default domain.
            Assert.Equal("The C++ module failed to load while attempting to initialize the default appdomain.\n", Module1.GetString((a6*)&first));
            // The cast works because the message slot is the loader's first field.
            Assert.Equal("The C++ module failed to load.\n", Module1.GetString((a6*)&second));

            // DomainUnload is called twice but acts once: du drops from 2 to 1, the default domain
            // reads as uninitialized, and nativeInitialized stays 1.
            Module1.DomainUnload(null, EventArgs.Empty);
            Module1.DomainUnload(null, EventArgs.Empty);
            Assert.Equal(1, Module1.du);
            Assert.False(Module1.IsDefaultDomainInitialized());
            Assert.Equal(1, Module1.nativeInitialized);

            // Releasing the last reference resets the module's state.
            Module1.CleanupOnFailure(&second, null);
            Assert.Equal(0, Module1.du);
            Assert.Equal(0, Module1.nativeInitialized);
            Assert.Equal(0, Module1.domainUnloadEntered);
            Module1.DestructLoader(&first);
            Module1.DestructLoader(&second);
        }
    }
}

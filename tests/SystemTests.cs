/*
 * Exercises LogHandler's event log calls and RegistryHandler's registry calls against real
 * storage, and each test class cleans up in Dispose. The event log tests use the
 * MONO_EVENTLOG_TYPE variable to point Mono's local event log at a fresh temporary folder, so
 * entries are written there and deleted with it. The registry tests write under one LocalMachine
 * key that is removed after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DORMELIA.PlatformServices;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
    public class EventLogTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance gives each test its own empty log store.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public EventLogTests()
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
        }

        public void Dispose()
        {
            // The variable is cleared first, so later code is not routed to the folder about to be
            // deleted.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

#pragma warning disable 612
        [Fact]
        public void WriteEventLogEntry_CreatesTheSourceFirstThenWritesWithSeverity()
        {
            // The first write only creates the source; the assertion below expects its message
            // absent from the log.
            LogHandler.WriteEventLogEntry("CAProxyTests", "CAProxyLog", "dropped", LogHandler.EntrySeverity.Error);
            Assert.True(LogHandler.IsRegistered("CAProxyTests", "CAProxyLog"));

            LogHandler.WriteEventLogEntry("CAProxyTests", "CAProxyLog", "written", LogHandler.EntrySeverity.Warning);
            LogHandler.WriteEventLogEntry("CAProxyTests", "CAProxyLog", "noted", LogHandler.EntrySeverity.Information);
            Assert.Equal(new[] { "Warning written", "Information noted" },
                new EventLog("CAProxyLog").Entries.Cast<EventLogEntry>().Select(e => e.EntryType + " " + e.Message));
        }
#pragma warning restore 612

        [Fact]
        public void CreateLogSource_CreatesOnceAndNeedsSourceAndLog()
        {
            Assert.True(LogHandler.CreateLogSource("CAProxyTests", "CAProxyLog"));
            Assert.False(LogHandler.CreateLogSource("CAProxyTests", "CAProxyLog"));
            // Throws<Exception> matches only that exact type, so a derived exception would fail
            // these checks.
            Assert.Throws<Exception>(() => LogHandler.IsRegistered("CAProxyTests", ""));
            Assert.Throws<Exception>(() => LogHandler.IsRegistered(null, "CAProxyLog"));
        }
    }

    public class RegistryTests : IDisposable
    {
        private const string KeyPath = @"SOFTWARE\Security.Tests.Registry";

        public void Dispose()
        {
            // Passing false tolerates a key that the test never created.
            RegistryHandler.OpenRegistryKey(RegistryHive.LocalMachine).DeleteSubKeyTree(KeyPath, false);
        }

        [Fact]
        public void RegistryValues_AreWrittenAndReadBackAndMissingOnesAreNull()
        {
            RegistryHandler.SetRegistryValue(RegistryHive.LocalMachine, KeyPath, "ConfigFile", "/etc/caproxy/nlog.config");
            // The second write differs only in letter case, which shows that the value is
            // overwritten rather than kept.
            RegistryHandler.SetRegistryValue(RegistryHive.LocalMachine, KeyPath, "ConfigFile", "/etc/caproxy/NLog.config");

            Assert.Equal("/etc/caproxy/NLog.config", RegistryHandler.GetRegistryValue(RegistryHive.LocalMachine, KeyPath, "ConfigFile"));
            Assert.Null(RegistryHandler.GetRegistryValue(RegistryHive.LocalMachine, KeyPath, "Missing"));
            Assert.Null(RegistryHandler.GetRegistryValue(RegistryHive.LocalMachine, KeyPath + @"\Missing", "ConfigFile"));
        }
    }
}

/*
 * Checks logging setup through NLog and Common.Logging. Settings are taken from files, registry
 * values and defaults in a fixed order, and setup falls back to trace output when NLog can't be
 * set up. The tests also cover the names of class, object and event loggers, event messages as
 * query strings, and method and controller entry lines. Each NLog file made by files.NLog has a
 * memory target of the given name, which Lines reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Logging.Simple;
using DORMELIA.PlatformServices;
using DORMELIA.PlatformServices.NLog;
using Microsoft.Win32;
using NLog.Targets;
using Xunit;
using static DORMELIA.PlatformServices.ILogExtensions;

namespace Security.Tests
{
    public class LoggingTests : IDisposable
    {
        private const string RegistryKeyPath = @"SOFTWARE\Security.Tests.Logging";
        private readonly ConfigFiles files = new ConfigFiles();

        private static IList<string> Lines(string target)
        {
            // Reads the lines captured by the memory target of that name in the current NLog
            // configuration.
            return NLog.LogManager.Configuration.FindTargetByName<MemoryTarget>(target).Logs;
        }

        private static bool IsConfiguredFrom(string target)
        {
            return NLog.LogManager.Configuration.FindTargetByName(target) != null;
        }

        public void Dispose()
        {
            // Deletes the whole test subtree; false lets this pass when a test never created the
            // key.
            RegistryHandler.OpenRegistryKey(RegistryHive.LocalMachine).DeleteSubKeyTree(RegistryKeyPath, false);
            files.Dispose();
        }

        [Fact]
        public void ConfigureLogManager_LogsThroughNLogAndWarnsWhenReconfigured()
        {
            LogHandler.ConfigureLogManager(files.NLog("first"));
            LogHandler.GetClassLogger<LoggingTests>().Info("hello");
            IList<string> first = Lines("first");
            // Each line holds the logger name, level and message joined by bars.
            Assert.Contains("Security.Tests.LoggingTests|Info|hello", first);

            LogHandler.ConfigureLogManager(files.NLog("second"));
            Assert.True(IsConfiguredFrom("second"));
            // The reconfiguration warning lands in the first target, so it is logged before the
            // new configuration takes over.
            Assert.Contains("DORMELIA.PlatformServices.LogHandler|Warn|Logging has already been configured for this application domain, and is now being reconfigured. This may cause lapses in logging", first);
        }

        [Fact]
        public void ConfigureLogManager_TakesTheFileSettingThenTheRegistrySettingThenTheDefault()
        {
            // Order checked below: the app config's NLogConfigFile, then the registry value that
            // NLogRegistryPath names as key!value, then the default file, then a key and value
            // passed in directly.
            RegistryHandler.SetRegistryValue(RegistryHive.LocalMachine, RegistryKeyPath, "Setting", files.NLog("fromRegistrySetting"));
            RegistryHandler.SetRegistryValue(RegistryHive.LocalMachine, RegistryKeyPath, "Default", files.NLog("fromRegistryDefault"));
            string defaultFile = files.NLog("fromDefaultFile");
            string registrySetting = RegistryKeyPath + "!Setting";

            // With both settings present, the file setting wins.
            Assert.Equal("fromFileSetting", DomainLogging.ConfiguredTarget(
                files.App("NLogConfigFile", files.NLog("fromFileSetting"), "NLogRegistryPath", registrySetting), defaultFile));
            Assert.Equal("fromRegistrySetting", DomainLogging.ConfiguredTarget(
                files.App("NLogRegistryPath", registrySetting), defaultFile));
            // A registry setting without exactly one '!' falls through to the defaults.
            Assert.Equal("fromDefaultFile", DomainLogging.ConfiguredTarget(
                files.App("NLogRegistryPath", RegistryKeyPath), defaultFile));
            // An empty file setting and no default file fall through to the key and value given as
            // arguments.
            Assert.Equal("fromRegistryDefault", DomainLogging.ConfiguredTarget(
                files.App("NLogConfigFile", ""), null, RegistryKeyPath, "Default"));
        }

        [Fact]
        public void ConfigureLogManager_FallsBackToTraceOutputWhenNLogCannotBeSetUp()
        {
            // A missing file leaves Common.Logging on the trace adapter instead of failing; a
            // registry value that does not exist does the same.
            LogHandler.ConfigureLogManager(files.Missing);
            Assert.IsType<TraceLoggerFactoryAdapter>(Common.Logging.LogManager.Adapter);

            LogHandler.ConfigureLogManager(RegistryKeyPath, "NoSuchValue");
            Assert.IsType<TraceLoggerFactoryAdapter>(Common.Logging.LogManager.Adapter);
        }

        private class Client : LoggingClientBase
        {
            /// <summary>
            /// The base class supplies both loggers, named after the runtime type, so the names
            /// come out as LoggingTests+Client.
            /// </summary>
            public void Write()
            {
                Logger.Info("client");
                EventLogger.Info("client event");
            }
        }

        [Fact]
        public void Loggers_AreNamedByClassByObjectTypeAndAsEventLoggers()
        {
            LogHandler.ConfigureLogManager(files.NLog("names"));
            LogHandler.GetClassLogger<LoggingTests>().Info("class");
            // A reflected logger is named after the object's type, here System.Uri.
            LogHandler.GetReflectedLogger(new Uri("http://localhost/")).Info("object");
            LogHandler.GetEventLogger().Info("event");
            LogHandler.GetReflectedEventLogger(this).Info("object event");
            new Client().Write();

            // Event loggers add -EVENT to the name, the plain event logger uses a fixed name, and
            // nested classes show with a plus.
            Assert.Equal(new[]
            {
                "Security.Tests.LoggingTests|Info|class",
                "System.Uri|Info|object",
                "DORMELIA.CMS-EVENT|Info|event",
                "Security.Tests.LoggingTests-EVENT|Info|object event",
                "Security.Tests.LoggingTests+Client|Info|client",
                "Security.Tests.LoggingTests+Client-EVENT|Info|client event",
            }, Lines("names"));
        }

        [Fact]
        public void EventMessages_AreRenderedThroughTheQueryStringLayout()
        {
            // The event ID comes first, then the category, then the URL-encoded message, with
            // spaces as plus and '=' and '&' escaped.
            string query = LogHandler.BuildEventQueryString(2, 5, "a=b & c");
            Assert.Equal("eventID=5&categoryID=2&eventMessage=a%3db+%26+c", query);

            // The layout reads each item by name; a message that is not a query string renders all
            // items empty, leaving only the slashes.
            LogHandler.ConfigureLogManager(files.NLog("events", "${query-string:item=eventID}/${query-string:item=categoryID}/${query-string:item=eventMessage}"));
            LogHandler.GetEventLogger().Info(query);
            LogHandler.GetEventLogger().Info("not a query");
            Assert.Equal(new[] { "5/2/a=b & c", "//" }, Lines("events"));
        }

        [Fact]
        public void QueryDictionary_SkipsPartsThatAreNotKeyValue()
        {
            // Parts that are empty, lack '=', hold two '=' or have an empty value are left out,
            // and values are URL-decoded.
            var query = new QueryDictionary("a=1&&b&c=x=y&d=&e=%26");
            Assert.Equal(new Dictionary<string, string> { { "a", "1" }, { "e", "&" } }, query);
        }

        [Fact]
        public void MethodAndControllerLines_AreLoggedAtTheChosenLevel()
        {
            var logger = new CapturingLoggerFactoryAdapter().GetLogger("lines");
            var events = ((CapturingLogger)logger).LoggerEvents;
            // With no level given, entry logs at Trace; the name comes from the calling method, so
            // the messages name this test.
            logger.MethodEntry();
            logger.MethodExit(MethodLogLevel.Debug);
            // Controller lines wrap the method name as /controller/method/.
            logger.ControllerEntry("Orders");
            logger.ControllerExit("Orders", MethodLogLevel.Debug);

            Assert.Equal(new[]
            {
                "Trace Entered 'MethodAndControllerLines_AreLoggedAtTheChosenLevel' method.",
                "Debug Leaving 'MethodAndControllerLines_AreLoggedAtTheChosenLevel' method.",
                "Trace Entered '/Orders/MethodAndControllerLines_AreLoggedAtTheChosenLevel/' method.",
                "Debug Leaving '/Orders/MethodAndControllerLines_AreLoggedAtTheChosenLevel/' method.",
            }, events.Select(e => e.Level + " " + e.RenderedMessage));
            // Level value 2 is not handled and throws NotImplementedException.
            Assert.Throws<NotImplementedException>(() => logger.MethodEntry((MethodLogLevel)2));
        }
    }
}

/*
 * Wraps Common.Logging for the platform. Extension methods write entry and exit lines, and
 * LoggingClientBase and LogHandler hand out ordinary and "-EVENT" loggers named after a type.
 * LogHandler picks an NLog configuration file from app settings, the registry or a caller default,
 * and installs a trace adapter instead if building the NLog adapter throws. Error helpers wrap
 * exceptions in LoggableException, log them and rethrow by default. Event details are packed as a
 * query string in the form QueryStringLayoutRenderer splits back into fields, and Windows event
 * log helpers sit alongside.
 */
using System;
using System.Web;
using System.Text;
using Common.Logging;
using Common.Logging.Simple;
using NLogLogManager = NLog.LogManager;
using System.Diagnostics;
using NLog.Config;
using NLog.LayoutRenderers;
using CommonLogFactory = Common.Logging.LogManager;
using System.Collections.Generic;
using Common.Logging.NLog;
using System.Runtime.CompilerServices;

namespace DORMELIA.PlatformServices
{
    /// <summary>
    /// CallerMemberName fills memberName with the calling method's name when the argument is
    /// omitted, so a call from Save logs "Entered 'Save' method."
    /// </summary>
    public static class ILogExtensions
    {
        public static void MethodEntry(this ILog logger, MethodLogLevel methodLogLevel = MethodLogLevel.Trace, [CallerMemberName]string memberName = "")
        {
            string message = string.Format("Entered '{0}' method.", memberName);
            // Only the two enum members are handled, and a MethodLogLevel cast from any other
            // integer throws NotImplementedException.
            switch (methodLogLevel)
            {
                case MethodLogLevel.Trace:
                    logger.Trace(message);
                    break;

                case MethodLogLevel.Debug:
                    logger.Debug(message);
                    break;

                default:
                    throw new NotImplementedException();
            }
        }

        public static void MethodExit(this ILog logger, MethodLogLevel methodLogLevel = MethodLogLevel.Trace, [CallerMemberName]string memberName = "")
        {
            string message = string.Format("Leaving '{0}' method.", memberName);
            switch (methodLogLevel)
            {
                case MethodLogLevel.Trace:
                    logger.Trace(message);
                    break;

                case MethodLogLevel.Debug:
                    logger.Debug(message);
                    break;

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Controller and member are shaped like a route, e.g. controller "Home" called from Index
        /// logs "Entered '/Home/Index/' method."
        /// </summary>
        public static void ControllerEntry(this ILog logger, string controller, MethodLogLevel methodLogLevel = MethodLogLevel.Trace, [CallerMemberName]string memberName = "")
        {
            string message = string.Format("Entered '/{0}/{1}/' method.", controller, memberName);
            switch (methodLogLevel)
            {
                case MethodLogLevel.Trace:
                    logger.Trace(message);
                    break;

                case MethodLogLevel.Debug:
                    logger.Debug(message);
                    break;

                default:
                    throw new NotImplementedException();
            }
        }

        public static void ControllerExit(this ILog logger, string controller, MethodLogLevel methodLogLevel = MethodLogLevel.Trace, [CallerMemberName]string memberName = "")
        {
            string message = string.Format("Leaving '/{0}/{1}/' method.", controller, memberName);
            switch (methodLogLevel)
            {
                case MethodLogLevel.Trace:
                    logger.Trace(message);
                    break;

                case MethodLogLevel.Debug:
                    logger.Debug(message);
                    break;

                default:
                    throw new NotImplementedException();
            }
        }

        public enum MethodLogLevel
        {
            Trace,
            Debug
        }
    }

    public interface ILoggingClient
    {
        ILog Logger { get; }
    }

    public interface IEventLoggingClient
    {
        ILog EventLogger { get; }
    }

    /// <summary>
    /// Both loggers are resolved on first access and cached per instance; since the name comes from
    /// GetType, a subclass logs under its own type name rather than LoggingClientBase.
    /// </summary>
    public class LoggingClientBase
    {
        private ILog _logger = null;
        protected ILog Logger
        {
            get
            {
                if (null == _logger)
                    _logger = LogHandler.GetReflectedLogger(this);

                return _logger;
            }
        }

        private ILog _eventLogger = null;
        protected ILog EventLogger
        {
            get
            {
                if (null == _eventLogger)
                    _eventLogger = LogHandler.GetReflectedEventLogger(this);

                return _eventLogger;
            }
        }
    }

    public static class LogHandler
    {
        /// <summary>
        /// Held around the flag check, flag update and adapter swap so that concurrent
        /// configuration calls run one at a time.
        /// </summary>
        private static object configLock = new object();
        /// <summary>
        /// Set by the first configuration; later calls only log a warning and still replace the
        /// adapter.
        /// </summary>
        private static bool isLoggingConfigured = false;


        public static ILog GetClassLogger<T>()
        {
            return CommonLogFactory.GetLogger(typeof(T));
        }

        public static ILog GetReflectedLogger(object o)
        {
            return CommonLogFactory.GetLogger(o.GetType());
        }

        /// <summary>
        /// One fixed logger name for all callers, unlike GetReflectedEventLogger, which derives a
        /// name per type.
        /// </summary>
        public static ILog GetEventLogger()
        {
            return CommonLogFactory.GetLogger("DORMELIA.CMS-EVENT");
        }

        /// <summary>
        /// The runtime type's full name gets "-EVENT" appended, e.g. type Ns.Foo gives logger
        /// "Ns.Foo-EVENT".
        /// </summary>
        public static ILog GetReflectedEventLogger(object o)
        {
            return CommonLogFactory.GetLogger(o.GetType().ToString() + "-EVENT");
        }

        /// <summary>
        /// Only the message is URL-encoded, since the IDs are integers; a message "a&amp;b" becomes
        /// eventMessage=a%26b, so its ampersand cannot split the pair, and QueryDictionary decodes
        /// it back.
        /// </summary>
        public static string BuildEventQueryString(int categoryID, int eventID, string eventMessage)
        {
            Dictionary<string, string> messageDict = new Dictionary<string, string>() 
            {
                { "eventID", eventID.ToString() },
                { "categoryID", categoryID.ToString() },
                { "eventMessage", System.Web.HttpUtility.UrlEncode(eventMessage) }
            };

            return BuildQueryString(messageDict);
        }

        /// <summary>
        /// The builder's length decides the separator, so no '&amp;' precedes the first pair;
        /// values are written as given, so callers must encode them first, and an empty dictionary
        /// yields an empty string.
        /// </summary>
        private static string BuildQueryString(Dictionary<string, string> dict)
        {
            StringBuilder query = new StringBuilder();

            foreach (string key in dict.Keys)
                query.AppendFormat("{0}{1}={2}", (query.Length == 0 ? "" : "&"), key, dict[key]);

            return query.ToString();
        }

        /// <summary>
        /// Lookup order: a non-empty NLogConfigFile app setting, then a NLogRegistryPath setting of
        /// the form key!name read from HKLM, then the default key and name given here.
        /// </summary>
        public static void ConfigureLogManager(string defaultRegKey, string defaultRegName)
        {
            string nlogFilePath = System.Configuration.ConfigurationManager.AppSettings["NLogConfigFile"];
            if (!string.IsNullOrEmpty(nlogFilePath))
            {
                InitializeLoggingAdapterFromFilePath(nlogFilePath);
            }
            else
            {
                string nlogRegistryPath = System.Configuration.ConfigurationManager.AppSettings["NLogRegistryPath"];
                string[] nlogRegistryData = null;
                // The registry setting counts only when it splits into exactly two parts, e.g.
                // "A!B" gives key A and name B; no '!' or more than one falls through to the
                // defaults.
                if (null != nlogRegistryPath)
                    nlogRegistryData = nlogRegistryPath.Split('!');

                if (null != nlogRegistryData && nlogRegistryData.Length == 2)
                    InitializeLoggingAdapterFromRegistry(nlogRegistryData[0], nlogRegistryData[1]);
                else
                    InitializeLoggingAdapterFromRegistry(defaultRegKey, defaultRegName);
            }
        }

        /// <summary>
        /// Same lookup order as the overload above, but the last fallback is a file path instead of
        /// a registry location.
        /// </summary>
        public static void ConfigureLogManager(string defaultFilePath)
        {
            string nlogFilePath = System.Configuration.ConfigurationManager.AppSettings["NLogConfigFile"];
            if (!string.IsNullOrEmpty(nlogFilePath))
            {
                InitializeLoggingAdapterFromFilePath(nlogFilePath);
            }
            else
            {
                string nlogRegistryPath = System.Configuration.ConfigurationManager.AppSettings["NLogRegistryPath"];
                string[] nlogRegistryData = null;
                if (null != nlogRegistryPath)
                    nlogRegistryData = nlogRegistryPath.Split('!');

                if (null != nlogRegistryData && nlogRegistryData.Length == 2)
                    InitializeLoggingAdapterFromRegistry(nlogRegistryData[0], nlogRegistryData[1]);
                else
                    InitializeLoggingAdapterFromFilePath(defaultFilePath);
            }
        }

        private static void InitializeLoggingAdapterFromRegistry(string key, string name)
        {
            // A missing key, missing value or non-string value becomes null here, and that null is
            // passed on as the configuration file path.
            InitializeLoggingAdapterFromFilePath(RegistryHandler.GetRegistryValue(Microsoft.Win32.RegistryHive.LocalMachine, key, name) as string);
        }

        private static void InitializeLoggingAdapterFromFilePath(string filePath)
        {
            lock (configLock)
            {
                if (isLoggingConfigured)
                {
                    // This warning goes through the adapter still installed, before it is replaced
                    // below.
                    CommonLogFactory.GetLogger(typeof(LogHandler)).Warn("Logging has already been configured for this application domain, and is now being reconfigured. This may cause lapses in logging");
                }
                isLoggingConfigured = true;

                // The flag is already set at this point, so even a failed NLog setup counts as
                // configured for later calls.
                try
                {
                    CommonLogFactory.Adapter = new NLogLoggerFactoryAdapter(
                        new Common.Logging.Configuration.NameValueCollection{
                            {"configType", "FILE"},
                            {"showLogName", Boolean.TrueString},
                            {"showDateTime", Boolean.TrueString},
                            {"dateTimeFormat", "yyyy/MM/dd HH:mm:ss:fff"},
                            {"configFile", filePath}
                        }
                    );
                }
                catch
                {
                    // Any exception from building the NLog adapter lands here and installs a trace
                    // adapter at level All, so loggers still have an output.
                    CommonLogFactory.Adapter = new TraceLoggerFactoryAdapter(new Common.Logging.Configuration.NameValueCollection{
                        {"level", "All"},
                        {"showLogName", Boolean.TrueString},
                        {"showDateTime", Boolean.TrueString},
                        {"dateTimeFormat", "yyyy/MM/dd HH:mm:ss:fff"}
                    });
                }
            }
        }

        /// <summary>
        /// Mapped onto EventLogEntryType by WriteEventLogEntry.
        /// </summary>
        public enum EntrySeverity
        {
            Information,
            Warning,
            Error
        }

        /// <summary>
        /// The same text serves as both the logged message and the user-facing message.
        /// </summary>
        public static void HandleError(ILog logger, string message, bool rethrow = true)
        {
            HandleError(logger, new LoggableException(message, message), rethrow);
        }

        public static void HandleError(ILog logger, string message, string userMessage, bool rethrow = true)
        {
            HandleError(logger, new LoggableException(message, userMessage), rethrow);
        }

        public static void HandleError(ILog logger, LoggableException ex)
        {
            HandleError(logger, ex, true);
        }

        public static void HandleError(ILog logger, LoggableException ex, bool rethrow)
        {
            // Logging happens before the rethrow decision, so the entry is written whether or not
            // the exception propagates.
            ex.Log(logger);

            if (rethrow)
                throw ex;
        }

        public static void HandleError(ILog logger, string source, string userMessage, Exception ex)
        {
            HandleError(logger, source, userMessage, ex, true);
        }

        public static void HandleError(ILog logger, string source, string userMessage, Exception ex, bool rethrow)
        {
            // The check compares exact types, so a subclass of LoggableException is wrapped like
            // any other exception, while a plain LoggableException passes through with its own
            // messages.
            if (typeof(LoggableException) != ex.GetType())
                ex = new LoggableException(string.Format("Exception in '{0}'.", source), userMessage, ex);

            LogHandler.HandleError(logger, (LoggableException)ex, rethrow);
        }

        [Obsolete]
        public static void WriteEventLogEntry(string source, string logName, string message, EntrySeverity severity)
        {
            // When this call has to register the source, the method returns without writing, so
            // only calls made after registration produce entries.
            if (CreateLogSource(source, logName))
                return;

            EventLog log = new EventLog();
            log.Source = source;
            // Information stays the default, which is what EntrySeverity.Information maps to.
            EventLogEntryType entryType = EventLogEntryType.Information;

            switch (severity)
            {
                case EntrySeverity.Warning:
                    entryType = EventLogEntryType.Warning;
                    break;

                case EntrySeverity.Error:
                    entryType = EventLogEntryType.Error;
                    break;

                default:
                    break;
            }

            log.WriteEntry(message, entryType);
            log.Dispose();
        }

        public static bool IsRegistered(string source, string logName)
        {
            // logName is only checked for emptiness; the existence test below uses the source
            // alone, whichever log it belongs to.
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(logName))
                throw new Exception("The Source and Log properties must be set prior to accessing the IsRegistered property.");

            return EventLog.SourceExists(source);
        }

        /// <summary>
        /// Returns true only when this call created the source, and false when it already existed.
        /// </summary>
        public static bool CreateLogSource(string source, string logName)
        {
            bool result = false;
            if (!IsRegistered(source, logName))
            {
                EventLog.CreateEventSource(source, logName);
                result = true;
            }

            return result;
        }

        public static string FlattenException(Exception ex)
        {
            return FlattenException(ex, false);
        }

        /// <summary>
        /// Walks the InnerException chain from the outermost exception inward, writing each
        /// message, its stack trace unless messageOnly, and a blank line; a null exception gives an
        /// empty string. An exception that was never thrown has no stack trace and adds just an
        /// empty line, e.g. outer wrapping inner gives outer message, outer trace, blank, inner
        /// message, inner trace, blank.
        /// </summary>
        public static string FlattenException(Exception ex, bool messageOnly)
        {
            StringBuilder strBuilder = new StringBuilder();
            Exception tempEx = ex;

            while (tempEx != null)
            {
                strBuilder.AppendLine(tempEx.Message);
                if (!messageOnly)
                    strBuilder.AppendLine(tempEx.StackTrace);

                strBuilder.AppendLine();
                tempEx = tempEx.InnerException;
            }

            return strBuilder.ToString();
        }
    }
}

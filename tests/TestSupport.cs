using System;
using System.IO;
using System.Linq;
using DORMELIA.PlatformServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Writes NLog and application configuration files into a temporary folder.
    /// </summary>
    internal sealed class ConfigFiles : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        /// <summary>
        /// An NLog configuration whose one memory target, named after the file, takes every line.
        /// </summary>
        public string NLog(string target, string layout = "${logger}|${level}|${message}")
        {
            return Write(target + ".nlog",
                "<nlog xmlns=\"http://www.nlog-project.org/schemas/NLog.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" +
                "<extensions><add assembly=\"DORMELIA.PlatformServices\" /></extensions>" +
                "<targets><target name=\"" + target + "\" xsi:type=\"Memory\" layout=\"" + layout + "\" /></targets>" +
                "<rules><logger name=\"*\" minlevel=\"Trace\" writeTo=\"" + target + "\" /></rules></nlog>");
        }

        /// <summary>
        /// An application configuration file with the given app settings, as key and value pairs.
        /// </summary>
        public string App(params string[] settings)
        {
            string adds = string.Concat(Enumerable.Range(0, settings.Length / 2).Select(i =>
                "<add key=\"" + settings[2 * i] + "\" value=\"" + settings[2 * i + 1] + "\" />"));
            return Write(Guid.NewGuid() + ".config", "<configuration><appSettings>" + adds + "</appSettings></configuration>");
        }

        public string Missing
        {
            get { return Path.Combine(folder, "missing.nlog"); }
        }

        private string Write(string name, string text)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Configures logging in an application domain of its own, which reads its app settings from
    /// the given configuration file, and tells which NLog target it ended up with.
    /// </summary>
    public class DomainLogging : MarshalByRefObject
    {
        public string Configure(string defaultFile, string defaultRegKey, string defaultRegName)
        {
            if (defaultFile != null)
                LogHandler.ConfigureLogManager(defaultFile);
            else
                LogHandler.ConfigureLogManager(defaultRegKey, defaultRegName);
            return global::NLog.LogManager.Configuration.AllTargets.Single().Name;
        }

        public static string ConfiguredTarget(string appConfig, string defaultFile, string defaultRegKey = null, string defaultRegName = null)
        {
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = appConfig };
            // The domain is not unloaded: Mono may crash unloading a domain whose NLog timers run.
            AppDomain domain = AppDomain.CreateDomain("logging", null, setup);
            var logging = (DomainLogging)domain.CreateInstanceAndUnwrap(typeof(DomainLogging).Assembly.FullName, typeof(DomainLogging).FullName);
            return logging.Configure(defaultFile, defaultRegKey, defaultRegName);
        }
    }
}

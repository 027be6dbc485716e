/*
 * Runs the main entry points once as a console demo. It configures logging from an NLog.config
 * beside the executable and writes an event and a handled error through it. It sorts a small
 * certificate list by a dotted property path and then a descending key, and prints an installer
 * text. It then calls the CCertAdmin entry point with a logger placed in that object's slot.
 * Logging is configured before any logger is fetched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using CAProxy.Globalization;
using CAProxy.Models;
using Common.Logging;
using DORMELIA.PlatformServices;
using DORMELIA.WPF.Collections;

namespace Example
{
    public class Issuer
    {
        public string Name { get; set; }
    }

    public class Certificate
    {
        public string Subject { get; set; }
        public Issuer Issuer { get; set; }
    }

    internal static class Program
    {
        private static unsafe void Main()
        {
            LogHandler.ConfigureLogManager(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NLog.config"));

            // The first argument is the category and the second the event ID; the logging tests
            // show them packed into a query string that the event layout reads back by name.
            LogHandler.GetEventLogger().Info(LogHandler.BuildEventQueryString(2, 5, "Certificate issued to www.example.org"));

            ILog logger = LogHandler.GetClassLogger<Certificate>();
            // The final false makes HandleError log without throwing, so Main keeps running;
            // without it a LoggableException is thrown.
            LogHandler.HandleError(logger, "Program.Main", "The request could not be sent.",
                new InvalidOperationException("No CA answered."), false);

            var certificates = new List<Certificate>
            {
                new Certificate { Subject = "mail", Issuer = new Issuer { Name = "Root B" } },
                new Certificate { Subject = "www", Issuer = new Issuer { Name = "Root A" } },
                new Certificate { Subject = "vpn", Issuer = new Issuer { Name = "Root B" } },
            };
            // Issuer name ascending comes first, then subject descending within an issuer, so the
            // order is Root A www, Root B vpn, Root B mail.
            var sorts = new[]
            {
                new SortDescription { PropertyName = "Issuer.Name", Direction = SortDirection.Ascending },
                new SortDescription { PropertyName = "Subject", Direction = SortDirection.Descending },
            };
            foreach (Certificate certificate in certificates.BuildSorts(sorts))
                Console.WriteLine("Sorted: {0} {1}", certificate.Issuer.Name, certificate.Subject);

            Console.WriteLine("Installer text: {0}", InstallerStrings.Button_Cancel);

            // The native half's part: a CCertAdmin with a logger in its slot.
            d admin;
            // The slot is allocated before a logger is set into it and freed after the call, so
            // the handle it holds does not outlive the stack value admin.
            Module1.AllocLoggerHandle(&admin.logger);
            Module1.SetLogger(&admin.logger, LogHandler.GetReflectedLogger(new Issuer()));
            // The HRESULT the call returns is printed as eight hex digits.
            Console.WriteLine("GetCRL: 0x{0:X8}", Module1.CertAdminGetCrl(&admin, null, null));
            Module1.FreeLoggerHandle(&admin.logger);

            // Column sizes are padded to four bytes, so a three-character string column comes out
            // as 8.
            Console.WriteLine("Column size of \"abc\": {0}",
                Module1.GetColumnDataSize(new CertTransDbResultColumn { Type = 4, StringValue = "abc" }));
            // true asks for messages only, without stack traces; a COMException gets its HResult
            // in hex after its message.
            Console.Write(Module1.DescribeException(new COMException("Not implemented", -2147467263), true));
        }
    }
}

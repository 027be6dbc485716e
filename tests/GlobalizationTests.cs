/*
 * Checks that installer texts are looked up for the culture set on InstallerStrings; under de-DE
 * the two texts checked still come back in English.
 */
using System.Globalization;
using CAProxy.Globalization;
using Xunit;

namespace Security.Tests
{
    public class GlobalizationTests
    {
        [Fact]
        public void InstallerTextsComeByNameForTheSetCulture()
        {
            InstallerStrings.Culture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("Cancel", InstallerStrings.Button_Cancel);
                Assert.Equal("About", InstallerStrings.Tab_About);
            }
            finally
            {
                // Resetting in finally keeps a failed assertion from leaving de-DE in place for
                // other tests.
                InstallerStrings.Culture = null;
            }
        }
    }
}

/*
 * Runs the RegisterNewMac program's entry point in-process against the fixture's server, passing
 * the target URL through the EAS_UPDATE_MACHINE_URL environment variable. Each test then checks
 * the console output and the InstallationID left in the registry. The private ExtractResult is
 * also called directly by reflection. Dispose clears the variable and deletes the
 * Software\AddonSuite key under HKEY_CURRENT_USER, so each test starts with no stored entries.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using RegisterNewMac;
using Xunit;

namespace AddonSuite.Tests
{
    [Collection("registry")]
    public class RegisterNewMacTests : IClassFixture<LicenseServerFixture>, IDisposable
    {
        private const string UrlVariable = "EAS_UPDATE_MACHINE_URL";
        private readonly LicenseServerFixture server;

        public RegisterNewMacTests(LicenseServerFixture server)
        {
            this.server = server;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(UrlVariable, null);
            Registry.CurrentUser.DeleteSubKeyTree("Software\\AddonSuite", false);
        }

        private static string RunMain()
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Output is captured by swapping Console.Out, and the finally restores the original
            // writer even when Main throws, so later tests still write to the real console.
            Console.SetOut(output);
            try
            {
                // The single empty string array fills the args parameter of Main; an exception
                // thrown inside Main arrives wrapped in TargetInvocationException.
                typeof(CommonMethods).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void ReRegistrationIsRefusedAndTheNewIdIsStored()
        {
            CommonMethods.SetRegistryEntry("InstallationID", "OLDMAC0001");
            CommonMethods.SetRegistryEntry("UserEmail", "user@example.com");
            Environment.SetEnvironmentVariable(UrlVariable, server.Url("/API/updateMachine.php"));
            string newId = CommonMethods.GetPhysicalID();

            string output = RunMain();

            Assert.Contains(" Removing the old Installation ID - OLDMAC0001", output);
            Assert.Contains(" Adding the new Installation ID - " + newId, output);
            Assert.Contains(" Re Registration is un successful", output);
            // The new ID stays stored even though the portal refused the re-registration.
            Assert.Equal(newId, CommonMethods.GetRegistryEntry("InstallationID"));
        }

        /// <summary>
        /// A reply holding 1 reads as success and one holding 0 as failure; the third case shows
        /// that a reply with no slash also reads as false.
        /// </summary>
        [Theory]
        [InlineData("<r>1</r>", true)]
        [InlineData("<r>0</r>", false)]
        [InlineData("no slash here", false)]
        public void ExtractResultReadsOnlyZeroAsFailure(string reply, bool expected)
        {
            var extract = typeof(CommonMethods).GetMethod("ExtractResult", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(expected, extract.Invoke(null, new object[] { reply }));
        }

        [Fact]
        public void HttpErrorAndDeadAddressAreReportedAsExceptions()
        {
            CommonMethods.SetRegistryEntry("InstallationID", "OLDMAC0001");

            // The first run uses a path other than updateMachine.php and the second a free port
            // with no listener; both must end in the same exception message.
            Environment.SetEnvironmentVariable(UrlVariable, server.Url("/API/missing.php"));
            Assert.Contains(" Re Registration failed with exception: ", RunMain());

            Environment.SetEnvironmentVariable(UrlVariable, "http://127.0.0.1:" + LicenseServerFixture.FreePort() + "/API/updateMachine.php");
            Assert.Contains(" Re Registration failed with exception: ", RunMain());
        }
    }
}

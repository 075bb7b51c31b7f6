/*
 * Checks that EasLicenseChecker refuses a licence in three cases: the stored machine address
 * belongs to another machine, the licence portal says no, or nothing listens at the portal
 * address, which is reported as a connection error. The constructor points the portal setting at
 * the shared fixture's server. Dispose removes that setting from Globals.Config, deletes the
 * checker's registry key under HKEY_CURRENT_USER, sets every public static bool of
 * EasLicenseChecker back to false and clears UserMessages, so no test sees the licence state
 * another one left. Private fields are read by reflection to see the portal's reply and message.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using LadderTrader.Misc;
using Microsoft.Win32;
using NinjaTrader.Core;
using Xunit;

namespace AddonSuite.Tests
{
    /// <summary>
    /// Sharing the "registry" collection with RegisterNewMacTests keeps xUnit from running the two
    /// classes in parallel, since both write and delete keys under HKEY_CURRENT_USER.
    /// </summary>
    [Collection("registry")]
    public class LicenceCheckTests : IClassFixture<LicenseServerFixture>, IDisposable
    {
        private const string CheckerKey = "Essential AddOn Suite";
        private readonly LicenseServerFixture server;

        public LicenceCheckTests(LicenseServerFixture server)
        {
            this.server = server;
            PointPortalAt(server.Url("/"));
        }

        public void Dispose()
        {
            Globals.Config.Root.Element("LicensePortalUrl")?.Remove();
            Registry.CurrentUser.DeleteSubKeyTree(CheckerKey, false);
            // Static flags such as SharedData_LicenseVerified keep their values for the whole test
            // process, so each public static bool is reset here; a new flag of that type is
            // covered without changing this line.
            foreach (var flag in typeof(EasLicenseChecker).GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(bool)))
                flag.SetValue(null, false);
            EasLicenseChecker.UserMessages.Clear();
        }

        private static void PointPortalAt(string url) => new EasLicenseChecker().SetConfigElement("LicensePortalUrl", url);

        /// <summary>
        /// PhysicalAddress.ToString gives the bytes as hex digits with no separators, e.g.
        /// 0A0B0C0D0E0F; First throws InvalidOperationException if no interface has a non-empty
        /// address.
        /// </summary>
        private static string ThisMachinesMac() =>
            NetworkInterface.GetAllNetworkInterfaces().Select(n => n.GetPhysicalAddress().ToString()).First(mac => mac.Length > 0);

        /// <summary>
        /// GetField returns null for a misspelt or removed name, so GetValue then throws and the
        /// test fails instead of passing quietly.
        /// </summary>
        private static string Field(EasLicenseChecker checker, string name) =>
            (string)typeof(EasLicenseChecker).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(checker);

        [Fact]
        public void RefusedLicenceStopsEveryOrderOperation()
        {
            // With this machine's own address stored, the refusal here has to come after the local
            // comparison, and it must leave neither the trial flag nor the shared verified flag
            // set.
            EasLicenseChecker.SetRegistryEntry("MAC", ThisMachinesMac());

            Assert.False(Utils.IsLicenceValid());
            Assert.False(Utils._IsLicenseTrial);
            Assert.False(EasLicenseChecker.SharedData_LicenseVerified);
        }

        [Fact]
        public void AStoredMacOfAnotherMachineStopsAtTheLocalCheck()
        {
            // This address is well formed but is not expected to belong to any interface here, so
            // Verify must stop at the local comparison and never log VerifyOnline.
            EasLicenseChecker.SetRegistryEntry("MAC", "0A0B0C0D0E0F");
            var log = new StringBuilder();

            Assert.False(new EasLicenseChecker().Verify("test", log));
            Assert.Contains("it's different PC", log.ToString());
            Assert.DoesNotContain("VerifyOnline", log.ToString());
        }

        [Fact]
        public void ThePortalsRefusalIsKept()
        {
            EasLicenseChecker.SetRegistryEntry("MAC", ThisMachinesMac());
            var checker = new EasLicenseChecker();
            var log = new StringBuilder();

            Assert.False(checker.Verify("test", log));
            // The log must show a request built from the fixture's address with a mac query
            // appended.
            Assert.Contains("Request KeyPortal: '" + server.Url("/?mac="), log.ToString());
            Assert.Contains("isn't activate", Field(checker, "licenseMessage"));
        }

        [Fact]
        public void APortalWhereNothingListensGivesAConnectionError()
        {
            EasLicenseChecker.SetRegistryEntry("MAC", ThisMachinesMac());
            // FreePort has just released this port, so a connection to it is normally refused.
            PointPortalAt("http://127.0.0.1:" + LicenseServerFixture.FreePort() + "/");
            var checker = new EasLicenseChecker();

            Assert.False(checker.Verify("test", new StringBuilder()));
            Assert.StartsWith("Connection error:", Field(checker, "keyRequestResponse"));
        }
    }
}

/*
 * Checks whether this machine holds an active license for the add-on suite and records the outcome
 * in static flags that the rest of the program reads. Verify is the entry point: it returns early
 * once a free-trial record has been seen, reloads the stored portal value from the registry, then
 * under a static lock runs VerifyLocal and, only if that passes, VerifyOnline. VerifyLocal
 * compares a MAC address stored under the current user's registry key with the machine's network
 * adapters. VerifyOnline sends that MAC, the stored user and portal values and any extra
 * parameters as a query string, parses the XML reply, raises flags through CheckUserRecord,
 * collects UserMessages and writes the portal URL back to the registry. Settings come from
 * Globals.Config, an XML document whose root children act as named entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using NinjaTrader.Core;

namespace LadderTrader.Misc
{
    public class EasLicenseChecker
    {
        /// <summary>
        /// These flags are static, so every instance shares them. This class only ever sets them to
        /// true and never resets them, so a flag raised by one reply stays raised for the rest of
        /// the process.
        /// </summary>
        public static bool SharedData_LicenseExpired = false;
        public static bool SharedData_LicenseVerified = false;
        public static bool SharedData_FreeTrialContinue = false;
        public static bool SharedData_FreeTrialStart = false;
        public static bool SharedData_FreeTrialEnding = false;
        public static bool SharedData_LicenseExpiry = false;
        public static bool SharedData_CrediCardExpiry = false;
        public static bool SharedData_FreeTrialEnded = false;
        public static bool SharedData_NewVersionNotify = false;
        public static bool SharedData_NewVersionWarning = false;
        /// <summary>
        /// Matched as a substring against the registry value EAS-SUITE-ExpiryMessageSuppressed in
        /// CheckUserRecord; a match makes that method return before its trial-end check.
        /// </summary>
        public const string SharedData_EXPIRY_MESSAGE_SUPRESSED = "65000";

        /// <summary>
        /// Static, so only one local-plus-online check runs at a time across all instances, which
        /// matters because the flags and UserMessages it guards are static too.
        /// </summary>
        private static readonly object locker = new object();

        /// <summary>
        /// Holds entries built from Message nodes across every online check. Contains keeps
        /// duplicates out, and nothing in this class clears the list.
        /// </summary>
        private static readonly List<string> UserMessagesStorage = new();

        /// <summary>
        /// Returns the same list instance rather than a copy, so callers see later additions and
        /// can also change it.
        /// </summary>
        public static List<string> UserMessages => UserMessagesStorage;

        /// <summary>
        /// Static and shared by all instances: Verify reloads it from the registry value KeyPortal,
        /// and VerifyOnline then replaces it with the URL from the reply.
        /// </summary>
        private static string userPortal = string.Empty;
        /// <summary>
        /// Filled by VerifyLocal from the registry value MAC. VerifyOnline reads it through
        /// Get_onlyUsingForTest_, so VerifyLocal must run first or the query carries an empty mac.
        /// </summary>
        private string mac = string.Empty;
        /// <summary>
        /// Reset to null at the start of each online check and set only when the reply parses but
        /// the license is not verified.
        /// </summary>
        private string licenseMessage;
        /// <summary>
        /// Reset at the start of each online check; describes a parse, HTTP or connection failure
        /// and is written to the trace.
        /// </summary>
        private string keyRequestResponse;
        /// <summary>
        /// Name of the subkey under HKEY_CURRENT_USER that all the single-key registry helpers read
        /// and write.
        /// </summary>
        private const string EASSiteName = "Essential AddOn Suite";

        /// <summary>
        /// Returns the mac field as loaded by VerifyLocal; VerifyOnline uses it both for the query
        /// string and the failure message.
        /// </summary>
        private string Get_onlyUsingForTest_()
        {
            return mac;
        }

        public static string UserPortal
        {
            get => userPortal;
            private set => userPortal = value;
        }

        // reads settings in to memory for use in other utilities
        public string GetConfigElement(string elementName)
        {
            // Returns the text of the root's direct child with that name, or null when the config,
            // its root or the element is missing, or the text is empty. That null lets callers
            // supply a default with ??, as VerifyOnline does for LicensePortalUrl.
            var userSettings = Globals.Config;
            if (userSettings?.Root != null)
            {
                var element = userSettings.Root.Element(elementName)?.Value;
                if (!string.IsNullOrEmpty(element))
                    return element;
            }
            return null;
        }

        public void SetConfigElement(string elementName, string elementValue)
        {
            // Adds the child element when it is missing and then sets its value. Without a root
            // this does nothing. Only the in-memory document changes; nothing here saves it.
            var userSettings = Globals.Config;
            if (userSettings?.Root != null)
            {

                // The name is turned into an XName, so it must be a valid XML name or the XElement
                // constructor throws.
                var userSetting = elementName; //element names can't have space in them
                var setting = userSettings.Root.Element(userSetting);
                if (setting == null)
                {
                    setting = new XElement(userSetting);
                    userSettings.Root.Add(setting);
                }

                setting.Value = elementValue;
            }
        }

        #region Get MAC address

        /// <summary>
        /// True when any adapter's GetPhysicalAddress().ToString() equals the stored mac exactly.
        /// That string is uppercase hex with no separators, so a stored value written with dashes
        /// or lowercase letters never matches.
        /// </summary>
        private bool IsExistMacAddress()
        {
            var bResult = false;
            var nics = NetworkInterface.GetAllNetworkInterfaces(); // more suitable then IpGlobalProperties
            foreach (var adapter in nics)
            {
                if (adapter.GetPhysicalAddress().ToString() != mac) continue;
                bResult = true;
                break;
            }

            return bResult;
        }

        #endregion

        #region addition

        /// <summary>
        /// Opens the suite subkey for writing, creating it when absent, and stores the value as a
        /// string. Any failure is swallowed, so callers cannot tell whether the write happened.
        /// </summary>
        public static void SetRegistryEntry(string name, string data)
        {
            try
            {
                var rk = Registry.CurrentUser;

                var sk1 = rk.OpenSubKey(EASSiteName, true);

                if (sk1 == null)
                    sk1 = rk.CreateSubKey(EASSiteName);

                sk1.SetValue(name, data);

                sk1.Close();
                rk.Close();
            }
            catch (Exception)
            {
                // user doesn't have rights to write to registry. License will not be verified.
            }
        }

        /// <summary>
        /// Reads a value from the suite subkey. It returns an empty string when the key or value is
        /// missing or when any exception occurs. A value stored as a non-string type gives null
        /// through the as cast.
        /// </summary>
        public static string ReadRegistryEntry(string regKey)
        {
            var value = string.Empty;
            try
            {
                var rk = Registry.CurrentUser;

                var sk1 = rk.OpenSubKey(EASSiteName);

                if (sk1 != null)
                {
                    var o = sk1.GetValue(regKey);

                    if (o != null)
                        value = o as string;
                    sk1.Close();
                }
                rk.Close();
            }
            catch (Exception)
            {
                // possible user doesn't have rights or is first start
            }

            return value;
        }

        /// <summary>
        /// Same read as above, but for any subkey path under HKEY_CURRENT_USER. It also returns
        /// null for non-string values. Unlike the one-argument form, it lets exceptions reach the
        /// caller.
        /// </summary>
        public static string ReadRegistryEntry(string regOpenKey, string regKey)
        {
            var value = string.Empty;
            try
            {
                var rk = Registry.CurrentUser;

                var sk1 = rk.OpenSubKey(regOpenKey);

                if (sk1 != null)
                {
                    var o = sk1.GetValue(regKey);

                    if (o != null)
                        value = o as string;
                    sk1.Close();
                }
                rk.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return value;
        }

        #endregion

        public EasLicenseChecker()
        {
        }

        /// <summary>
        /// Loads the stored MAC into the mac field and returns true only when an adapter on this
        /// machine currently has that address. VerifyOnline is reached only after this succeeds.
        /// </summary>
        private bool VerifyLocal(StringBuilder sb)
        {
            sb.AppendLine(">>>  VerifyLocal()");

            try
            {
                mac = ReadRegistryEntry("MAC");

            }
            catch (Exception)
            {
                // no permissions is possible to simulate trial of new user
                return false;
            }

            if (IsExistMacAddress())
            {
                sb.AppendLine("VerifyLocal IsExistMacAddress() == true");
                return true;
            }

            sb.AppendLine("VerifyLocal IsExistMacAddress(): FALSE!!! it's different PC. mac:" + mac + ";");
            sb.AppendLine("  << VerifyLocal()");
            return false;
        }

        // Function to verify - look at the response string 
        private bool VerifyOnline(StringBuilder sb, IReadOnlyDictionary<string, string> additionalParameters = null)
        {
            sb.AppendLine(">>>  VerifyOnline()");
            var bLicenceVerified = false;
            licenseMessage = null;
            keyRequestResponse = null;

            sb.AppendLine("Check Product info:");
            // Used in the trace and passed to the failure message format.
            var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            sb.AppendLine("Product version: '" + (version ?? "null") + "';");

            sb.AppendLine("Check local mac:" );
            // This local shadows the field but holds the same value.
            var mac = Get_onlyUsingForTest_();

            var user = string.Empty;
            var io = string.Empty;
            sb.AppendLine("mac: '" + mac + "';");

            try
            {
                sb.AppendLine("Check KeyPortal in registry:");
                // user comes from the registry value User and io from Portal. Both are separate
                // from KeyPortal, where the portal URL from the reply is stored.
                user = ReadRegistryEntry("User");
                sb.AppendLine("KeyPortal-User: '" + (user ?? "null") + "';");
                sb.AppendLine("Check io in registry:");
                io = ReadRegistryEntry("Portal");
                sb.AppendLine("KeyPortal-Portal: '" + (io ?? "null") + "';");
            }
            catch (Exception ex)
            {
                sb.AppendLine("ERROR!! Couldn't load from registry: '" + keyRequestResponse + "'!!!;");
                sb.AppendLine("EXCEPTION: '" + ex.Message + ex.InnerException?.Message + ex.StackTrace + ex.InnerException.StackTrace + "';");
            }

            var sProductKeyPortalValue = (GetConfigElement("LicensePortalUrl") ?? "https://licensing.vendor.example/") + "?mac=" + mac;

            if (!string.IsNullOrEmpty(user))
            {
                sProductKeyPortalValue = sProductKeyPortalValue + "&user=" + user;
            }

            if (!string.IsNullOrEmpty(io))
            {
                sProductKeyPortalValue = sProductKeyPortalValue + "&io=" + io;
            }

            // Each extra pair is appended as &key=value in the dictionary's enumeration order.
            if (additionalParameters != null)
                foreach (var parameter in additionalParameters)
                {
                    sProductKeyPortalValue += "&" + parameter.Key + "=" + parameter.Value;
                }

            sb.AppendLine("Request KeyPortal: '" + sProductKeyPortalValue + "';");

            try
            {
                // ServicePointManager.SecurityProtocol is process-wide, so enabling TLS 1.2 and
                // dropping TLS 1.1 here affects every later connection the process makes through
                // it.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Tls11; // remove TLS 1.1

                sb.AppendLine("Request with TLS 1.2 successfully ");

                // The cast to HttpWebResponse below needs an http or https URL; any other scheme
                // ends in the outer catch.
                var wrGETURL = WebRequest.Create(sProductKeyPortalValue);
                sb.AppendLine("CREATE web request success ");
                wrGETURL.Credentials = CredentialCache.DefaultCredentials;
                sb.AppendLine("CREATE web request Credentials success ");

                // HttpWebRequest.GetResponse throws WebException for error status codes, so 4xx
                // and 5xx replies go to the outer catch. The else branch at the status check only
                // sees other non-error codes.
                using var wrs = wrGETURL.GetResponse();
                sb.AppendLine("Response success");

                var statusCode = ((HttpWebResponse)wrs).StatusCode;
                sb.AppendLine(String.Format("Response success. Status Code:{0};", statusCode));

                if (statusCode == HttpStatusCode.OK)
                {
                    sb.AppendLine("statusCode == HttpStatusCode.OK; == 200;");

                    using (var objReader = new StreamReader(wrs.GetResponseStream()))
                    {
                        sb.AppendLine("Create stream for responce success.");
                        var sLine = objReader.ReadToEnd();

                        try
                        {
                            sb.AppendLine("sLine '" + sLine + "';");
                            var xml = new XmlDocument();
                            sb.AppendLine("Create xml success.");
                            // The body is wrapped in an XML root so that a reply with several
                            // top-level elements still loads as one document.
                            xml.LoadXml("<XML>" + sLine + "</XML>");

                            // The real payload is expected as text inside the outer elements.
                            // Their inner texts are joined, leftover CDATA markers are removed,
                            // and the result is wrapped and parsed a second time. For example, a
                            // body of <R><![CDATA[<Master>…</Master>]]></R> becomes
                            // <XML><Master>…</Master></XML>.
                            var user_RootNodes = xml.SelectNodes("//XML/*");
                            sb.AppendLine(String.Format("Root nodes count: '{0}';", user_RootNodes?.Count ?? 0));

                            var realResponse = String.Empty;
                            if (user_RootNodes != null)
                            {
                                realResponse = String.Join("", user_RootNodes.OfType<XmlNode>().Select(x => x.InnerText));
                                realResponse = realResponse.Replace(@"<![CDATA[", "").Replace(@"]]>", "");
                            }

                            realResponse = "<XML>" + realResponse + "</XML>";

                            sb.AppendLine("realResponse: '" + realResponse + "';");

                            xml.LoadXml(realResponse);

                            sb.AppendLine(String.Format("Remote activation status:'{0}';", xml.ChildNodes.Count));

                            if (xml.ChildNodes.Count == 0)
                            {
                                keyRequestResponse = String.Format("Xml parser isn't read data. XML:'{0}'; URL:'{1}';", sLine, sProductKeyPortalValue);
                                sb.AppendLine("keyRequestResponse = " + keyRequestResponse);
                            }
                            else
                            {
                                // there is response
                                sb.AppendLine("START of processing error codes after Validate and Portal response");

                                // The path is evaluated from the document node. When no status
                                // attribute is found, status stays empty, and that fails the
                                // verification test below.
                                var nodeStatus = xml.SelectSingleNode("Master/Key/@status");
                                var status = string.Empty;
                                if (nodeStatus != null)
                                {
                                    // is current license is active
                                    status = nodeStatus.InnerText;
                                    sb.AppendLine("status: '" + status);
                                }
                                else
                                {
                                    sb.AppendLine("nodeStatus == null");
                                }

                                var nodeUserLicenseExpiry = xml.SelectSingleNode("Master/Key/@expiry");
                                var expiry = string.Empty;
                                if (nodeUserLicenseExpiry != null)
                                {
                                    expiry = nodeUserLicenseExpiry.InnerText;
                                }
                                sb.AppendLine("expiry: '" + expiry);

                                // Verified when status equals ERROR_200 or ERROR_203 and expiry
                                // does not equal ERROR_200. Traced: status ERROR_203 with an empty
                                // expiry gives true and isLicenseExpired_203 true; status
                                // ERROR_201 gives false and raises SharedData_LicenseExpired.
                                bLicenceVerified = (status.Equals(NT8TrStatusCode.ERROR_200) || status.Equals(NT8TrStatusCode.ERROR_203))
                                                   && !expiry.Equals(NT8TrStatusCode.ERROR_200);
                                var isLicenseExpired_203 = status.Equals(NT8TrStatusCode.ERROR_203);
                                if (status.Equals(NT8TrStatusCode.ERROR_201)) 
                                    SharedData_LicenseExpired = true;

                                sb.AppendLine(string.Format("bLicenceVerified: '{0}'; isLicenseExpired_203: '{1}'; SharedData_LicenseExpired: '{2}';", bLicenceVerified, isLicenseExpired_203, SharedData_LicenseExpired));

                                if (!bLicenceVerified)
                                {
                                    var messagePattern =
                                        @"Product under name:EAS Add On Suite isn't activate KeyPortal-ResponseCode:{0};"
                                        + @"Please write request on addon@vendor.example with next data:";

                                    // Extra parameters are appended to the pattern as "
                                    // key:value;" so they show up in the user-facing text.
                                    if (additionalParameters != null)
                                        foreach (var parameter in additionalParameters)
                                        {
                                            messagePattern += @" " + parameter.Key + @":" + parameter.Value + @";";
                                        }

                                    // The pattern has only a {0} placeholder, so status is the
                                    // only argument that appears in the message.
                                    licenseMessage = string.Format(messagePattern,
                                        status,
                                        NT8TrStatusCode.ERROR_200,
                                        Get_onlyUsingForTest_(),
                                        version,
                                        expiry);

                                    sb.AppendLine("keyRequestResponse: '" + licenseMessage + "';");
                                }
                                else
                                {
                                    sb.AppendLine("License NOT activate");
                                    // Raised only on this verified path and never reset in this
                                    // class.
                                    SharedData_LicenseVerified = true;
                                }

                                // Runs whether or not verification passed. A reply without
                                // Master/Key/Portal/@URL stores an empty string, which overwrites
                                // the earlier KeyPortal registry value that Verify reads on its
                                // next call.
                                userPortal = xml.SelectSingleNode("Master/Key/Portal/@URL")?.InnerText ?? "";
                                sb.AppendLine("UserPortal: '" + userPortal + "'; STEP: 1;");

                                SetRegistryEntry(@"KeyPortal", userPortal);
                                
                                sb.AppendLine("UserPortal: '" + userPortal + "'; STEP: 2;");

                                // -- iteration One-Computer-One-User licenses Start
                                var productKeyIteration = xml.SelectNodes("Master/Key/Iteration");
                                sb.AppendLine(String.Format("Iteration section qty: '{0}'", productKeyIteration?.Count ?? 0));

                                if (productKeyIteration != null)
                                    for (var i = 0; i < productKeyIteration.Count; i++)
                                    {
                                        var node = productKeyIteration[i];
                                        var pck = string.Empty;
                                        var ik = string.Empty;

                                        if (node != null)
                                        {
                                            ik = node.FirstChild?.InnerText;
                                            pck = node.LastChild?.InnerText;
                                        }

                                        if (!string.IsNullOrEmpty(pck))
                                        {
                                            sb.AppendLine("ik: '" + ik + "' | pck: '" + pck + "' | io: '" + user + "' | portal: '" + mac);

                                            CheckUserRecord(ik, pck, NT8TrStatusCode.ERROR_200, userPortal, isLicenseExpired_203, user, mac, sb);
                                        }
                                    }
                                // -- iteration One-Computer-One-User licenses Finish

                                // -- iteration User additional messages from AddOn side Start
                                var userMessagesNodes = xml.SelectNodes("Master/Key/Message");
                                if (userMessagesNodes != null)
                                {
                                    for (var i = 0; i < userMessagesNodes.Count; i++)
                                    {
                                        var message = userMessagesNodes[i];
                                        if (message != null)
                                        {
                                            var item = message.Attributes[0].InnerText + " " + message.InnerText;
                                            if (!UserMessages.Contains(item))
                                            {
                                                sb.AppendLine("User Message item: '" + item);
                                                UserMessages.Add(item);
                                            }
                                        }
                                    }
                                }

                                // -- iteration User additional messages from AddOn side Finish
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception during parsing, flag setting or the registry read in
                            // CheckUserRecord lands here. Flags and messages already applied
                            // before the exception stay applied, and the method returns false.
                            sb.AppendLine("ERROR!! XML processing error:'" + ex.Message + ex.InnerException?.Message + ex.StackTrace + ex.InnerException?.StackTrace);
                            keyRequestResponse = string.Format(@"XML processing error:'{0},{1}'; Response:'{2}'; URL:'{3}';", ex.GetType().Name, ex.Message, sLine, sProductKeyPortalValue);
                            sb.AppendLine("ERROR!! keyRequestResponse: '" + keyRequestResponse);
                        }
                    }
                }
                else
                {
                    // Reached only for non-error codes other than 200; the status description and
                    // URL are recorded.
                    keyRequestResponse = String.Format("Error in request. Status code:'{0}'; URL:'{1}';", ((HttpWebResponse)wrs).StatusDescription, sProductKeyPortalValue);
                    sb.AppendLine(">>> ERROR!! keyRequestResponse: '" + keyRequestResponse);
                }
            }
            catch (Exception ex)
            {
                // Covers request creation, connection failures and HTTP error statuses; the result
                // stays false.
                sb.AppendLine(">>> EXCEPTION: '" + ex.Message + ex.InnerException?.Message + ex.StackTrace + ex.InnerException?.StackTrace);
                keyRequestResponse = String.Format("Connection error: '{0}: {1}', URL='{2}';", ex.GetType().Name, ex.Message, sProductKeyPortalValue);
                sb.AppendLine("ERROR!! keyRequestResponse: '" + keyRequestResponse);
            }

            return bLicenceVerified;
        }

        /// <summary>
        /// Reads CurrentEasInstallprocess from the config and returns "Installing" when the config,
        /// its root or the element is missing or empty.
        /// </summary>
        private string GetCurrentInstallingType()
        {
            // is it Installing or Updating?
            var userSettings = Globals.Config;
            if (userSettings?.Root != null)
            {
                var element = userSettings.Root.Element(@"CurrentEasInstallprocess")?.Value;
                if (!string.IsNullOrEmpty(element))
                    return element;
            }
            return @"Installing";
        }

        /// <summary>
        /// Compares ik with each status code and raises the matching flag once. ERROR_200 raises
        /// SharedData_FreeTrialContinue, which makes every later Verify call return true without
        /// checking again. ERROR_201 raises SharedData_LicenseExpired, the same flag a 201 key
        /// status sets.
        /// </summary>
        private void CheckUserRecord(string ik, string pck, string status200, string productKeyPortalValue, bool rc, string user, string io, StringBuilder sb)
        {
            sb.Append(@"<" + pck + @">:");

            if (!SharedData_FreeTrialContinue && ik == NT8TrStatusCode.ERROR_200)
            {
                sb.Append(@"Found first ik match!;");
                SharedData_FreeTrialContinue = true;
            }

            if (!SharedData_LicenseExpired && ik == NT8TrStatusCode.ERROR_201)
            {
                sb.Append(@"Found licensed ik match!;");
                SharedData_LicenseExpired = true;
            }

            if (!SharedData_LicenseExpiry && ik == NT8TrStatusCode.ERROR_203)
            {
                sb.Append(@"Found expiry ik match!;");
                SharedData_LicenseExpiry = true;
            }

            if (!SharedData_CrediCardExpiry && ik == NT8TrStatusCode.ERROR_204)
            {
                sb.Append(@"Found credi cart ik match!;");
                SharedData_CrediCardExpiry = true;
            }

            if (!SharedData_FreeTrialStart && ik == NT8TrStatusCode.ERROR_205)
            {
                sb.Append(@"Found start ik match!;");
                SharedData_FreeTrialStart = true;
            }

            if (!SharedData_FreeTrialEnding && ik == NT8TrStatusCode.ERROR_206)
            {
                sb.Append(@"Found ending ik match!;");
                SharedData_FreeTrialEnding = true;
            }

            if (!SharedData_FreeTrialEnded && ik == NT8TrStatusCode.ERROR_207)
            {
                sb.Append(@"Found ended ik match!;");
                SharedData_FreeTrialEnded = true;
            }

            if (!SharedData_NewVersionNotify && ik == NT8TrStatusCode.ERROR_208)
            {
                sb.Append(@"Found  new version notify ik match!;");
                SharedData_NewVersionNotify = true;
            }

            if (!SharedData_NewVersionWarning && ik == NT8TrStatusCode.ERROR_209)
            {
                sb.Append(@"Found new version warning ik match!;");
                SharedData_NewVersionWarning = true;
            }

            // Reads from the same suite subkey through the two-argument reader, which rethrows. A
            // registry failure here therefore ends in VerifyOnline's XML catch.
            var productRegistryKey = ReadRegistryEntry(EASSiteName, @"EAS-SUITE-ExpiryMessageSuppressed");

            sb.Append(@"registryExpiryMessage:'" + productRegistryKey + @"'");

            // A substring test, so the constant anywhere in the stored value counts. Returning
            // here skips only the trial-ended trace line and the closing marker.
            if (productRegistryKey.Contains(SharedData_EXPIRY_MESSAGE_SUPRESSED))
            {
                sb.Append(@"ReleaseKey;");
                return;
            }

            // is it just starting, and user has 0 day of FT left?!
            if (!rc && ik == NT8TrStatusCode.ERROR_207)
            {
                sb.Append(@"Free trial ended! 0 free days!;");
            }

            sb.AppendLine(@"ReleaseKey;");
        }

        /// <summary>
        /// The caller owns sb, which collects a step-by-step trace, and prefix only labels it. The
        /// method returns true when a free-trial record was seen earlier, or when both the local
        /// and the online check pass. The trial-flag branch below changes only what is logged.
        /// </summary>
        public bool Verify(string prefix, StringBuilder sb, IReadOnlyDictionary<string, string> additionalParameters = null)
        {
            sb.AppendLine(">>>  Verify() START !!! " + prefix);
            if (SharedData_FreeTrialContinue)
            {
                sb.AppendLine("return true; SharedData_FreeTrialContinue == true !");
                return true;
            }

            // Done outside the lock, so concurrent callers may overwrite the static field.
            // VerifyOnline replaces it again from the reply.
            userPortal = ReadRegistryEntry(@"KeyPortal");
            sb.AppendLine("userPortal == " + userPortal);

            lock (locker)
            {
                sb.AppendLine("lock(locker)");
                if (VerifyLocal(sb))
                {
                    sb.AppendLine("VerifyLocal success!");
                    if (VerifyOnline(sb, additionalParameters))
                    {
                        sb.AppendLine("VerifyOnline success!");
                        sb.AppendLine(String.Format("SharedData_FreeTrialContinue: {0}; SharedData_FreeTrialStart: {1}; SharedData_FreeTrialEnding: {2}; SharedData_FreeTrialEnded: {3}", SharedData_FreeTrialContinue, SharedData_FreeTrialStart, SharedData_FreeTrialEnding, SharedData_FreeTrialEnded));

                        // Both branches only write a different trace line; the method returns true
                        // either way.
                        if (!SharedData_FreeTrialContinue && !SharedData_FreeTrialStart && !SharedData_FreeTrialEnding && !SharedData_FreeTrialEnded)
                        {
                            sb.AppendLine("SharedData_FreeTrialContinue == false && SharedData_FreeTrialStart == false && " +
                                          "SharedData_FreeTrialEnding == false && SharedData_FreeTrialEnded == false;");
                        }
                        else
                        {
                            sb.AppendLine("SharedData_FreeTrialContinue != false || SharedData_FreeTrialStart != false || " +
                                          "SharedData_FreeTrialEnding != false || SharedData_FreeTrialEnded != false;");
                        }
                        sb.AppendLine("return true");
                        return true;
                    }
                    else
                    {
                        return false;
                    }

                }

                sb.AppendLine("VerifyLocal() == false");
                return false;

            }
        }
    }
}

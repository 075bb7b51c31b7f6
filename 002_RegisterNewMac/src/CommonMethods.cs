/*
 * Re-registers this machine with a remote licensing endpoint using values from a per-user registry
 * key and the local network hardware. Ids and email come from the registry and the first active
 * network interface. ReRegisterMachine builds a query string from them, sends the request, and
 * turns the escaped reply into a status string through ExtractResult. Each method catches its own
 * exceptions, so callers get an empty string, false, or a message instead of an exception.
 */
using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace RegisterNewMac
{
    class CommonMethods
    {
        /// <summary>
        /// Reads the first character after the last '&gt;' that comes before the first '/'; only
        /// "0" is false. For "&lt;r&gt;1&lt;/r&gt;", the slash is at 4, the '&gt;' at 2, and
        /// Substring(3, 1) gives "1", which is true.
        /// </summary>
        private static bool ExtractResult(string responseFromServer)
        {
            try
            {
                int slashIndex = responseFromServer.IndexOf('/');
                int tagEndIndex = responseFromServer.LastIndexOf('>', slashIndex);
                var result = responseFromServer.Substring(tagEndIndex + 1, 1);

                return result != "0";
            }
            catch (Exception ex)
            {
                // Any failure gives false, for example a reply with no '/' or a null reply.
                return false;
            }
        }

        // Get the physical address of the first active network interface
        public static string GetPhysicalID()
        {
            string pId = string.Empty;
            try
            {
                // PhysicalAddress.ToString gives the bytes as hex with no separators.
                pId = NetworkInterface
                    .GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                    .Select(nic => nic.GetPhysicalAddress().ToString()).FirstOrDefault();
            }
            catch (Exception ex)
            {
            }
            // FirstOrDefault gives null when no interface is up, while an exception leaves the
            // empty string.
            return pId;
        }

        //to get the registry entry
        public static string GetRegistryEntry(String name)
        {
            string result = string.Empty;
            try
            {
                RegistryKey currentUserKey = Registry.CurrentUser;
                // Reads under the current user's hive, so each Windows user has separate values.
                RegistryKey addOnSuitekey = currentUserKey.OpenSubKey("Software\\AddonSuite");

                if (addOnSuitekey != null)
                {
                    var objVal = addOnSuitekey.GetValue(name);
                    if (objVal != null)
                    {
                        // A value that is not a string becomes null through the 'as' cast.
                        result = objVal as string;
                    }
                }

                // If the subkey is missing, Close on the null key throws, and the catch returns
                // the empty result.
                addOnSuitekey.Close();
                currentUserKey.Close();
            }
            catch (Exception ex)
            {
                
            }
            return result;
        }

        //Set the registry entry
        public static void SetRegistryEntry(String name, string data)
        {
            try
            {
                RegistryKey currentUserKey = Registry.CurrentUser;
                // Opening for write is needed for SetValue, and CreateSubKey covers the first run
                // when the key does not exist.
                RegistryKey addOnSuitekey = currentUserKey.OpenSubKey("Software\\AddonSuite", true);
                if (addOnSuitekey == null)
                {
                    addOnSuitekey = currentUserKey.CreateSubKey("Software\\AddonSuite");
                }
                addOnSuitekey.SetValue(name, data);
                addOnSuitekey.Close();
                currentUserKey.Close();
            }
            catch (Exception ex)
            {
                
            }
        }

        // To re register method call
        public static string ReRegisterMachine(string oldMachineId, string newMachineId, string email)
        {
            // The environment variable, when set, overrides the built-in endpoint.
            string URI = Environment.GetEnvironmentVariable("EAS_UPDATE_MACHINE_URL") ?? "https://eas.licensing.example/API/updateMachine.php";

            if (!string.IsNullOrEmpty(oldMachineId))
            {
                URI = URI + "?oldMachineId=" + oldMachineId;
            }
            if (!string.IsNullOrEmpty(newMachineId))
            {
                URI = URI + "&newMachineId=" + newMachineId;
            }
            if (!string.IsNullOrEmpty(email))
            {
                URI = URI + "&email=" + email;
            }

            // The flag is always appended, whatever the other parameters were.
            URI += "&flag=U";

            try
            {
                // Sets TLS 1.2 and clears TLS 1.1 in the process-wide settings before the request
                // is created.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Tls11;
                WebRequest webRequest = WebRequest.Create(URI);

                webRequest.Credentials = CredentialCache.DefaultCredentials;

                using (WebResponse response = webRequest.GetResponse())
                {
                    if (((HttpWebResponse)response).StatusCode == HttpStatusCode.OK)
                    {

                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            // The reply arrives with entity-escaped angle brackets, which are
                            // turned back into '<' and '>' so ExtractResult can find the tag
                            // around the result digit.
                            string responseFromServer = reader.ReadToEnd().Replace("&lt;", "<").Replace("&gt;", ">");
                            if (ExtractResult(responseFromServer))
                            {
                                return "Successful";
                            }
                        }
                    }
                    else
                    {
                        return ((HttpWebResponse)response).StatusDescription;
                    }
                }
                // Also reached when the status is OK but the digit is "0" or the reply could not
                // be parsed.
                return "Un-Successful";
            }
            catch (Exception ex)
            {
                // Program treats any string other than the two fixed results as a failure message.
                return ex.Message;
            }
        }
    }
}

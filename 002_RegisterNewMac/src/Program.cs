/*
 * Runs one re-registration. It reads the stored installation id and email, sends them with the
 * current hardware address, and reports the result. It then saves the hardware address as the new
 * installation id.
 */
using System;

namespace RegisterNewMac
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine(" Begining the Re Registration of EAS ");

            // Must be read before the write at the end, which replaces this value.
            string old_physical_id = CommonMethods.GetRegistryEntry("InstallationID");
            Console.WriteLine(" Removing the old Installation ID - " + old_physical_id);

            string new_physical_id = CommonMethods.GetPhysicalID();
            Console.WriteLine(" Adding the new Installation ID - " + new_physical_id);

            string email = CommonMethods.GetRegistryEntry("UserEmail");
            Console.WriteLine("Invoking the re registration with email - " + email);

            string replyStatus = CommonMethods.ReRegisterMachine(old_physical_id, new_physical_id, email);

            // The comparison relies on the exact strings that ReRegisterMachine returns.
            if (replyStatus == "Successful")
            {
                Console.WriteLine(" Re Registration is successful");
            }
            else if (replyStatus == "Un-Successful")
            {
                Console.WriteLine(" Re Registration is un successful");
            }
            else
            {
                Console.WriteLine(" Re Registration failed with exception: "+replyStatus);
            }

            // Set the New physical ID in Registry
            CommonMethods.SetRegistryEntry("InstallationID", new_physical_id);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Management;

namespace IxdeTor
{
    /// <summary>The virus scanners that Windows Security Center knows, for the support logs.</summary>
    internal static class Antivirus
    {
        /// <summary>Their names; empty where Windows cannot say (no Security Center, or not Windows).</summary>
        public static List<string> Products()
        {
            var names = new List<string>();
            try
            {
                using var search = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName FROM AntiVirusProduct");
                foreach (ManagementBaseObject o in search.Get()) if (o["displayName"] is string n) names.Add(n);
            }
            catch (Exception) { }
            return names;
        }
    }
}

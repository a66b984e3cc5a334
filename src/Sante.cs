using System;
using System.Collections.Generic;
using System.Management;

namespace TordaRa
{
    /// <summary>Description du système, envoyée à la mise en service et dans l'inventaire.</summary>
    internal static class Sante
    {
        /// <summary>
        /// The name comes from WMI when it answers, otherwise from the runtime's own description.
        /// </summary>
        public static Dictionary<string, object> Windows()
        {
            string nom = "";
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
                    foreach (ManagementBaseObject o in s.Get())
                        if (o["Caption"] != null) { nom = Convert.ToString(o["Caption"]).Trim(); break; }
            }
            catch { }
            var d = new Dictionary<string, object>();
            d["nom"] = nom.Length > 0 ? nom : Environment.OSVersion.VersionString;
            d["version"] = Environment.OSVersion.Version.ToString();
            d["architecture"] = Environment.Is64BitOperatingSystem ? "64 bits" : "32 bits";
            return d;
        }
    }
}

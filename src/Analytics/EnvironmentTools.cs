namespace Obrotro.MetaInstaller.Analytics
{
    /// <summary>
    /// Identifiers of the machine the analytics records belong to.
    /// </summary>
    public static class EnvironmentTools
    {
        /// <summary>
        /// Turns a MAC address into a stable machine ID: the same address always gives the same
        /// GUID, whatever its letter case or separators, so "00-1A-2B-3C-4D-5E",
        /// "00:1a:2b:3c:4d:5e" and "001A2B3C4D5E" all give one ID. The MAC itself cannot be read
        /// back from the ID. A null or empty address gives Guid.Empty.
        /// </summary>
        /// <param name="mac">The MAC address, e.g. from CoreUtilities.GetMacAddress.</param>
        /// <returns>The machine ID, a name-based (version 5 style) GUID.</returns>
        public static System.Guid GetMacMachineId(string mac)
        {
            if (string.IsNullOrEmpty(mac))
            {
                return System.Guid.Empty;
            }

            string normalised = mac.Trim().Replace("-", string.Empty).Replace(":", string.Empty).Replace(".", string.Empty).ToUpperInvariant();
            return Utils.StringToGuid(normalised);
        }
    }
}

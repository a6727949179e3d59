using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Facts about the machine and its restarts.
    /// </summary>
    public static partial class CoreUtilities
    {
        #region Operating system

        /// <summary>
        /// True when the current user is a member of the local Administrators group with the
        /// rights in effect.
        /// </summary>
        public static bool IsAdministrator
        {
            get
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }

        /// <summary>
        /// True when the running setup is the VDA setup.
        /// </summary>
        public static bool IsVdaMetaInstaller
        {
            get
            {
                return InstallationEnvironment.Manager != null &&
                       object.Equals(InstallationEnvironment.Manager.ProductName, ProductName.Vda);
            }
        }

        /// <summary>
        /// True on a Windows Server release the server components know (2008 R2 and later; the
        /// component groups refuse the older ones themselves). The multi-session editions of
        /// Windows 10 and 11 are not servers here.
        /// </summary>
        public static bool IsServerOS
        {
            get
            {
                switch (InstallationEnvironment.OSVersion)
                {
                    case OS.WindowsServer2008R2:
                    case OS.WindowsServer2012:
                    case OS.WindowsServer2012R2:
                    case OS.WindowsServer2016:
                    case OS.WindowsServer2019:
                    case OS.WindowsServer2022:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// True on a workstation edition of Windows that the server components (consoles, SDKs)
        /// can be installed on: Windows 10 and Windows 11.
        /// </summary>
        public static bool SupportedWorkstationOS
        {
            get
            {
                OS os = InstallationEnvironment.OSVersion;
                return os == OS.Windows10 || os == OS.Windows11;
            }
        }

        /// <summary>
        /// True on a single-session Windows release that the desktop VDA supports: Windows 10 and
        /// Windows 11.
        /// </summary>
        public static bool IsVdaOS
        {
            get
            {
                OS os = InstallationEnvironment.OSVersion;
                return os == OS.Windows10 || os == OS.Windows11;
            }
        }

        /// <summary>
        /// True on a release that the multi-session (server) VDA supports: Windows Server 2016,
        /// 2019 and 2022, and the multi-session editions of Windows 10 and 11 unless the desktop
        /// VDA is being put on a server (Server VDI), which those editions do not support.
        /// </summary>
        public static bool IsVdaServerOS
        {
            get
            {
                switch (InstallationEnvironment.OSVersion)
                {
                    case OS.WindowsServer2016:
                    case OS.WindowsServer2019:
                    case OS.WindowsServer2022:
                        return true;
                    case OS.Windows10MS:
                    case OS.Windows11MS:
                        return !InstallationEnvironment.UserPrefs.IsServerVdi;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// True on a multi-session client edition of Windows (Windows 10/11 Enterprise
        /// multi-session): Windows reports a server product type (GetVersionEx) while its
        /// installation type is "Client". InstallationEnvironment.OSVersion relies on this to tell
        /// those editions from Windows Server, so it must not be used here.
        /// </summary>
        public static bool IsAppServerClientCapable
        {
            get
            {
                return InstallationEnvironment.IsServerOS &&
                       InstallationEnvironment.OSInstallationType == OSInstallation.Client;
            }
        }

        /// <summary>
        /// True on a Server Core installation when the Server Core support feature is on; only
        /// components and groups that can run without a desktop are then offered.
        /// </summary>
        public static bool IsServerCoreAndFeatureSupported
        {
            get
            {
                return EnabledFeatures.ServerCoreSupport &&
                       InstallationEnvironment.OSInstallationType == OSInstallation.ServerCore;
            }
        }

        /// <summary>
        /// True on Windows 11 22H2, build 22621 (single- or multi-session). The build number is
        /// read from HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\CurrentBuildNumber, or
        /// from the version Windows reports to the process when that value cannot be read.
        /// </summary>
        public static bool IsWindow11_22H2Build22621
        {
            get
            {
                OS os = InstallationEnvironment.OSVersion;
                if (os != OS.Windows11 && os != OS.Windows11MS)
                {
                    return false;
                }

                int build;
                string buildText = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", null) as string;
                if (!int.TryParse(buildText, NumberStyles.Integer, CultureInfo.InvariantCulture, out build))
                {
                    build = System.Environment.OSVersion.Version.Build;
                }

                return build == 22621;
            }
        }

        #endregion

        #region Hardware

        /// <summary>
        /// Tells whether the machine is a virtual machine, from the system manufacturer and
        /// product name that Windows records from the firmware under
        /// HKLM\HARDWARE\DESCRIPTION\System\BIOS (SystemManufacturer, SystemProductName).
        /// </summary>
        /// <param name="type">HyperV: a Microsoft Hyper-V machine; VMWare: a VMware machine; Any:
        /// any known hypervisor.</param>
        public static bool IsVirtualMachine(VMType type)
        {
            string manufacturer;
            string product;
            try
            {
                using (RegistryKey bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                {
                    manufacturer = (bios?.GetValue("SystemManufacturer") as string) ?? string.Empty;
                    product = (bios?.GetValue("SystemProductName") as string) ?? string.Empty;
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("The system manufacturer could not be read: {0}", e.Message);
                return false;
            }

            bool isHyperV = manufacturer.IndexOf("Microsoft Corporation", StringComparison.OrdinalIgnoreCase) >= 0 &&
                            product.IndexOf("Virtual Machine", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isVMware = manufacturer.IndexOf("VMware", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            product.IndexOf("VMware", StringComparison.OrdinalIgnoreCase) >= 0;

            bool result;
            switch (type)
            {
                case VMType.HyperV:
                    result = isHyperV;
                    break;
                case VMType.VMWare:
                    result = isVMware;
                    break;
                default:
                    string[] hypervisorMarks = { "Xen", "KVM", "QEMU", "VirtualBox", "innotek", "Parallels", "Nutanix", "Amazon EC2", "Google Compute Engine", "OpenStack", "Bochs" };
                    result = isHyperV || isVMware ||
                             hypervisorMarks.Any(mark => manufacturer.IndexOf(mark, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                         product.IndexOf(mark, StringComparison.OrdinalIgnoreCase) >= 0);
                    break;
            }

            Log.TraceMsg("Virtual machine check ({0}): manufacturer '{1}', product '{2}' -> {3}", type, manufacturer, product, result);
            return result;
        }

        /// <summary>
        /// The MAC address of the first working network adapter (Ethernet or wireless first,
        /// loopback and tunnels never), as "00-1A-2B-3C-4D-5E"; empty when there is none.
        /// </summary>
        public static string GetMacAddress()
        {
            try
            {
                var candidates = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                  nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .Select(nic => new { Nic = nic, Address = nic.GetPhysicalAddress().GetAddressBytes() })
                    .Where(x => x.Address.Length == 6 && x.Address.Any(b => b != 0))
                    .ToList();

                var chosen = candidates.FirstOrDefault(x => x.Nic.OperationalStatus == OperationalStatus.Up &&
                                                            (x.Nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                                                             x.Nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
                             ?? candidates.FirstOrDefault(x => x.Nic.OperationalStatus == OperationalStatus.Up)
                             ?? candidates.FirstOrDefault();

                return chosen == null ? string.Empty : BitConverter.ToString(chosen.Address);
            }
            catch (Exception e)
            {
                Log.TraceErr("The MAC address could not be read: {0}", e.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// The fully qualified domain name of this computer (host name and the DNS domain it is
        /// joined to), or its NetBIOS name when that cannot be found.
        /// </summary>
        public static string GetFqdnForLocalhost()
        {
            try
            {
                IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
                string hostName = properties.HostName;
                string domainName = properties.DomainName;
                if (string.IsNullOrEmpty(hostName))
                {
                    hostName = Dns.GetHostName();
                }

                // Only a real DNS domain is appended (not placeholders such as "(none)").
                if (!string.IsNullOrEmpty(domainName) &&
                    domainName.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.') &&
                    !hostName.EndsWith("." + domainName, StringComparison.OrdinalIgnoreCase))
                {
                    return hostName + "." + domainName;
                }

                return hostName;
            }
            catch (Exception e)
            {
                Log.TraceErr("The fully qualified name of this computer could not be found: {0}", e.Message);
                return System.Environment.MachineName;
            }
        }

        /// <summary>
        /// The physical memory of the machine in megabytes, from the Win32 call
        /// GlobalMemoryStatusEx (kernel32); 0 when Windows cannot be asked (logged).
        /// </summary>
        public static int GetTotalPhysicalMemory()
        {
            try
            {
                MemoryNativeMethods.MEMORYSTATUSEX status = new MemoryNativeMethods.MEMORYSTATUSEX();
                status.dwLength = (uint)Marshal.SizeOf(typeof(MemoryNativeMethods.MEMORYSTATUSEX));
                if (MemoryNativeMethods.GlobalMemoryStatusEx(ref status))
                {
                    int megabytes = (int)Math.Min(int.MaxValue, status.ullTotalPhys / (1024UL * 1024UL));
                    Log.TraceMsg("Physical memory: {0} MB", megabytes);
                    return megabytes;
                }

                Log.TraceErr("GlobalMemoryStatusEx failed with error {0}.", Marshal.GetLastWin32Error());
            }
            catch (Exception e)
            {
                Log.TraceErr("The physical memory could not be read: {0}", e.Message);
            }

            return 0;
        }

        /// <summary>
        /// kernel32 memory call used by GetTotalPhysicalMemory.
        /// </summary>
        private static class MemoryNativeMethods
        {
            [StructLayout(LayoutKind.Sequential)]
            internal struct MEMORYSTATUSEX
            {
                internal uint dwLength;
                internal uint dwMemoryLoad;
                internal ulong ullTotalPhys;
                internal ulong ullAvailPhys;
                internal ulong ullTotalPageFile;
                internal ulong ullAvailPageFile;
                internal ulong ullTotalVirtual;
                internal ulong ullAvailVirtual;
                internal ulong ullAvailExtendedVirtual;
            }

            [DllImport("kernel32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);
        }

        #endregion

        #region Windows features (DISM)

        private const string DismTool = "dism";

        private static bool? isDismAvailable;

        /// <summary>
        /// True when the Deployment Image Servicing and Management tool can be run ("dism /?"
        /// succeeds). The answer is kept for the life of the process.
        /// </summary>
        public static bool IsDismAvailable()
        {
            if (isDismAvailable.HasValue)
            {
                return isDismAvailable.Value;
            }

            try
            {
                List<string> output;
                isDismAvailable = RunCommand(DismTool, "/English /?", out output) == 0;
            }
            catch (Exception e)
            {
                Log.TraceMsg("DISM cannot be run: {0}", e.Message);
                isDismAvailable = false;
            }

            Log.TraceMsg("DISM available: {0}", isDismAvailable.Value);
            return isDismAvailable.Value;
        }

        /// <summary>
        /// Removes from <paramref name="features"/> the Windows features that are enabled (or
        /// enabled pending a restart), asking "dism /Online /English /Get-Features
        /// /Format:Table". What is left is what still has to be turned on. When DISM fails the
        /// list is left as it is.
        /// </summary>
        /// <param name="features">DISM feature names, such as "IIS-WebServerRole".</param>
        /// <returns>True when every feature is enabled, that is when the list is now
        /// empty.</returns>
        public static bool DetectInstalledFeatures(ICollection<string> features)
        {
            if (features == null || features.Count == 0)
            {
                return true;
            }

            List<string> output;
            int exitCode;
            try
            {
                exitCode = RunCommand(DismTool, "/Online /English /Get-Features /Format:Table", out output);
            }
            catch (Exception e)
            {
                Log.TraceErr("DISM could not be run to list the Windows features: {0}", e.Message);
                return false;
            }

            if (exitCode != 0)
            {
                Log.TraceErr("DISM failed to list the Windows features, exit code {0}.", exitCode);
                return false;
            }

            HashSet<string> enabled = ParseEnabledFeatures(output);
            foreach (string feature in features.ToList())
            {
                if (enabled.Contains(feature))
                {
                    features.Remove(feature);
                }
            }

            Log.TraceMsg("Windows features not enabled: {0}", features.Count == 0 ? "none" : string.Join(", ", features));
            return features.Count == 0;
        }

        /// <summary>
        /// Reads the enabled features from DISM's feature list, in table form ("NAME | State")
        /// or in list form ("Feature Name : NAME" followed by "State : State").
        /// </summary>
        private static HashSet<string> ParseEnabledFeatures(IEnumerable<string> dismOutput)
        {
            HashSet<string> enabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string listedName = null;
            foreach (string rawLine in dismOutput)
            {
                string line = rawLine.Trim();
                int bar = line.IndexOf('|');
                if (bar > 0)
                {
                    string name = line.Substring(0, bar).Trim();
                    string state = line.Substring(bar + 1).Trim();
                    if (IsEnabledFeatureState(state))
                    {
                        enabled.Add(name);
                    }

                    continue;
                }

                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    string key = line.Substring(0, colon).Trim();
                    string value = line.Substring(colon + 1).Trim();
                    if (key.Equals("Feature Name", StringComparison.OrdinalIgnoreCase))
                    {
                        listedName = value;
                    }
                    else if (key.Equals("State", StringComparison.OrdinalIgnoreCase) && listedName != null)
                    {
                        if (IsEnabledFeatureState(value))
                        {
                            enabled.Add(listedName);
                        }

                        listedName = null;
                    }
                }
            }

            return enabled;
        }

        private static bool IsEnabledFeatureState(string state)
        {
            return state.Equals("Enabled", StringComparison.OrdinalIgnoreCase) ||
                   state.Equals("Enable Pending", StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Restarts

        /// <summary>
        /// Tells whether Windows has a restart pending, from the markers Windows keeps in the
        /// registry:
        /// HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending,
        /// HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired
        /// and the file operations waiting in HKLM\SYSTEM\CurrentControlSet\Control\Session
        /// Manager\PendingFileRenameOperations(2).
        /// When one is pending the user is told: in quiet mode on the console, otherwise in a
        /// message box that, if a restart is allowed, offers to restart now. In quiet mode with a
        /// restart allowed the machine is restarted (see Reboot, which does not return).
        /// </summary>
        /// <param name="quiet">True in quiet mode: no question is asked.</param>
        /// <param name="allowReboot">True when setup may restart the machine itself.</param>
        /// <param name="pendingRenameFilter">Only pending file operations whose path contains
        /// this text (the company name) count; others, left by other software, do not block
        /// setup. Null or empty: every pending file operation counts.</param>
        /// <returns>True when a restart is pending.</returns>
        public static bool RebootNeeded(bool quiet, bool allowReboot, string pendingRenameFilter)
        {
            List<string> reasons = new List<string>();

            if (RegistryKeyExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
            {
                reasons.Add("Component Based Servicing RebootPending");
            }

            if (RegistryKeyExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
            {
                reasons.Add("Windows Update RebootRequired");
            }

            foreach (string valueName in new[] { "PendingFileRenameOperations", "PendingFileRenameOperations2" })
            {
                string[] operations = null;
                try
                {
                    using (RegistryKey sessionManager = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
                    {
                        operations = sessionManager?.GetValue(valueName) as string[];
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr("{0} could not be read: {1}", valueName, e.Message);
                }

                if (operations == null)
                {
                    continue;
                }

                List<string> matching = operations
                    .Where(path => !string.IsNullOrEmpty(path) &&
                                   (string.IsNullOrEmpty(pendingRenameFilter) ||
                                    path.IndexOf(pendingRenameFilter, StringComparison.OrdinalIgnoreCase) >= 0))
                    .ToList();
                if (matching.Count > 0)
                {
                    reasons.Add(valueName + ": " + string.Join("; ", matching));
                }
            }

            if (reasons.Count == 0)
            {
                Log.TraceMsg("No restart is pending.");
                return false;
            }

            Log.TraceErr("A restart is pending: {0}", string.Join(" | ", reasons));

            if (quiet)
            {
                if (allowReboot)
                {
                    System.Console.WriteLine(Resources.RebootNeeded_Rebooting);
                    Reboot(InstallResult.Reboot);
                }
                else
                {
                    System.Console.WriteLine(Resources.RebootPending);
                }
            }
            else if (allowReboot)
            {
                DialogResult answer = DialogResult.No;
                try
                {
                    answer = MessageBox.Show(Resources.RebootNeeded_XenAppAndXenDesktop, ReportCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                }
                catch (Exception e)
                {
                    Log.TraceErr("Could not ask for a restart: {0}", e.Message);
                    System.Console.WriteLine(Resources.RebootPending);
                }

                if (answer == DialogResult.Yes)
                {
                    Reboot(InstallResult.Reboot);
                }
            }
            else
            {
                Report(Resources.RebootPending, MessageBoxIcon.Warning);
            }

            return true;
        }

        /// <summary>
        /// Asks Windows to restart the machine ("shutdown /r /t 10 /d p:4:2": restart in ten
        /// seconds, reason "Application: Installation (Planned)") and ends setup with
        /// <paramref name="result"/> as exit code (see Exit). When Windows refuses, the failure
        /// is logged and the method returns.
        /// </summary>
        public static void Reboot(InstallResult result)
        {
            Log.TraceMsg("Restarting the machine, setup result {0}.", result);
            int exitCode;
            try
            {
                exitCode = RunProcessSync("shutdown", "/r /t 10 /d p:4:2", true, null, ProcessWindowStyle.Hidden, false);
            }
            catch (Exception e)
            {
                Log.TraceErr("The restart could not be requested: {0}", e.Message);
                return;
            }

            if (exitCode != 0)
            {
                Log.TraceErr("Windows refused the restart, shutdown returned {0}.", exitCode);
                return;
            }

            if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet)
            {
                System.Console.WriteLine(Resources.RebootNeeded_Rebooting);
            }

            Exit(result);
        }

        private static bool RegistryKeyExists(string subKey)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    return key != null;
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("{0} could not be read: {1}", subKey, e.Message);
                return false;
            }
        }

        #endregion
    }
}

/*
 * Enables Remote Desktop connections as an installer prerequisite. The component counts as
 * installed when the registry value fDenyTSConnections under the Terminal Server key reads 0.
 * Install delegates to EnableSecureRemoteDesktop, which skips the work if that value is already 0.
 * Otherwise it calls WMI SetAllowTSConnections on every Win32_TerminalServiceSetting instance,
 * then SetUserAuthenticationRequired on every Win32_TSGeneralSetting instance, and records the
 * outcome in an analytics package event. Failures are logged and reported through that event; none
 * is thrown to the caller.
 */
using System;
using System.Linq;
using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Analytics;

using System.Management;
using Microsoft.Win32;


namespace Obrotro.MetaInstaller.Prerequisites
{
    /// <summary>
    /// Component that enables Common Remote Desktop for the Xen Desktop Server (Common Server).
    /// </summary>
    public class RdpComponents : InstallableComponent
    {
        /// <summary>
        /// Registry.GetValue takes a full path that starts with the hive name, so no RegistryKey
        /// handle is opened or disposed here.
        /// </summary>
        private const string TerminalServerKey = @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Terminal Server";
        private const string DenyTSConnectionValue = "fDenyTSConnections";

        public override string Name
        {
            get { return NonLocalizedResources.ComponentRdp; }
        }

        public override bool IsPrerequisite
        {
            get { return true; }
        }

        public override double InstallCost
        {
            get { return 0.3626; }  // cost in minutes for elapsed time in i386 debug
        }

        public override double ConfigureCost
        {
            get { return 0.0010; }  // cost in minutes for elapsed time
        }

        public override double UninstallCost
        {
            get { return 0; }   // cost in minutes for elapsed time
        }

        public override bool AVersionIsInstalled
        {
            get
            {
                // Nothing is cached, so each read of this property or AlreadyInstalled reads the
                // registry again.
                return AlreadyInstalled;
            }
        }

        public override bool AlreadyInstalled
        {
            get
            {
                return RemoteDesktopAlreadyEnabled();
            }
        }


        #region Constructors and Initializers

        public RdpComponents(InstallationManager manager)
            : base(manager)
        {
        }

        public override void Install(InstallationContext context)
        {
            // EnableSecureRemoteDesktop catches its own exceptions, so base.Install runs even when
            // enabling fails.
            EnableSecureRemoteDesktop();
            base.Install(context);
        }

        public override void Remove(InstallationContext context)
        {
            // No removal for this component
        }

        protected override void InitializeDependencies()
        {
            // No dependencies
        }


        #endregion Constructors and Initializers

        public static void EnableSecureRemoteDesktop()
        {
            // The event opened here is closed on success, on the preinstalled path and on
            // exception; when either WMI step only returns false, it stays open.
            PkgEvent pkgEvent = Session.Controller.NewPkgEvent(
                "PRQcomFe",
                "enable",
                "RdpComponents");

            try
            {
                if (!RemoteDesktopAlreadyEnabled())
                {
                    // Because of the short-circuit, user authentication is requested only after
                    // connections were allowed; if either step returns false, nothing is logged
                    // here and no error is raised.
                    if (EnableRemoteDesktop() && EnableUserAuthentication())
                    {
                        Log.TraceMsg("TSSettings: Enabled Remote Desktop connections.");
                        Session.Controller.ClosePkgEvent(pkgEvent, 0);
                    }
                }
                else
                {
                    Session.Controller.ClosePkgEvent(pkgEvent, 0, "preinstalled");
                }
            }
            catch (Exception e)
            {
                // The exception's hash code is passed as the event's return code, so the value
                // differs from run to run rather than naming the error type.
                Session.Controller.ClosePkgEvent(pkgEvent, e.GetHashCode(), "exception:" + e.Message);
                Log.TraceErr("TSSettings: Failed to enable Remote Desktop connections. {0}", e.ToString());
            }
        }

        private static bool RemoteDesktopAlreadyEnabled()
        {
            bool isEnabled = false;

            try
            {
                // The default of 1 covers a missing value and counts as not enabled. A missing key
                // makes GetValue return null, and a non-integer value cannot be unboxed; both
                // throw on the cast, are caught below and yield false.
                isEnabled = ((int) Registry.GetValue(TerminalServerKey, DenyTSConnectionValue, 1) == 0);
            }
            catch (Exception e)
            {
                Log.TraceErr(@"TSSettings: Failed to enable Remote Desktop connections. {0}", e.ToString());
            }

            return isEnabled;
        }

        private static bool EnableRemoteDesktop()
        {
            bool succeeded = false;

            try
            {
                // This is the TerminalServices namespace on the local machine; both WMI steps use
                // the same scope.
                ManagementScope scope = new ManagementScope(@"\\.\root\cimv2\TerminalServices");
                ManagementPath path = new ManagementPath("Win32_TerminalServiceSetting");
                using (ManagementClass terminalServices = new ManagementClass(scope, path, null))
                {
                    // The result is true if any one instance reports ReturnValue 0, even if others
                    // fail.
                    foreach (ManagementObject terminalService in terminalServices.GetInstances().Cast<ManagementObject>())
                    {
                        using (terminalService)
                        {
                            // This inner catch drops a failure of one instance without logging, so
                            // the remaining instances are still tried.
                            try
                            {
                                ManagementBaseObject input = terminalService.GetMethodParameters("SetAllowTSConnections");
                                input["AllowTSConnections"] = 1;
                                // Passing 1 asks the WMI method to also update the firewall
                                // exception, so no separate firewall call is made.
                                input["ModifyFirewallException"] = 1; // Modify firewall rule exception for Terminal Service
                                ManagementBaseObject output = terminalService.InvokeMethod("SetAllowTSConnections", input, null);
                                // A null ReturnValue throws on the unboxing cast and is swallowed
                                // by the inner catch, which leaves succeeded unchanged.
                                if (output != null && (uint)output.Properties["ReturnValue"].Value == 0)
                                {
                                    succeeded = true;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("TSSettings: Failed to enable Remote Desktop connections. {0}", e.ToString());
            }

            return succeeded;
        }

        private static bool EnableUserAuthentication()
        {
            bool succeeded = false;

            try
            {
                ManagementScope scope = new ManagementScope(@"\\.\root\cimv2\TerminalServices");
                ManagementPath path = new ManagementPath("Win32_TSGeneralSetting");
                using (ManagementClass terminalService = new ManagementClass(scope, path, null))
                {
                    foreach (ManagementObject tsGeneralSetting in terminalService.GetInstances().Cast<ManagementObject>())
                    {
                        using (tsGeneralSetting)
                        {
                            ManagementBaseObject input2 = tsGeneralSetting.GetMethodParameters("SetUserAuthenticationRequired");
                            input2["UserAuthenticationRequired"] = 1;
                            ManagementBaseObject output2 = tsGeneralSetting.InvokeMethod("SetUserAuthenticationRequired", input2, null);
                            // The null check avoids an unboxing exception. There is no
                            // per-instance catch, so an exception from one instance ends the loop;
                            // the outer catch logs it and the method returns whatever succeeded
                            // held by then.
                            if (output2 != null && (output2.Properties["ReturnValue"].Value != null) && (uint)output2.Properties["ReturnValue"].Value == 0)
                            {
                                succeeded = true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("TSSettings: Failed to enable User Authentication for Remote Desktop connections. {0}", e.ToString());
            }

            return succeeded;
        }
    }
}

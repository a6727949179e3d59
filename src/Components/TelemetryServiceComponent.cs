/*
 * Installs the telemetry service MSI as an optional, shared component. It counts the products that
 * use it under one registry key, where each product writes a DWORD value named after itself and
 * set to 1. AlreadyInstalled and AVersionIsInstalled require both the MSI and this product's
 * value, so a product that finds the MSI installed by another still runs Install. In that case
 * Install skips the MSI and only writes the product's own value. Remove deletes this product's
 * value, uninstalls the MSI only when no other product's value remains, and then clears the
 * emptied registry keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Console.Common;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller.Components
{
    // This class derives from MsiComponent instead of using a merge module to install the telemetry service,
    // as one of the output assemblies has its upgrade code changed each build so the merge module is never
    // seen as upgradable.
    public class TelemetryServiceComponent : MsiComponent
    {
        #region Constants

        private const string RegKeyTelemetryServiceRegistryKey = @"Software\Obrotro\Telemetry\Install";

        #endregion

        /// <summary>
        /// Builds a new dictionary on every read, mapping one upgrade code to its MSI file name for
        /// the base class.
        /// </summary>
        protected override Dictionary<string, string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                return new Dictionary<string, string>
                {
                    { "{9B64E8FE-1A35-4E1C-A977-0F9F9D6F1119}", "Scout.msi" }
                };
            }
        }

        public static string ServiceName
        {
            get { return @"ObrotroTelemetryService"; }
        }

        public static string CeipServiceName
        {
            get { return @"ObrotroVDACeipService"; }
        }

        protected override string UpgradeCode32
        {
            get { return "{2E6E1E01-4A66-4630-8133-48F3AE59E9B7}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{76A0BDF3-8A8E-47D2-8E42-B2BF255CFCC8}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Virtual Desktop Components\TelemetryServiceInstaller_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\TelemetryServiceInstaller_x64.msi"; }
        }

        public override string Name
        {
            get { return NonLocalizedResources.ComponentTelemetryService; }
        }

        public override double InstallCost
        {
            get { return 13.6397121212121; }
        }

        public override double ConfigureCost
        {
            get { return 0.669724137931034; }
        }

        public override double UninstallCost
        {
            get { return 3.3277; }
        }

        // Making the Telemetry Service optional. Do not install it by default
        public override bool IsOptionalComponent
        {
            get
            {
                return true;
            }
        }

        public override bool IsShared
        {
            get { return true; }
        }

        public override bool AlreadyInstalled
        {
            get
            {
                // CheckRegValue with 1 is true only when this product's own marker exists with
                // that value, so an MSI installed for another product is not enough on its own.
                return base.AlreadyInstalled && RegistryUtilities.CheckRegValue(RegKeyTelemetryServiceRegistryKey, InstallationEnvironment.Manager.ProductName.ToString(), 1);
            }
        }

        public override bool AVersionIsInstalled
        {
            get
            {
                return base.AVersionIsInstalled && RegistryUtilities.CheckRegValue(RegKeyTelemetryServiceRegistryKey, InstallationEnvironment.Manager.ProductName.ToString(), 1);
            }
        }

        /// <summary>
        /// Exposes the MSI-only check, without the per-product marker, for callers that need to
        /// know whether the package itself is present.
        /// </summary>
        public bool BaseAVersionIsInstalled
        {
            get { return base.AVersionIsInstalled; }
        }

        public TelemetryServiceComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override void Install(InstallationContext context)
        {
            // Uses the base MSI check rather than the overridden one, so a package already
            // installed for another product is not reinstalled; the marker is written in either
            // case.
            if (!base.AlreadyInstalled)
            {
                base.Install(context);
            }
            SetInstallDependency();
        }

        public override void Remove(InstallationContext context)
        {
            // This product's marker is deleted first so that the check below sees only other
            // products.
            RegistryUtilities.DeleteRegValue(RegKeyTelemetryServiceRegistryKey, InstallationEnvironment.Manager.ProductName.ToString());

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegKeyTelemetryServiceRegistryKey))
            {
                string[] valueNames = key?.GetValueNames();
                // The MSI is removed only when the key exists and holds no values. For example, if
                // Server and Connector both registered and Server is removed, the Connector value
                // remains and the package stays.
                if (valueNames != null && !valueNames.Any())
                {
                    Log.TraceMsg("Removing '{0}' ...", Name);
                    base.Remove(context);
                }
                else
                {
                    // Returning here leaves both the package and the remaining registry values in
                    // place.
                    Log.TraceMsg("Skipping removing Telemetry Service Component. Other installer still has dependency on it. '" + valueNames.ValuesAsString() + "'");
                    return;
                }
            }

            try
            {
                // Deletes the whole install key, including any subkeys; a failure is logged and
                // stops Remove before the parent key is touched.
                if (RegistryUtilities.CheckRegKeyExists(RegKeyTelemetryServiceRegistryKey))
                {
                    Log.TraceMsg("Removing all registry keys under '{0}'", RegKeyTelemetryServiceRegistryKey);
                    Registry.LocalMachine.DeleteSubKeyTree(RegKeyTelemetryServiceRegistryKey);
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("Failed to remove registry key: '{0}'", RegKeyTelemetryServiceRegistryKey);
                Log.TraceException(e);
                return;
            }

            // Removing the whole subkey tree
            const string strKeyObrotro = @"SOFTWARE\Obrotro\Telemetry";
            try
            {
                bool toRemove = false;
                // Opened writable. toRemove is computed inside the using block, so this handle is
                // closed before DeleteSubKeyTree runs on the same path.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(strKeyObrotro, true))
                {
                    if (key == null)
                    {
                        Log.TraceMsg("Telemetry registry key: '{0}' does not exist.", strKeyObrotro);
                        return;
                    }

                    Log.TraceMsg("Removing all telemetry registry keys in '{0}'", strKeyObrotro);
                    string[] valueNames = key?.GetValueNames();
                    string[] subKeyNames = key?.GetSubKeyNames();

                    // The parent key is deleted only when it has neither subkeys nor values, so
                    // anything else stored under it survives.
                    toRemove = (subKeyNames?.Any() != true) && (valueNames?.Any() != true);
                }

                if (toRemove)
                {
                    Log.TraceMsg("Removing all telemetry registry keys in '{0}'", strKeyObrotro);
                    Registry.LocalMachine.DeleteSubKeyTree(strKeyObrotro);
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("Failed to remove registry subtree: '{0}'", strKeyObrotro);
                Log.TraceException(e);
            }
   
        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
        }

        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            // The VDA check comes first: a VDA installer passes only VDA_INSTALL, a Server product
            // passes DDC_INSTALL, and any other product adds neither before the base parameters
            // are appended.
            if (CoreUtilities.IsVdaMetaInstaller)
            {
                msiParams.Append("VDA_INSTALL", "1");
            }
            else if (Equals(InstallationEnvironment.Manager.ProductName, ProductName.Server))
            {
                msiParams.Append("DDC_INSTALL", "1");
            }
            base.CalculateMsiParameters(msiParams);
        }

        protected override bool UseInstallDir
        {
            get { return true; }
        }

        /// <summary>
        /// Static, so it can be called without a component instance. CreateSubKey makes sure the
        /// key exists under LocalMachine, and its handle is disposed right after the value is set.
        /// </summary>
        public static void SetInstallDependency()
        {
            // Setting the value of the registry.
            using (var regKey = Registry.LocalMachine.CreateSubKey(RegKeyTelemetryServiceRegistryKey))
            {
                RegistryUtilities.SetRegValue(RegKeyTelemetryServiceRegistryKey, InstallationEnvironment.Manager.ProductName.ToString(), 1, RegistryValueKind.DWord);
            }
        }

        public override void Configure(InstallationContext context)
        {
            // Services are started before base configuration runs.
            CoreUtilities.StartService(ServiceName);
            // Start the Ceip service only for a VDA installation.
            if (CoreUtilities.IsVdaMetaInstaller) 
            {
                CoreUtilities.StartService(CeipServiceName);
            }           
            base.Configure(context);
        }

        public override void PrepareUpgrade()
        {
            CoreUtilities.StopService(ServiceName);
        }
    }
}

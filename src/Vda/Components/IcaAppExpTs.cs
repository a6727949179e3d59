/*
 * Describes the MSI package taken from the TS layout folder, with the same prerequisites as
 * IcaAppExpWs. Reading AlreadyInstalled can set the shared CoreHdxDomainMsiUpgrading preference as
 * a side effect, then returns the base result unchanged. Configure adds a GeoLocSync step on one
 * Windows 11 build when the package file is present, then hands over to the base configuration.
 */
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;
using System;
using System.IO;
using System.Runtime.ExceptionServices;
namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class IcaAppExpTs : VdaMsiComponent
    {
        protected override string UpgradeCode32 => UpgradeCode64;

        protected override string UpgradeCode64 => "{89C7F959-DB5D-4770-BA8B-5936AA44900B}";

        protected override string MsiPath32 => MsiPath64;

        protected override string MsiPath64 => @"Virtual Desktop Components\TS\IcaAppExp_x64.msi";

        public override string Name => NonLocalizedResources.ComponentIcaAppExp;

        public override double InstallCost => 12.3510833333333;

        public override double ConfigureCost => 0.00354444444444445;

        public override double UninstallCost => 12.8745;

        /// <summary>
        /// Returns true if any version of this component is installed
        /// </summary>
        public override bool AlreadyInstalled
        {
            // The flag is only ever set to true here, never cleared, and only when some version is
            // present and the preferences do not already mark an HDX MSI upgrade; the returned
            // value still comes solely from the base.
            get
            {
                // Delivery Controller Setup will refuse to install over the HDX Domain Agent with no explanation
                if (AVersionIsInstalled && !InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade)
                {
                    InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading = true;
                }
                return base.AlreadyInstalled;
            }
        }

        public IcaAppExpTs(InstallationManager manager)
            : base(manager)
        {
        }

        public override void Configure(InstallationContext context)
        {
            Log.TraceMsg("Entering Configure() for IcaAppExpTs.");

            // Both the build check and the existence of GeoLocSync.appx under Program
            // Files\Obrotro\HDX\bin are required; on any other build, or without the file, the
            // step is skipped and only base configuration runs.
            if (CoreUtilities.IsWindow11_22H2Build22621 == true && File.Exists($"{ApiUtilities.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles)}\\Obrotro\\HDX\\bin\\GeoLocSync.appx") == true)
            {
                    Log.TraceMsg("Configure GeoLocSync for IcaAppExpTs.");
                    // The analytics event is recorded before the tool runs, so it is logged even
                    // when the tool call then fails.
                    Obrotro.MetaInstaller.Analytics.Session.Controller.NewPkgEvent("AppExpfg", "config", "GeoLocSync");
                    ConfigUtilities.ExecuteIcaConfigurationTool("/ExecutionMode:InstallGeoLocSync ", false);               
            }

            // Runs after the GeoLocSync step, so base configuration happens whether or not that
            // step applied.
            base.Configure(context);

        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent32)));
        }
    }
}

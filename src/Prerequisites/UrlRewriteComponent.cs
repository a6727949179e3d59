/*
 * Describes the IIS URL Rewrite MSI to the PrerequisiteMsiComponent base: the 64-bit upgrade code
 * and MSI path, cost weights, Add/Remove Programs visibility and a dependency on the IIS
 * component. There is no 32-bit package: both 32-bit properties return null, and MsiPath returns
 * an empty string on non-x64 machines.
 */
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Server.Components;

namespace Obrotro.MetaInstaller.Prerequisites
{
    public sealed class UrlRewriteComponent : PrerequisiteMsiComponent
    {
        protected override string UpgradeCode64
        {
            get { return @"{91CB5063-159B-4075-BAC3-B832DD2DAEA9}"; }
        }

        protected override string UpgradeCode32
        {
            get { return null; }
        }

        protected override string MsiPath64
        {
            get { return @"Support\UrlRewrite\rewrite_amd64_en-US.msi"; }
        }

        protected override string MsiPath32
        {
            get { return null; }
        }

        public override string Name
        {
            get
            {
                return NonLocalizedResources.ComponentUrlRewrite;
            }
        }

        public override double InstallCost
        {
            get
            {
                return 21.42576;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                return 0;
            }
        }

        public override double UninstallCost
        {
            get
            {
                return 0;
            }
        }

        public override bool IsPrerequisite
        {
            get
            {
                return true;  
            }
        }

        protected override bool HideFromArp
        {
            get { return false; }
        }

        /// <summary>
        /// On x64, resolves the bundled 64-bit MSI through GetPrereqFullPath; on other machines it
        /// returns an empty string rather than null.
        /// </summary>
        protected override string MsiPath
        {
            get
            {
                //URLRewrite Component is only useful on x64 hardware;
                if (!InstallationEnvironment.IsX64())
                {
                    return string.Empty;
                }
                return CoreUtilities.GetPrereqFullPath(MsiPath64);
            }
        }

        public UrlRewriteComponent(InstallationManager manager)
            : base(manager)
        {
        }

        protected override void InitializeDependencies()
        {
            // Registers the IIS component, looked up from the manager by type, as this component's
            // only dependency.
            Dependencies.Add(Manager.GetComponent(typeof(IisComponent)));
        }
    }
}

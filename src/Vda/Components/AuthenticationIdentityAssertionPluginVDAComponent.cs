/*
 * Declares an internal MSI component for the identity assertion plugin. Both architectures resolve
 * to one x64 package and one upgrade code. Its only dependency is the .NET 4.8 component.
 */
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Vda.Components
{
    /// <summary>
    /// Installable Component for Obrotro Authentication Plugin
    /// </summary>
    internal sealed class AuthenticationIdentityAssertionPluginVdaComponent : VdaMsiComponent
    {
        /// <summary>
        /// The 32-bit code is the 64-bit code, so one product identity covers both architectures.
        /// </summary>
        protected override string UpgradeCode32
        {
            get { return UpgradeCode64; }
        }

        protected override string UpgradeCode64
        {
            get { return @"{A51288CA-9539-455C-8CFC-6E9CFD1F3BEF}"; }
        }

        protected override string MsiPath32
        {
            get { return MsiPath64; }
        }

        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\Obrotro.Authentication.IdentityAssertion_x64.msi"; }
        }

        public override string Name
        {
            get { return NonLocalizedResources.ComponentAuthenticationIdentityAssertionPluginVdaPlugin; }
        }

        public override double InstallCost
        {
            get { return 3.63132068965517241; /* Seconds */ }
        }

        public override double ConfigureCost
        {
            get { return 0.00255862068965517; /* Seconds */ }
        }

        /// <summary>
        /// The uninstall estimate of about 7.95 s is larger than the install estimate of about 3.63
        /// s, unlike most sibling components.
        /// </summary>
        public override double UninstallCost
        {
            get { return 7.95390000000000000; /* Seconds */ }
        }

        public AuthenticationIdentityAssertionPluginVdaComponent(InstallationManager manager) : base(manager) { }

        protected override void InitializeDependencies()
        {
            // Only .NET 4.8 is required; no VC runtime is added on either architecture.
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
        }
    }
}

/*
 * Declares one installable package on the server MSI component base: a fixed 64-bit upgrade code
 * and package path with empty 32-bit counterparts, a resource-backed name, a cost of 7.0 for each
 * of install, configure and uninstall, one prerequisite dependency, and a registry subpath.
 */
namespace Obrotro.MetaInstaller.UserCredential.Components
{
	public sealed class UserCredentialService : Obrotro.MetaInstaller.Server.Components.ServerMsiComponent
	{
		protected override string UpgradeCode64
		{
			get
			{
				return "{A33ACB81-985B-40E6-BEF1-16B6A973C84A}";
			}
		}

		protected override string UpgradeCode32
		{
			get
			{
				return string.Empty;
			}
		}
		protected override string MsiPath64
		{
			get
			{
				return "Federated Authentication Service\\FederatedAuthenticationService_x64.msi";
			}
		}

		protected override string MsiPath32
		{
			get
			{
				return string.Empty;
			}
		}
		public UserCredentialService(InstallationManager manager) : base(manager)
		{
		}

		public override string Name
		{
			get
			{
				return Obrotro.MetaInstaller.Properties.NonLocalizedResources.ComponentUserCredentialService;
			}
		}

		public override double InstallCost
		{
			get
			{
				return 7.0;
			}
		}

		public override double ConfigureCost
		{
			get
			{
				return 7.0;
			}
		}

		public override double UninstallCost
		{
			get
			{
				return 7.0;
			}
		}
		/// <summary>
		/// Looks up the .NET 4.8 prerequisite through the manager by type and records it as the
		/// only dependency.
		/// </summary>
		protected override void InitializeDependencies()
		{
			this.Dependencies.Add(this.Manager.GetComponent(typeof(Obrotro.MetaInstaller.Prerequisites.DotNet48Component)));
		}
		/// <summary>
		/// Relative path with backslash separators.
		/// </summary>
		public override string RegistryConfigurationPath()
		{
			return "User Credential Service\\Service";
		}
	}
}

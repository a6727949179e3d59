/*
 * Installs the Session Recording server package, which is x64 only and limited to server OSes.
 * Install-time MSI properties come from user preferences: the ADDLOCAL feature list, database
 * names and failover partners, optional SQL credentials, and the logging flags. The web player is
 * added as a dependency only when the server feature is chosen or a web player is already
 * installed.
 */
using System.Collections.Generic;
using System.IO;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Server.Components;

namespace Obrotro.MetaInstaller.SRComponents.Components;

public sealed class SRServerComponent : MsiComponent
{
    protected override string UpgradeCode64 => "{993DEC2E-F8EA-46C8-BF98-2857D83F3415}";
    protected override string UpgradeCode32 => UpgradeCode64;
    protected override string MsiPath64 => @"x64\Session Recording\SessionRecordingAdministrationX64.msi";
    protected override string MsiPath32 => MsiPath64;
    /// <summary>
    /// The path always uses the x64 package under the layout root, even though the 32-bit members
    /// forward to the same values.
    /// </summary>
    protected override string MsiPath { get { return Path.Combine(InstallationEnvironment.LayoutRoot, MsiPath64); } }

    public SRServerComponent(InstallationManager manager) : base(manager)
    { }

    public override string Name => NonLocalizedResources.ComponentSRServer;

    public override double InstallCost => 46.0238;
    public override double ConfigureCost => 0.003;
    public override double UninstallCost => 17.4984;

    protected override void InitializeDependencies()
    {
        Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
        Dependencies.Add(Manager.GetComponent(typeof(IisComponent)));
        Dependencies.Add(Manager.GetComponent(typeof(MsmqComponent)));
        // Adding the web player when any version is already installed keeps it in the dependency
        // set, even if the server feature is not selected this time.
        if (InstallationEnvironment.UserPrefs.InstallSRServer || InstallationEnvironment.Manager.GetComponent(typeof(SRWebPlayerComponent)).AVersionIsInstalled)
        {
            Dependencies.Add(Manager.GetComponent(typeof(SRWebPlayerComponent)));
        }
    }

    protected override void CalculateMsiParameters(MsiParameters msiParams)
    {
        // Collects the MSI feature names; the order of the checks below sets their order in
        // ADDLOCAL.
        List<string> features = [];
        if (InstallationEnvironment.UserPrefs.InstallSRPolicyConsole)
        {
            features.Add("PolicyConsole");
        }
        if (InstallationEnvironment.UserPrefs.InstallSRServer)
        {
            features.Add("SsRecServer");
            // Logging is nested under the server choice, so InstallSRLogging has no effect unless
            // InstallSRServer is also set.
            if (InstallationEnvironment.UserPrefs.InstallSRLogging)
            {
                features.Add("SsRecLogging");
            }
        }
        if (InstallationEnvironment.UserPrefs.InstallSRDatabase)
        {
            features.Add("StorageDatabase");
        }

        // For example, choosing the policy console and the server without logging gives
        // "PolicyConsole,SsRecServer". With nothing chosen the string is empty and ADDLOCAL is
        // left out altogether.
        string addLocal = string.Join(",", features.ToArray());
        if (!string.IsNullOrEmpty(addLocal))
        {
            msiParams.Append("ADDLOCAL", addLocal);
        }

        // Each database property is passed only when its preference is non-empty.
        if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.SRDatabaseInstanceName))
        {
            msiParams.Append("DATABASEINSTANCE", InstallationEnvironment.UserPrefs.SRDatabaseInstanceName);
        }
        if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.SRDatabaseName))
        {
            msiParams.Append("DATABASENAME", InstallationEnvironment.UserPrefs.SRDatabaseName);
        }
        if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.SRDatabaseFailoverPartner))
        {
            msiParams.Append("FAILOVERPARTNER", InstallationEnvironment.UserPrefs.SRDatabaseFailoverPartner);
        }
        if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.SRLoggingDatabaseName))
        {
            msiParams.Append("LOGGINGDATABASENAME", InstallationEnvironment.UserPrefs.SRLoggingDatabaseName);
        }
        if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.SRLoggingDatabaseFailoverPartner))
        {
            msiParams.Append("LOGGINGFAILOVERPARTNER", InstallationEnvironment.UserPrefs.SRLoggingDatabaseFailoverPartner);
        }
        if (InstallationEnvironment.UserPrefs.EnableSQLServerAuthentication)
        {
            // Inside this branch the flag is already true, so the value appended is always "1".
            msiParams.Append("AZURESQLSERVICESUPPORT", InstallationEnvironment.UserPrefs.EnableSQLServerAuthentication ? "1" : string.Empty);
            if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.SRSQLUserName))
            {
                msiParams.Append("AZUREUSERNAME", InstallationEnvironment.UserPrefs.SRSQLUserName);
            }
            // The preference holds the password encrypted, and it is decrypted only here, just
            // before being handed to the MSI. An empty result leaves AZUREPASSWORD out.
            string password = CoreUtilities.Decrypt(InstallationEnvironment.UserPrefs.SRSQLPassword);
            if (!string.IsNullOrEmpty(password))
            {
                msiParams.Append("AZUREPASSWORD", password);
            }
        }
        string enableLogging = InstallationEnvironment.UserPrefs.EnableSRLogging ? "1" : string.Empty;
        // Mandatory blocking needs both flags. For example, forced logging on with logging off
        // yields an empty value.
        string enableMandatoryLogging = InstallationEnvironment.UserPrefs.EnableSRLogging && InstallationEnvironment.UserPrefs.EnableForcedSRLogging ? "1" : string.Empty;
        // Unlike the optional properties above, these two are always appended, with an empty
        // string meaning off.
        msiParams.Append("ENABLELOGGINGSERVICE", enableLogging);
        msiParams.Append("ENABLEMANDATORYBLOCKING", enableMandatoryLogging);

        // Base is called last, after all server-specific properties are in place.
        base.CalculateMsiParameters(msiParams);
    }

    public override bool CanInstallOnThisMachine()
    {
        // The server-OS test comes first, so the base check runs only on server editions.
        return CoreUtilities.IsServerOS && base.CanInstallOnThisMachine();
    }
}

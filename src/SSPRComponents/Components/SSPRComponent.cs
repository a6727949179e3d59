using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Permissions;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Server.Components;

namespace Obrotro.MetaInstaller.SSPRComponents.Components;

public sealed class SSPRComponent : ServerMsiComponent
{
    private const string SSPRInstallRegKey = "SOFTWARE\\Obrotro\\Obrotro Self Service Password Reset";
    private const string InstallDirKeyName = "InstallDir";

    /// <summary>
    /// Only a 32-bit package is shipped, so the 64-bit upgrade code and path are left empty.
    /// </summary>
    protected override string UpgradeCode64 => string.Empty;

    protected override string UpgradeCode32 => "{0EBEDCE3-DE2C-4F42-AD71-CC57817F745C}";

    protected override string MsiPath32 => "x86\\Self Service Password Reset\\ObrotroSelfServicePasswordReset.msi";

    protected override string MsiPath64 => string.Empty;

    public SSPRComponent(InstallationManager manager) : base(manager)
    {
    }

    public override string Name => NonLocalizedResources.ComponentSSPR;

    public override double InstallCost => 7;

    public override double ConfigureCost => 7;

    public override double UninstallCost => 7;

    protected override void InitializeDependencies()
    {
        Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
        Dependencies.Add(Manager.GetComponent(typeof(IisComponent)));
    }

    public override string RegistryConfigurationPath()
    {
        return "MetaFrame Password Manager\\ConfigToolPath";
    }

    public override void Configure(InstallationContext context)
    {
        // Try to verify whether central store of Self-Service Password Reset is secure once we perform an upgrade.
        string configToolPath = GetConfigToolPath("CONFIGTOOL");
        // The central store check runs only during an upgrade, before the base configuration. No
        // result code stops configuration; each one only logs or warns.
        if (PerformingUpgrade)
        {
            Log.TraceMsg("Upgrade Self-Service Password Reset and try to verify security of central store.");

            string parameter = "/VERIFYSMB";
            int result = CoreUtilities.RunProcessSync(configToolPath, parameter, true, null, ProcessWindowStyle.Normal);
            // 0 means secure and 1 means not secure. 2 and 3 mean the security could not be
            // determined. Any other code is only logged.
            switch (result)
            {
                case 0:
                    // SSPR Center store has proper permission.
                    Log.TraceMsg("Configured Self-Service Password Reset central store is secure.");
                    break;
                case 1:
                    // SSPR Center store having problems.
                    CoreUtilities.ReportWarning(Resources.SSPRSmbNotSecure);
                    break;
                case 2:
                case 3:
                    // SSPR Center store having problems.
                    CoreUtilities.ReportWarning(Resources.SSPRUnableDetectSmbSecurity);
                    break;
                default:
                    // Non-interpretable result of configtool.exe returned from configtool. 
                    // In this case we ignore the result and treat as success.
                    Log.TraceMsg("Unknown return code of Self-Service Password Reset configuration tool.");
                    break;
            }
        }

        base.Configure(context);
    }

    private static string SSPRInstalledPath
    {
        get
        {
            // A missing InstallDir value yields an empty string, as does a non-string or empty
            // one.
            if (RegistryUtilities.GetRegValue(SSPRInstallRegKey, InstallDirKeyName) is string folder
                                                                    && !string.IsNullOrEmpty(folder))
            {
                return ApiUtilities.ConvertPathToProgramFilesX86(folder);
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// When InstallDir is missing, SSPRInstalledPath is empty and Path.Combine returns these
    /// relative paths unchanged.
    /// </summary>
    public override IList<string> GetModulesToVerifyComponentNotInUse()
    {
        // In Self Service Password Reset we need to verify the modules below to make sure it isn't in use while we upgrade it.
        return
        [
            // Self-Service-Password-Reset module.
            Path.Combine(SSPRInstalledPath, @"Self-Service Password Reset\Console\SSPRSnapIn.dll"),
            // Self-Service-Password-Reset module.
            Path.Combine(SSPRInstalledPath, @"Self-Service Password Reset\Console\Obrotro.Console.CommonControls.dll")
        ];
    }
}

/*
 * Drives the telemetry service's PowerShell module to read, enable and disable Call Home and to
 * validate upload credentials and identity tokens. CreateScript finds the module through the
 * service's install location in the registry, caches that folder in a static field on first
 * success, and puts an Import-Module line before each command. The status check runs
 * powershell.exe as a separate process and turns any failure into false. The configure and
 * validate methods run their scripts through PoshRuntime, pass credentials and tokens as
 * PowerShell variables, and let exceptions propagate.
 */
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Components;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Security;

namespace Obrotro.MetaInstaller
{
    public static class TelemetryHelper
    {
        /// <summary>
        /// Cached install folder with no trailing backslash. It stays null until a CreateScript
        /// call finds the registry key, and is never reset afterwards.
        /// </summary>
        private static string _installPath;

        private static string CreateScript(string command)
        {
            if (_installPath == null)
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Install\TelemetryService"))
                {
                    if (key != null)
                    {
                        // TrimEnd strips trailing backslashes so that the fixed suffix below joins
                        // with a single separator: C:\X\ becomes C:\X, and then C:\X\Telemetry
                        // Service\...
                        _installPath = ((string)key.GetValue("InstallLocation")).TrimEnd('\\');
                    }
                    else
                    {
                        // When the key is missing nothing is cached, so every later call reads the
                        // registry again and throws again.
                        throw new ItemNotFoundException("Telemetry Service not found");
                    }
                }
            }
            var telemetryModulePath = _installPath + @"\Telemetry Service\TelemetryModule\TelemetryModule.dll";

            // The module path sits inside single quotes, where PowerShell reads '' as one literal
            // quote, so a path that contains ' stays intact. The script has two lines: the import,
            // then the command.
            return String.Format(CultureInfo.InvariantCulture, "Import-Module -Name '{0}'\n{1}", telemetryModulePath.Replace("'", "''"), command);
        }

        /// <summary>
        /// Call Home can be set up unless the installer is removing, the telemetry component is
        /// excluded, or a base version is already installed with Call Home already enabled.
        /// </summary>
        public static bool CallHomeCanBeConfigured()
        {
            if(InstallationEnvironment.InstallationMode == InstallMode.Remove
                || InstallationEnvironment.Manager.IsComponentExcluded<TelemetryServiceComponent>())
                return false;

            if (InstallationEnvironment.Manager.GetComponent<TelemetryServiceComponent>().BaseAVersionIsInstalled && IsCallHomeConfigured())
                return false;

            return true;
        }

        public static bool IsCallHomeConfigured()
        {
            if(!CoreUtilities.IsServiceRunning(TelemetryServiceComponent.ServiceName))
                {
                Log.TraceMsg("Telemetry Service is not running. It is not possible to assess whether Call Home is configured. Continuing with assumption that it is not configured!");
                return false;
            }

            try
            {
                string status = String.Empty;
                // The script prints IsEnabled only when Get-ObrotroCallHome exists; otherwise it
                // prints nothing, status stays empty and the result is false. The callback
                // overwrites status, so only the last string it receives is kept.
                CoreUtilities.RunProcessSync(
                    "powershell.exe",
                    CreateScript("if (Get-Command Get-ObrotroCallHome -errorAction SilentlyContinue) { (Get-ObrotroCallHome).IsEnabled }"),
                    (s) => { status = s; });

                if (String.IsNullOrEmpty(status)) return false;

                bool isCallHomeConfigured;

                // bool.TryParse ignores case and surrounding whitespace, so output such as True or
                // false parses. Anything else is logged and treated as not configured.
                if (bool.TryParse(status, out isCallHomeConfigured))
                {
                    Log.TraceMsg("Call Home status is: {0}", isCallHomeConfigured);
                    return isCallHomeConfigured;
                }

                Log.TraceErr("Could not process status of Call Home");
                return false;
            }
            catch (Exception e)
            {
                // Any failure yields false, including the ItemNotFoundException that CreateScript
                // throws when the service key is missing.
                Log.TraceException(e);
                return false;
            }
        }

        public static void ConfigurePeriodicUploads(string userName, SecureString password)
        {
            using (var powerShell = new PoshRuntime())
            {
                // The credential is passed as the $credentials variable rather than as text in the
                // script, so the password never appears in the command string.
                PSCredential credential = new PSCredential(userName, password);
                powerShell.AddVariable("credentials", credential);
                var command = CreateScript("Enable-ObrotroCallHome -Credential $credentials -Confirm:$false");
                if (CoreUtilities.IsVdaMetaInstaller && InstallationEnvironment.UserPrefs.MasterImage)
                {
                    // Appended to the end of the script, so the switch lands on the
                    // Enable-ObrotroCallHome line. This depends on CreateScript placing the
                    // command last.
                    command += " -MasterImage";
                }
                powerShell.ExecuteScript(command);
                Log.TraceMsg("Enabled Call Home for User: {0}", credential.UserName);
            }
        }

        public static void ConfigureCallHomeWithCisToken(string cisToken)
        {
            using (var powerShell = new PoshRuntime())
            {
                // The token is passed as a variable for the same reason, and -MasterImage is added
                // under the same VDA master-image condition as in ConfigurePeriodicUploads.
                powerShell.AddVariable("CisToken", cisToken);
                var command = CreateScript("Enable-ObrotroCallHome -UploadToken $CisToken -Confirm:$false");

                if (CoreUtilities.IsVdaMetaInstaller && InstallationEnvironment.UserPrefs.MasterImage)
                {
                    command += " -MasterImage";
                }

                powerShell.ExecuteScript(command);
                Log.TraceMsg("Enabled Call Home using CIS token");
            }
        }

        public static string GetUploadTokenfromIdentityToken(string identityToken)
        {
            using (var powerShell = new PoshRuntime())
            {
                powerShell.AddVariable("IdentityToken", identityToken);
                var command = CreateScript("Get-ObrotroCallHomeUploadTokenMfa $IdentityToken");
                var resultToken = powerShell.ExecuteScript(command);
                Log.TraceMsg("Get CIS token from Identity Token");
                // Expects at least one output object, and returns the string form of the first one
                // as the upload token.
                return resultToken[0].ToString();
            }
        }

        public static void DisablePeriodicUploads()
        {
            using(var powerShell = new PoshRuntime())
            {
                powerShell.ExecuteScript(CreateScript("Disable-ObrotroCallHome"));
                Log.TraceMsg("Disabled Call Home");
            }
        }

        public static bool ValidateCredentials(string userName, SecureString password)
        {
            using (var powerShell = new PoshRuntime())
            {
                PSCredential credential = new PSCredential(userName, password);
                powerShell.AddVariable("credentials", credential);
                var results = powerShell.ExecuteScript(CreateScript("Test-ObrotroCallHomeUploadCredentials -Credential $credentials"));

                // The first output object decides: Valid gives true, Invalid gives false and
                // Incomplete throws. Any other text, or no output at all, falls through to the
                // error check below.
                if (results != null && results.Count != 0)
                {
                    if (String.Compare(results[0].ToString(), "Valid", StringComparison.OrdinalIgnoreCase) == 0)
                        return true;
                    if (String.Compare(results[0].ToString(), "Invalid", StringComparison.OrdinalIgnoreCase) == 0)
                        return false;
                    if (String.Compare(results[0].ToString(), "Incomplete", StringComparison.OrdinalIgnoreCase) == 0)
                        throw new MetaInstallerException("Unexpected error during Call Home credential validation");
                }

                // When the cmdlet gave no verdict, an authentication-forbidden error among the
                // non-terminating errors counts as invalid credentials. Any other outcome throws.
                if (powerShell.NonTerminatingErrors.Any(x => x.FullyQualifiedErrorId.Contains("UserAuthenticationForbidden")))
                    return false;

                throw new MetaInstallerException("Unexpected error during Call Home credential validation");                
            }
        }

        public static bool ValidateIdentityToken(string password)
        {
            using (var powerShell = new PoshRuntime())
            {
                // The identity token is bound to a variable named credentials and passed to the
                // cmdlet that exchanges it for an upload token.
                powerShell.AddVariable("credentials", password);
                var results = powerShell.ExecuteScript(CreateScript("Get-ObrotroCallHomeUploadTokenMfa $credentials"));
                if(powerShell.NonTerminatingErrors.Count != 0)
                    {
                    powerShell.LogErrors("Error in ValidateIdentityToken");
                }

                // Any output means a token was issued, so the identity token is accepted; empty
                // output means it is rejected.
                if (results != null && results.Count != 0)
                    return true;

                if (results.Count == 0)                
                    return false;                

                if (powerShell.NonTerminatingErrors.Any(x => x.FullyQualifiedErrorId.Contains("UserAuthenticationForbidden")))
                    return false;

                throw new MetaInstallerException("Unexpected error during Call Home credential validation");
            }
        }
    }
}

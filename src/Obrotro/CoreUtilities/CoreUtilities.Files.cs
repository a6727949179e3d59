using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Paths, files and the logs of the setup.
    /// </summary>
    public static partial class CoreUtilities
    {
        /// <summary>
        /// Registry key of the setup under HKLM; MetaInstallerApplication keeps its exit code and
        /// its FailedLogs list there.
        /// </summary>
        private const string MetaInstallerRegistryKey = @"Software\Obrotro\MetaInstall";

        /// <summary>
        /// Multi-string value under MetaInstallerRegistryKey listing the logs of failed steps.
        /// </summary>
        private const string FailedLogsValueName = "FailedLogs";

        /// <summary>
        /// Seconds RemoveDirectoryRecursiveDelayed waits before deleting.
        /// </summary>
        private const int DelayedRemovalSeconds = 30;

        /// <summary>
        /// The PowerShell script, next to the setup program, that starts and stops the trace of a
        /// component while it is configured (see ExecuteLogSetupScript).
        /// </summary>
        private const string LogSetupScriptName = "LogSetup.ps1";

        #region Media and folders

        /// <summary>
        /// The full path of a prerequisite given relative to the installation media, such as
        /// "Support\DotNet48\ndp48-x86-x64-allos-enu.exe". It is looked for under the media
        /// folder of this platform (InstallationEnvironment.CDRoot, for example "D:\x64") and
        /// then under the root of the media layout (its parent, where Support lives).
        /// </summary>
        /// <returns>The path of the existing file, or an empty string when it is not
        /// found.</returns>
        public static string GetPrereqFullPath(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
            {
                return string.Empty;
            }

            List<string> candidates = new List<string>();
            if (Path.IsPathRooted(relativePath))
            {
                candidates.Add(relativePath);
            }

            string cdRoot = InstallationEnvironment.CDRoot;
            if (!string.IsNullOrEmpty(cdRoot))
            {
                candidates.Add(Path.Combine(cdRoot, relativePath));
            }

            string layoutRoot = InstallationEnvironment.LayoutRoot;
            if (!string.IsNullOrEmpty(layoutRoot))
            {
                candidates.Add(Path.Combine(layoutRoot, relativePath));
            }

            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    Log.TraceMsg("Prerequisite {0} found at {1}", relativePath, candidate);
                    return candidate;
                }
            }

            Log.TraceErr("Prerequisite {0} not found; looked at: {1}", relativePath, string.Join(", ", candidates));
            return string.Empty;
        }

        /// <summary>
        /// Copies a folder with all its files and subfolders.
        /// </summary>
        /// <param name="sourceDirectory">The folder to copy.</param>
        /// <param name="destinationDirectory">Where to copy it to; created if needed.</param>
        /// <param name="overwrite">True to replace files that are already there; false makes an
        /// existing file an error.</param>
        /// <exception cref="IOException">A file could not be copied.</exception>
        public static void CopyDirectory(string sourceDirectory, string destinationDirectory, bool overwrite = true)
        {
            Log.TraceMsg("Copying folder {0} to {1}", sourceDirectory, destinationDirectory);
            DirectoryInfo source = new DirectoryInfo(sourceDirectory);
            if (!source.Exists)
            {
                throw new DirectoryNotFoundException(string.Format(CultureInfo.CurrentCulture, Resources.PathNotFound, sourceDirectory));
            }

            Directory.CreateDirectory(destinationDirectory);
            foreach (FileInfo file in source.GetFiles())
            {
                file.CopyTo(Path.Combine(destinationDirectory, file.Name), overwrite);
            }

            foreach (DirectoryInfo subDirectory in source.GetDirectories())
            {
                CopyDirectory(subDirectory.FullName, Path.Combine(destinationDirectory, subDirectory.Name), overwrite);
            }
        }

        /// <summary>
        /// Deletes a folder and everything in it a little later, from a separate hidden command
        /// processor ("cmd.exe /c ping -n 31 localhost &gt; nul &amp; rd /s /q "FOLDER""), so that
        /// files still in use now, such as the running setup program itself or files held by a
        /// child process, are gone once their users have ended. Setup does not wait for it.
        /// </summary>
        public static void RemoveDirectoryRecursiveDelayed(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                return;
            }

            string folder = directory.TrimEnd('\\', '/');
            if (!Directory.Exists(folder))
            {
                Log.TraceMsg("Folder {0} does not exist; nothing to remove.", folder);
                return;
            }

            Log.TraceMsg("Folder {0} will be removed in {1} seconds.", folder, DelayedRemovalSeconds);
            string arguments = string.Format(CultureInfo.InvariantCulture, "/c ping -n {0} localhost > nul & rd /s /q \"{1}\"",
                                             DelayedRemovalSeconds + 1, folder);
            RunProcessAsync("cmd.exe", arguments, true);
        }

        /// <summary>
        /// Copies the setup program, with the files of its folder, to another folder: the reboot
        /// folder it is started from after a restart, or the product's installation folder.
        /// </summary>
        public static void CopyMetaInstallerToFolder(string destinationDirectory)
        {
            string sourceDirectory = Path.GetDirectoryName(Application.ExecutablePath);
            string source = Path.GetFullPath(sourceDirectory).TrimEnd('\\', '/');
            string destination = Path.GetFullPath(destinationDirectory).TrimEnd('\\', '/');

            if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
            {
                Log.TraceMsg("Setup already runs from {0}; nothing to copy.", destination);
                return;
            }

            if (destination.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(string.Format(CultureInfo.CurrentCulture, Resources.CopyError,
                    "the destination is inside the setup folder", source, destination));
            }

            CopyDirectory(source, destination, true);
        }

        /// <summary>
        /// Checks a folder path given by the user.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <param name="mustBeAbsolute">True when the path must be absolute: a drive letter
        /// ("C:\Program Files\Obrotro") or a network path ("\\server\share").</param>
        /// <exception cref="ArgumentException">The path is empty, contains characters Windows
        /// does not allow, is not absolute when it must be, or is too long.</exception>
        public static void ValidatePath(string path, bool mustBeAbsolute)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException(Resources.ValidateInstallLocationName, nameof(path));
            }

            string trimmed = path.Trim();
            const string forbidden = "<>\"|?*";
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                bool driveColon = c == ':' && i == 1 && char.IsLetter(trimmed[0]);
                if (c < ' ' || forbidden.IndexOf(c) >= 0 || (c == ':' && !driveColon))
                {
                    throw new ArgumentException(Resources.ValidateInstallLocationName + " " + trimmed, nameof(path));
                }
            }

            bool driveQualified = trimmed.Length >= 3 && char.IsLetter(trimmed[0]) && trimmed[1] == ':' && (trimmed[2] == '\\' || trimmed[2] == '/');
            bool network = trimmed.StartsWith(@"\\", StringComparison.Ordinal) && trimmed.TrimStart('\\').Contains('\\');
            if (mustBeAbsolute && !driveQualified && !network)
            {
                throw new ArgumentException(Resources.ValidateInstallLocationName + " " + trimmed, nameof(path));
            }

            // Folder paths are limited to 248 characters by the Windows file functions.
            if (trimmed.Length >= 248)
            {
                throw new PathTooLongException(Resources.ValidateInstallLocationName + " " + trimmed);
            }

            if (trimmed.Split('\\', '/').Any(part => part.Length > 0 && (part.EndsWith(" ", StringComparison.Ordinal) || (part.EndsWith(".", StringComparison.Ordinal) && part != "." && part != ".."))))
            {
                throw new ArgumentException(Resources.ValidateInstallLocationName + " " + trimmed, nameof(path));
            }
        }

        /// <summary>
        /// Tells whether a path is a special folder (such as the user profile) or inside it.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <param name="specialDirectory">The special folder; when empty the answer is
        /// false.</param>
        public static bool SpecialDirectoryCheck(string path, string specialDirectory)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(specialDirectory))
            {
                return false;
            }

            string normalizedPath = NormalizeFolder(path);
            string normalizedSpecial = NormalizeFolder(specialDirectory);
            return string.Equals(normalizedPath, normalizedSpecial, StringComparison.OrdinalIgnoreCase) ||
                   normalizedPath.StartsWith(normalizedSpecial + "\\", StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeFolder(string folder)
        {
            return folder.Trim().Replace('/', '\\').TrimEnd('\\');
        }

        /// <summary>
        /// Tells whether a path is on a network share: a network path (\\server\share\...) or a
        /// drive letter that Windows maps to a network share.
        /// </summary>
        public static bool IsOnNetworkShare(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (path.StartsWith(@"\\", StringComparison.Ordinal))
            {
                // \\?\C:\... and \\.\... are local device paths.
                return !path.StartsWith(@"\\?\", StringComparison.Ordinal) && !path.StartsWith(@"\\.\", StringComparison.Ordinal);
            }

            if (path.Length >= 2 && char.IsLetter(path[0]) && path[1] == ':')
            {
                try
                {
                    return new DriveInfo(path.Substring(0, 1)).DriveType == DriveType.Network;
                }
                catch (Exception e)
                {
                    Log.TraceMsg("The drive of {0} could not be examined: {1}", path, e.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Tells whether the setup program was started from a network share.
        /// </summary>
        public static bool IsMetainstallerRunningFromNetwork()
        {
            bool onNetwork = IsOnNetworkShare(Application.ExecutablePath);
            Log.TraceMsg("Setup runs from {0} (network share: {1})", Application.ExecutablePath, onNetwork);
            return onNetwork;
        }

        /// <summary>
        /// The versions of a component installed side by side in version-named folders, such as
        /// the .NET runtimes in "C:\Program Files\dotnet\shared\Microsoft.NETCore.App\8.0.14".
        /// Folders whose names do not start with a version are skipped, and a suffix such as
        /// "-rc.1" is ignored.
        /// </summary>
        /// <param name="componentName">The component, for the log.</param>
        /// <param name="directory">The folder holding the version folders.</param>
        public static IEnumerable<Version> ParseComponentVersionsFromDirectory(string componentName, string directory)
        {
            List<Version> versions = new List<Version>();
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                Log.TraceMsg("{0}: no versions installed ({1} does not exist).", componentName, directory);
                return versions;
            }

            foreach (string folder in Directory.GetDirectories(directory))
            {
                Match match = Regex.Match(Path.GetFileName(folder), @"^\d+(\.\d+){1,3}");
                Version version;
                if (match.Success && Version.TryParse(match.Value, out version))
                {
                    versions.Add(version);
                }
            }

            Log.TraceMsg("{0}: installed versions {1}", componentName, versions.Count == 0 ? "none" : string.Join(", ", versions));
            return versions;
        }

        #endregion

        #region Logs

        /// <summary>
        /// Adds a log file to the FailedLogs list of the setup (the multi-string value under
        /// HKLM\Software\Obrotro\MetaInstall that MetaInstallerApplication.Main also appends the
        /// setup log to), so that whoever looks into a failure finds it. A failure to record it is
        /// only logged.
        /// </summary>
        public static void AppendToFailedLogRegistry(string logFilePath)
        {
            if (string.IsNullOrEmpty(logFilePath))
            {
                return;
            }

            try
            {
                RegistryUtilities.AppendToMultiString(MetaInstallerRegistryKey, FailedLogsValueName, new[] { logFilePath });
            }
            catch (Exception e)
            {
                Log.TraceMsg("Unable to append {0} to the failure logs: {1}", logFilePath, e.Message);
            }
        }

        /// <summary>
        /// Runs the trace set-up script (LogSetup.ps1, next to the setup program) with PowerShell:
        /// each entry of <paramref name="scriptParameters"/> is passed as a named parameter (for
        /// example -fileName and -name to start the trace of a component into an .etl file) and
        /// each entry of <paramref name="switches"/> as a switch (for example -stop). Tracing is
        /// a diagnostic aid: a missing script or a failure is logged and does not stop setup.
        /// </summary>
        public static void ExecuteLogSetupScript(Dictionary<string, string> scriptParameters, List<string> switches)
        {
            string scriptPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), LogSetupScriptName);
            if (!File.Exists(scriptPath))
            {
                Log.TraceMsg("Trace set-up script {0} not found; no trace.", scriptPath);
                return;
            }

            try
            {
                RunPowerShellScript(File.ReadAllLines(scriptPath), scriptParameters ?? new Dictionary<string, string>(), switches ?? new List<string>());
                Log.TraceMsg("Trace set-up script ran with {0} {1}",
                    string.Join(" ", (scriptParameters ?? new Dictionary<string, string>()).Select(p => "-" + p.Key + " \"" + p.Value + "\"")),
                    string.Join(" ", (switches ?? new List<string>()).Select(s => "-" + s)));
            }
            catch (Exception e)
            {
                Log.TraceErr("Trace set-up script failed: {0}", e.Message);
            }
        }

        /// <summary>
        /// Kept apart so that the PowerShell assembly is loaded only when a script is run, inside
        /// the caller's exception handling.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunPowerShellScript(IEnumerable<string> scriptLines, Dictionary<string, string> parameters, IEnumerable<string> switches)
        {
            PowerShellSupport.ExecuteScript(scriptLines, parameters, switches);
        }

        /// <summary>
        /// Writes the last <paramref name="count"/> errors of a VDA setup run, with a summary of
        /// the machine and versions, to the end of the setup log.
        /// </summary>
        public static void LogVdaLastNErrors(int count)
        {
            if (!IsVdaMetaInstaller)
            {
                return;
            }

            try
            {
                Log.TraceMsg("Last {0} errors: {1}", count, Log.GetLastNErrorMessages(count, System.Environment.NewLine));
            }
            catch (Exception e)
            {
                Log.TraceMsg("The last errors could not be collected: {0}", e.Message);
            }
        }

        #endregion
    }
}

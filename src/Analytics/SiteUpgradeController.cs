using System;
using System.Runtime.Serialization;

namespace Obrotro.MetaInstaller.Analytics
{
    /// <summary>
    /// Collects the outcome of the preliminary site tests run before a controller upgrade: site,
    /// controller version, test result ("Pass", "Fail" or "Ignore"), the reason a failure was
    /// ignored or the tests were not run, and the test counts and IDs. The record is kept
    /// locally: UploadSiteUpgradeTelemetry writes it beside the site test report and adds it to
    /// the analytics session record.
    /// </summary>
    public static class SiteUpgradeController
    {
        private const string TelemetryFileName = "PreliminarySiteTestTelemetry.json";
        private const string PassResult = "Pass";

        private static readonly object SyncRoot = new object();
        private static SiteUpgradeRecord current = new SiteUpgradeRecord();

        /// <summary>
        /// Set once EnvTestHelper.ProcessResults has processed the results of the current test
        /// run, so it does not process them twice. Init clears it for a new run.
        /// </summary>
        public static bool IsProcessingDone { get; set; }

        /// <summary>
        /// Starts the record of a new site test run; values from an earlier run are dropped.
        /// </summary>
        public static void Init()
        {
            lock (SyncRoot)
            {
                current = new SiteUpgradeRecord { Start = PkgEvent.FormatTime(DateTime.UtcNow) };
                IsProcessingDone = false;
            }
            Log.TraceMsg("SiteUpgradeController: site test record started.");
        }

        /// <summary>
        /// Marks the end of the site test run. It is called whether the tests succeeded or not.
        /// </summary>
        public static void Finish()
        {
            lock (SyncRoot)
            {
                current.End = PkgEvent.FormatTime(DateTime.UtcNow);
            }
            Log.TraceMsg("SiteUpgradeController: site test run finished.");
        }

        /// <summary>
        /// The reason the site test result was ignored or the tests could not run, e.g.
        /// "IgnoreFlagSet", "ServiceInstanceIssue" or "NoEnvTests"; empty, never null, when none
        /// was set.
        /// </summary>
        public static string GetIgnoreReason()
        {
            lock (SyncRoot)
            {
                return current.IgnoreReason ?? string.Empty;
            }
        }

        /// <summary>
        /// Sets the ignore reason; a later call replaces it.
        /// </summary>
        public static void SetIgnoreReason(string reason)
        {
            lock (SyncRoot)
            {
                current.IgnoreReason = reason;
            }
            Log.TraceMsg("SiteUpgradeController: ignore reason set to '{0}'.", reason);
        }

        /// <summary>
        /// True only when the test result is "Pass"; "Fail", "Ignore" and no result give false.
        /// </summary>
        public static bool IsPass()
        {
            lock (SyncRoot)
            {
                return string.Equals(current.TestResult, PassResult, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Sets the version of the controller being upgraded.
        /// </summary>
        public static void SetControllerVersion(string version)
        {
            lock (SyncRoot)
            {
                current.ControllerVersion = version;
            }
        }

        /// <summary>
        /// Sets the ID of the site the controller belongs to.
        /// </summary>
        public static void SetSiteGuid(string siteGuid)
        {
            lock (SyncRoot)
            {
                current.SiteGuid = siteGuid;
            }
        }

        /// <summary>
        /// Sets the test result: "Pass", "Fail" or "Ignore". A later call replaces it.
        /// </summary>
        public static void SetTestResult(string result)
        {
            lock (SyncRoot)
            {
                current.TestResult = result;
            }
            Log.TraceMsg("SiteUpgradeController: test result set to '{0}'.", result);
        }

        /// <summary>
        /// Sets the test counts. Failures, warnings and not-run count single results, so they
        /// need not add up to the total.
        /// </summary>
        /// <param name="total">The number of tests.</param>
        /// <param name="succeeded">The tests with at least one successful result.</param>
        /// <param name="failed">The failed results.</param>
        /// <param name="warnings">The results with warnings.</param>
        /// <param name="notRun">The results that did not run.</param>
        public static void SetTestResultMetrics(int total, int succeeded, int failed, int warnings, int notRun)
        {
            lock (SyncRoot)
            {
                current.TotalTests = total;
                current.SucceededTests = succeeded;
                current.FailedTests = failed;
                current.WarningTests = warnings;
                current.NotRunTests = notRun;
            }
        }

        /// <summary>
        /// Sets the IDs of the failed, not-run and warning tests, each a comma-separated list, or
        /// null when there are none.
        /// </summary>
        public static void SetTestResults(string failed, string notRun, string warnings)
        {
            lock (SyncRoot)
            {
                current.FailedTestIds = failed;
                current.NotRunTestIds = notRun;
                current.WarningTestIds = warnings;
            }
        }

        /// <summary>
        /// Hands the site test record on: it is stamped with the session and machine GUIDs,
        /// added to the analytics session record and written as JSON to
        /// PreliminarySiteTestTelemetry.json in the setup log folder, beside
        /// PreliminarySiteTestResult.html. No network service is called. A write failure is
        /// thrown to the caller.
        /// </summary>
        public static void UploadSiteUpgradeTelemetry()
        {
            SiteUpgradeRecord snapshot;
            lock (SyncRoot)
            {
                current.SessionGuid = Session.Controller.SessionGuid.ToString("D");
                current.MachineGuid = Session.Controller.MachineGuidText();
                snapshot = current;
            }

            Session.Controller.SetSiteUpgradeRecord(snapshot);
            string path = Session.WriteToLogFolder(TelemetryFileName, JsonSerialiser.ToJson(snapshot));
            Log.TraceMsg("SiteUpgradeController: site test telemetry (result '{0}', ignore reason '{1}') written to '{2}'.",
                snapshot.TestResult, snapshot.IgnoreReason, path);
        }
    }

    /// <summary>
    /// The site test record SiteUpgradeController keeps. Times are round-trip UTC text.
    /// </summary>
    [DataContract(Name = "siteUpgrade", Namespace = "")]
    internal sealed class SiteUpgradeRecord
    {
        [DataMember(Name = "sessionGuid", Order = 0, EmitDefaultValue = false)]
        public string SessionGuid { get; set; }

        [DataMember(Name = "machineGuid", Order = 1, EmitDefaultValue = false)]
        public string MachineGuid { get; set; }

        [DataMember(Name = "siteGuid", Order = 2, EmitDefaultValue = false)]
        public string SiteGuid { get; set; }

        [DataMember(Name = "controllerVersion", Order = 3, EmitDefaultValue = false)]
        public string ControllerVersion { get; set; }

        [DataMember(Name = "start", Order = 4, EmitDefaultValue = false)]
        public string Start { get; set; }

        [DataMember(Name = "end", Order = 5, EmitDefaultValue = false)]
        public string End { get; set; }

        [DataMember(Name = "testResult", Order = 6, EmitDefaultValue = false)]
        public string TestResult { get; set; }

        [DataMember(Name = "ignoreReason", Order = 7, EmitDefaultValue = false)]
        public string IgnoreReason { get; set; }

        [DataMember(Name = "totalTests", Order = 8)]
        public int TotalTests { get; set; }

        [DataMember(Name = "succeededTests", Order = 9)]
        public int SucceededTests { get; set; }

        [DataMember(Name = "failedTests", Order = 10)]
        public int FailedTests { get; set; }

        [DataMember(Name = "warningTests", Order = 11)]
        public int WarningTests { get; set; }

        [DataMember(Name = "notRunTests", Order = 12)]
        public int NotRunTests { get; set; }

        [DataMember(Name = "failedTestIds", Order = 13, EmitDefaultValue = false)]
        public string FailedTestIds { get; set; }

        [DataMember(Name = "notRunTestIds", Order = 14, EmitDefaultValue = false)]
        public string NotRunTestIds { get; set; }

        [DataMember(Name = "warningTestIds", Order = 15, EmitDefaultValue = false)]
        public string WarningTestIds { get; set; }
    }
}

/*
 * Drives the analytics session through start, two package events closed with different exit codes,
 * and close. It then checks each event's outcome and that the closed session's JSON record in the
 * log folder holds both packages and the error text.
 */
using System.IO;
using Obrotro.MetaInstaller.Analytics;
using Xunit;

namespace Obrotro.MetaInstaller.Tests
{
    public class SessionTests
    {
        [Fact]
        public void PackageEventsAreRecordedWithTheirOutcomeAndWrittenWhenTheSessionCloses()
        {
            Session.Controller.StartSession();
            PkgEvent failed = Session.Controller.NewPkgEvent("MSIcom", "instal", "failing.msi");
            PkgEvent rebooting = Session.Controller.NewPkgEvent("MSIcom", "instal", "rebooting.msi");

            Session.Controller.ClosePkgEvent(failed, 1603, "Fatal error during installation.");
            Session.Controller.ClosePkgEvent(rebooting, 3010);
            Session.Controller.Close(InstallResult.Failed);

            Assert.False(failed.Succeeded);
            Assert.True(rebooting.Succeeded);
            // The record's file name carries the session GUID in its hyphenated "D" form, so it is
            // the file for this session only.
            string record = File.ReadAllText(Path.Combine(Log.DefaultLogPath,
                "MetaInstaller Analytics " + Session.Controller.SessionGuid.ToString("D") + ".json"));
            Assert.Contains("failing.msi", record);
            Assert.Contains("rebooting.msi", record);
            Assert.Contains("Fatal error during installation.", record);
        }
    }
}

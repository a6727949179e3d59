/*
 * Holds plain integer counters for the progress of a set of environment tests; nothing here checks
 * that the counts agree with each other.
 */
namespace Obrotro.MetaInstaller
{
    public class EnvTestProgressModel
    {
        public int TestsAvailable { get; set; }
        public int TestsCompleted { get; set; }
        public int TestsNotRun { get; set; }
        public int TestsSucceeded { get; set; }
        public int TestsFailed { get; set; }
        public int TestsWithWarnings { get; set; }
    }
}

/*
 * Carries the state of one install, configure or remove run: the highest reboot level requested,
 * the failure and abort flags, an analytics event, the last error code and the UI to report to.
 * When no UI is set, a shared do-nothing UI absorbs the calls, so callers never need to check UI
 * for null.
 */
using System;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;

namespace Obrotro.MetaInstaller
{
    public class InstallationContext
    {
        /// <summary>
        /// One instance is shared by every context. Properties set on it, such as Error, are
        /// visible to all contexts that fall back to it.
        /// </summary>
        private static DummyUI dummyUI = new DummyUI();

        private sealed class DummyUI : IInstallationUI 
        {
            public IInstallableComponentGroup CurrentComponentGroup { get; set; }
            public IInstallableComponent CurrentComponent { get; set; }
            public GroupAction CurrentComponentGroupAction { get; set; }
            public Exception Error { get; set; }
            public bool Canceled { get; set; }
            public double EstimatedTotalTime { get; set; }
            public double EstimatedElapsedTime { get; set; }

            public void ActionStarted() { }
            public void ActionFailed() { }
            public void AllGroupActionsFinished() { }
            public void AllActionsFinished() { }
            public void ActionFinished() { }
            public void RecordComponentStepsDone(double seconds) { }
        }

        private IInstallationUI installationUI;
        /// <summary>
        /// While true, RecordRebootEvent drops requests instead of raising the level.
        /// </summary>
        private bool suspendRebootEvents;

        public RebootLevel RebootLevel { get; private set; }
        public PkgEvent AnalyticsEvent { get; set; }
        public int LastError { get; set; }

        public InstallationContext()
        {
            RebootLevel = RebootLevel.NoReboot;
            installationUI = dummyUI;
        }

        public bool InstallNonfatalError { get; set; }

        public bool InstallAborted { get; set; }
        
        public bool InstallFailed { get; private set; }
        public bool InstallFailedMedia { get; private set; }

        public IInstallationUI UI
        {
            get { return installationUI; }
            set
            {
                // Null restores the shared do-nothing UI instead of storing null.
                if (value == null)
                {
                    installationUI = dummyUI;
                }
                else
                {
                    installationUI = value;
                }
            }
        }

        /// <summary>
        /// The level only rises. When RebootLevel already holds a higher value, a lower request is
        /// logged and ignored. While events are suspended, requests are ignored whatever their
        /// level.
        /// </summary>
        public void RecordRebootEvent(RebootLevel level, string label)
        {
            if (suspendRebootEvents)
            {
                Log.TraceMsg("Ignoring Reboot event on behalf of '{0}' asking for level {1}, because events are suspended", label, level);
            }
            else if (level > RebootLevel)
            {
                Log.TraceMsg("Reboot level increased on behalf of '{0}' from {1} to {2}", label, RebootLevel, level);
                RebootLevel = level;
            }
            else
            {
                Log.TraceMsg("Ignoring Reboot event on behalf of '{0}', level is already {1} ({2} requested)", label, RebootLevel, level);
            }
        }

        public void RecordInstallFailure(Exception error)
        {
            // A ComponentInstallException is logged in full through ToString, which includes its
            // type and stack. Other exceptions log only their message.
            string errorMessage = (error is ComponentInstallException) ? error.ToString() : error.Message;
            Log.TraceErr("Recording installation failure. {0}", errorMessage);
            this.InstallFailed = true;
            this.UI.Error = error;
        }

        public void RecordInstallFailedMedia(Exception error)
        {
            string errorMessage = (error is ComponentInstallException) ? error.ToString() : error.Message;
            Log.TraceErr("Recording installation failure. {0}", errorMessage);
            this.InstallFailedMedia = true;
            this.UI.Error = error;
        }

        public void RecordInstallNonfatalError(IInstallableComponent component)
        {
            Log.TraceErr("Recording non-fatal installation failure from component '{0}'", component.Name);
            this.InstallNonfatalError = true;
        }

        /// <summary>
        /// Unlike the failure methods, this sets only InstallAborted and leaves InstallFailed
        /// alone.
        /// </summary>
        public void RecordInstallAsAborted(ComponentInstallException error)
        {
            Log.TraceErr("Recording non-fatal installation failure for '{0}'. See {1}", error.Descriptor, error.ComponentFailureArticleLink);
            this.InstallAborted = true;
            this.UI.Error = error;
        }

        /// <summary>
        /// A single flag rather than a counter: one resume re-enables events even after several
        /// suspends.
        /// </summary>
        public void SuspendRebootEvents(String componentName)
        {
            Log.TraceMsg("Asked by '{0}' to suspend reboot events.", componentName);
            suspendRebootEvents = true;
        }

        public void ResumeRebootEvents(String componentName)
        {
            Log.TraceMsg("Asked by '{0}' to resume reboot events.", componentName);
            suspendRebootEvents = false;           
        }
    }
}

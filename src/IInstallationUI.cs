using System;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// This is what InstallationManager reports its progress to while it installs or removes
    /// components. The quiet path uses InstallationContext's no-op UI.
    /// </summary>
    public interface IInstallationUI
    {
        IInstallableComponentGroup CurrentComponentGroup { get; set; }
        IInstallableComponent CurrentComponent { get; set; }
        GroupAction CurrentComponentGroupAction { get; set; }
        double EstimatedTotalTime { get; set; }
        Exception Error { get; set; }
        bool Canceled { get; }

        void ActionStarted();
        void ActionFinished();
        void ActionFailed();
        void AllGroupActionsFinished();
        void AllActionsFinished();
        void RecordComponentStepsDone(double seconds);
    }
}

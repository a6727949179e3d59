/*
 * Base for MSI prerequisite components: before the inherited install runs, it stores on the
 * context a new package analytics event named after the concrete type.
 */
namespace Obrotro.MetaInstaller
{
    public abstract class PrerequisiteMsiComponent : MsiComponent
    {
        protected PrerequisiteMsiComponent(InstallationManager manager) : base(manager)
        {
        }

        public override void Install(InstallationContext context)
        {
            context.AnalyticsEvent = Analytics.Session.Controller.NewPkgEvent("PRQmsiCo", "instal-prmc", GetType().Name);
            base.Install(context);
        }
    }
}

/*
 * Two test components. DummyComponent never reports itself installed and does nothing on install
 * or remove. RebootComponent asks for an immediate reboot on install and writes a registry marker;
 * that marker then makes it report itself installed, so a second install returns early.
 */
using System;
using Obrotro.MetaInstaller.Server.Components;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller.TestComponents.Components;

public class DummyComponent : InstallableComponent
{
    public DummyComponent(InstallationManager manager)
      : base(manager)
    {
    }

    public override string Name => "Dummy component";

    /// <summary>
    /// Both install flags are always false, so the dummy always appears as needing installation.
    /// </summary>
    public override bool AlreadyInstalled => false;

    public override bool AVersionIsInstalled => false;

    public override double InstallCost => 2;

    public override double ConfigureCost => 2;

    public override double UninstallCost => 2;

    protected override void InitializeDependencies()
    {
    }

    /// <summary>
    /// Install and Remove are no-ops, so only the declared costs affect progress.
    /// </summary>
    public override void Install(InstallationContext context)
    {
    }

    public override void Remove(InstallationContext context)
    {
    }
}

public class RebootComponent : InstallableComponent
{
    public RebootComponent(InstallationManager manager)
      : base(manager)
    {
    }

    public override string Name => "Test reboot component";

    public override bool AlreadyInstalled
    {
        get
        {
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Obrotro\\XenDesktopSetup");
                // A missing value unboxes null and throws, and the catch below turns that into
                // false; only a DWORD equal to 1 counts as installed.
                if (key != null && ((int)key.GetValue("Reboot component")) == 1)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            // Reached when the key is absent, the value is not 1, or any registry error occurred.
            return false;
        }
    }

    /// <summary>
    /// Any version counts as installed exactly when the marker is present.
    /// </summary>
    public override bool AVersionIsInstalled => AlreadyInstalled;

    public override double InstallCost => 1;

    public override double ConfigureCost => 0;

    public override double UninstallCost => 1;

    protected override void InitializeDependencies()
    {
    }

    public override void Install(InstallationContext context)
    {
        // Once the marker exists, a repeat install neither records another reboot nor rewrites the
        // value.
        if (AlreadyInstalled)
        {
            return;
        }

        // The reboot request is recorded before the marker is written, so it is logged even if the
        // registry write fails.
        context.RecordRebootEvent(RebootLevel.ImmediateReboot, "Reboot component");

        try
        {
            // CreateSubKey opens the key if it already exists, so this works on first and repeat
            // writes alike.
            RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\Obrotro\\XenDesktopSetup", RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (key != null)
            {
                key.SetValue("Reboot component", 1, RegistryValueKind.DWord);
            }
        }
        catch (Exception)
        {
        }
    }

    public override void Remove(InstallationContext context)
    {
    }
}

using System.Collections.ObjectModel;

namespace Obrotro.MetaInstaller.UI;

/// <summary>
/// Represents a snapshot of the wizard state
/// </summary>
public class WizardState
{
    private readonly Collection<string> _pages;

    private readonly Collection<string> _prereqs;

    /// <summary>
    /// Initializes a new instance of the <see cref="WizardState"/> class.
    /// </summary>
    public WizardState()
    {
        // Both collections are created once and have no setters, so callers fill them in place
        // rather than replacing them.
        _pages = [];
        _prereqs = [];
    }

    /// <summary>
    /// Gets the plugin names of visited pages
    /// </summary>
    public Collection<string> Pages => _pages;

    /// <summary>
    /// Gets the names of installable components
    /// </summary>
    public Collection<string> Prerequisites => _prereqs;
}

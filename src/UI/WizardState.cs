using System.Collections.ObjectModel;
using System.Linq;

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

    /// <summary>
    /// The wizard state kept in the preferences' Metadata, which UserPreferences saves for a
    /// resume after a reboot; a new one is added there when there is none yet.
    /// </summary>
    public static WizardState Of(UserPreferences preferences)
    {
        WizardState state = preferences.Metadata.OfType<WizardState>().FirstOrDefault();
        if (state == null)
        {
            state = new WizardState();
            preferences.Metadata.Add(state);
        }
        return state;
    }

    /// <summary>
    /// Records that a page was shown; each page is listed once, in the order first shown.
    /// </summary>
    public void Visit(string page)
    {
        if (!_pages.Contains(page))
        {
            _pages.Add(page);
        }
    }
}

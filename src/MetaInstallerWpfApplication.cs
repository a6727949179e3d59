/*
 * Hosts the installer's WPF application. On startup it asks the MetaInstallerApplication for a
 * wizard view model and initializes it. If the model has pages, it merges two resource
 * dictionaries and shows the main window bound to that model; otherwise it shuts down with exit
 * code 0. The window's handlers hide the splash screen and delete the autorun lock file. On exit
 * the view model is disposed.
 */
#region Using declarations

using System;

using Obrotro.MetaInstaller.WizardFramework;

#endregion


namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// WPF applicaation class for XD MetaInstaller
    /// </summary>
    public class MetaInstallerWpfApplication : System.Windows.Application
    {
        #region Fields

        private readonly MetaInstallerApplication mainApp;
        private MainWindowViewModel viewModel;

        #endregion Fields

        #region Contructors

        public MetaInstallerWpfApplication(MetaInstallerApplication theApp)
        {
            mainApp = theApp;
        }

        #endregion Contructors

        #region Properties

        /// <summary>
        /// Set only in OnStartup, and only when the wizard has at least one page; otherwise it
        /// stays null.
        /// </summary>
        public static System.Windows.Window MetaInstallerWindow { get; private set; }

        public static System.Windows.Window AutoRunWindow { get; set; }

        #endregion Properties

        

        #region Event handlers overriden

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            viewModel = mainApp.CreateWizardViewModel();
            viewModel.Initialize();
            if (0 < viewModel.Pages.Count)
            {

                var pageResources =
                    new Uri("UI;component/Resources/PageDictionary.xaml", UriKind.Relative);
                var commonPageDictionary =
                    new Uri("CommonControls;Component/ResourceDictionary/BaseResourceDictionary.xaml",
                            UriKind.Relative);

                // Both dictionaries are merged into the application resources before the window is
                // created, so the window can look up their resources.
                Resources.MergedDictionaries.Add((System.Windows.ResourceDictionary)LoadComponent(pageResources));
                Resources.MergedDictionaries.Add((System.Windows.ResourceDictionary)LoadComponent(commonPageDictionary));
                
                MetaInstallerWindow = new MainWindow
                {
                    DataContext = viewModel,
                    Title = MetaInstallerApplication.ApplicationNameWithVersion
                };

                MetaInstallerWindow.Loaded += (o, eventArgs) =>
                {
                    MetaInstallerApplication.HideSplashScreen();
                    MetaInstallerApplication.DeleteAutoRunLockFile();
                };
                // Hides the splash screen again whenever the window becomes visible, not only on
                // its first load; NewValue is the new IsVisible value.
                MetaInstallerWindow.IsVisibleChanged += (sender, args) =>
                {
                    if ((bool)args.NewValue)
                        MetaInstallerApplication.HideSplashScreen();
                };
                MetaInstallerWindow.Show();
            }
            else
            {
                // With no pages there is nothing to show, so the application exits with code 0;
                // base.OnStartup still runs after this.
                Shutdown(0);
            }

            base.OnStartup(e);
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            viewModel.Dispose();
            base.OnExit(e);
        }

        #endregion
    }
}

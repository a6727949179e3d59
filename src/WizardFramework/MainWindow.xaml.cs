using System;
using System.ComponentModel;
using System.Windows;

namespace Obrotro.MetaInstaller.WizardFramework
{
    /// <summary>
    /// The wizard's window; its DataContext is the MainWindowViewModel. It closes when the view
    /// model is finished; its close box asks the view model (RequestClose). Only the path with a window names
    /// this class: under Mono, which has no PresentationFramework, naming it would fail.
    /// </summary>
    public partial class MainWindow : Window
    {
        private bool closing;

        public MainWindow()
        {
            InitializeComponent();
            DataContextChanged += (sender, e) =>
            {
                if (e.OldValue is MainWindowViewModel oldViewModel)
                {
                    oldViewModel.PropertyChanged -= OnViewModelChanged;
                }
                if (e.NewValue is MainWindowViewModel newViewModel)
                {
                    newViewModel.PropertyChanged += OnViewModelChanged;
                }
            };
        }

        /// <summary>
        /// Shows a wizard as a dialog before the WPF application runs (the ARP page): the window
        /// takes the page templates itself, since no application holds them yet.
        /// </summary>
        public static void ShowWizard(MainWindowViewModel viewModel)
        {
            MainWindow window = new MainWindow { DataContext = viewModel, Title = MetaInstallerApplication.ApplicationNameWithVersion };
            window.Resources.MergedDictionaries.Add(
                (ResourceDictionary)Application.LoadComponent(new Uri("UI;component/Resources/PageDictionary.xaml", UriKind.Relative)));
            window.Loaded += (sender, e) => MetaInstallerApplication.HideSplashScreen();
            window.ShowDialog();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            MainWindowViewModel viewModel = DataContext as MainWindowViewModel;
            if (viewModel != null && !viewModel.IsFinished)
            {
                closing = true;
                viewModel.RequestClose();
                closing = false;
                e.Cancel = !viewModel.IsFinished;
            }
            base.OnClosing(e);
        }

        private void OnViewModelChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainWindowViewModel.IsFinished) && !closing)
            {
                Close();
            }
        }
    }
}

/*
 * Builds the main window around its view model, which becomes the DataContext. The constructor
 * appends the view model's shared license, privacy policy and support text runs to the named text
 * blocks.
 */
using System.Windows;
using InstallerUI.Enums;
using InstallerUI.ViewModels;

namespace InstallerUI
{
    public partial class MainWindow : Window
    {
        public MainWindow(MainWindowViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            LicenseText.Inlines.Add(MainWindowViewModel.LicenseSpan);
            PrivacyPolicyText.Inlines.Add(MainWindowViewModel.PrivacyPolicySpan);
            SupportText.Inlines.Add(MainWindowViewModel.SupportSpan);
            // The architecture notice is appended only when the view model's intent is
            // InvalidArch.
            if (viewModel.InstallIntent == InstallIntent.InvalidArch)
            {
                InvalidArchText.Inlines.Add(MainWindowViewModel.InvalidArchSpan);
            }
        }
    }
}

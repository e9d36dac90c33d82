/*
 * Install page code-behind that edits the shared RootViewModel: it records EULA acceptance from a
 * modal Eula window, takes the install directory from a text box or folder dialog, opens a
 * Settings window, and shows the shield icon. Opening the EULA or settings sends a telemetry
 * event.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Brivonix.Install
{
    /// <summary>
    /// Interaction logic for Install.xaml
    /// </summary>
    public partial class Install : Page
    {
        RootViewModel model_;
        /// <summary>
        /// Leaves model_ null and skips the shield icon; the handlers below dereference model_, so
        /// they need the other constructor.
        /// </summary>
        public Install()
        {
            InitializeComponent();
        }
        public Install(RootViewModel model)
        {
            model_ = model;


            InitializeComponent();
            u_shield.Source = Brivonix.Install.Helpers.GetShieldIcon();
        }
        private void ViewEULA(object sender, RoutedEventArgs e)
        {
            Eula eulaWindow = new Eula();
            eulaWindow.Owner = Window.GetWindow(this);
            eulaWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            bool? dialogResult = eulaWindow.ShowDialog();
            InstallerEventViewEula ie = new InstallerEventViewEula(dialogResult);
            ie.Send();
            // A null result leaves EulaAccepted unchanged; the event above is sent with whatever
            // result came back, null included.
            if (dialogResult == true)
            {
                model_.EulaAccepted = true;
                return;
            }
            if (dialogResult == false)
            {
                model_.EulaAccepted = false;
                return;
            }
        }

        private void ValidatePath(object sender, RoutedEventArgs e)
        {
            // Empty text is ignored, so the model keeps its previous directory.
            if (!String.IsNullOrEmpty(u_installLocation.Text))
            {
                model_.InstallDirectory = u_installLocation.Text;
            }
        }

        private void SelectDir(object sender, RoutedEventArgs e)
        {
            FolderSelect.FolderSelectDialog dialog = new FolderSelect.FolderSelectDialog();
            if (!String.IsNullOrEmpty(model_.InstallDirectory))
            {
                dialog.InitialDirectory = model_.InstallDirectory;
            }
            if (dialog.ShowDialog(Window.GetWindow(this)))
            {
                model_.InstallDirectory = dialog.FileName;
            }
        }

        private void OpenSettings(object sender, RoutedEventArgs e)
        {
            Settings settingsWindow = new Settings(model_);
            settingsWindow.Owner = Window.GetWindow(this);
            // The event is sent before the dialog opens, so it is counted whatever the user does
            // in the window.
            InstallerSettingsView se = new InstallerSettingsView();
            se.Send();
            settingsWindow.ShowDialog();
        }
    }
}

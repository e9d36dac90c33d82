/*
 * Modify page code-behind bound to a RootViewModel: it shows the shield icon, lets the user launch
 * the title through WixBA.LaunchDLM after sending a telemetry event, and opens the Settings window
 * after sending a settings-view event.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brivonix.Install
{
    /// <summary>
    /// Interaction logic for Modify.xaml
    /// </summary>
    public partial class Modify : Page
    {
        RootViewModel model_;
        /// <summary>
        /// Leaves model_ null and loads no XAML content; the overload below is the one that builds
        /// the page.
        /// </summary>
        public Modify()
        {
        }

        public Modify(RootViewModel model)
        {
            model_ = model;
            InitializeComponent();
            u_shield.Source = Brivonix.Install.Helpers.GetShieldIcon();
        }

        private void LaunchGame(object sender, RoutedEventArgs e)
        {
            InstallerLaunchTitleEvent ge = new InstallerLaunchTitleEvent();
            ge.Send();
            WixBA.LaunchDLM(false);
        }

        private void OpenSettings(object sender, RoutedEventArgs e)
        {
            Settings settingsWindow = new Settings(model_);
            settingsWindow.Owner = Window.GetWindow(this);
            InstallerSettingsView se = new InstallerSettingsView();
            se.Send();
            settingsWindow.ShowDialog();
        }
    }
}

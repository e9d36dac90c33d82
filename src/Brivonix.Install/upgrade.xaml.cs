/*
 * Upgrade page that fills u_shield with the image returned by Helpers.GetShieldIcon.
 */
using System.Windows.Controls;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Brivonix.Install
{
    public partial class Upgrade : Page
    {
        public Upgrade()
        {
            InitializeComponent();
            u_shield.Source = Helpers.GetShieldIcon();
        }
    }
}

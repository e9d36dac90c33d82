using System.Windows.Controls;

namespace Brivonix.Install
{
    /// <summary>
    /// Shown when a newer version is already installed.
    /// </summary>
    public partial class Newer : Page
    {
        public Newer()
        {
            InitializeComponent();
        }
    }
}

using System.Windows.Controls;

namespace Brivonix.Install
{
    /// <summary>
    /// Shown for /help.
    /// </summary>
    public partial class Help : Page
    {
        public Help()
        {
            InitializeComponent();
        }
    }
}

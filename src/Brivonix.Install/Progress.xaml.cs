using System.Windows.Controls;

namespace Brivonix.Install
{
    /// <summary>
    /// Shown while the engine applies the plan; bound to RootViewModel.
    /// </summary>
    public partial class Progress : Page
    {
        public Progress()
        {
            InitializeComponent();
        }
    }
}

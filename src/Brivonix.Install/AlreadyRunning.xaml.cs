/*
 * Code-behind for a page whose only logic sets the u_error image to the system error icon,
 * converting the Win32 icon handle into a WPF BitmapSource.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Brivonix.Install
{
    /// <summary>
    /// Interaction logic for AlreadyRunning.xaml
    /// </summary>
    public partial class AlreadyRunning : Page
    {
        public AlreadyRunning()
        {
            InitializeComponent();
            u_error.Source = Imaging.CreateBitmapSourceFromHIcon(System.Drawing.SystemIcons.Error.Handle, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        }
    }
}

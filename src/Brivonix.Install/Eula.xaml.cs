/*
 * Modal window that loads EULA.rtf from the payload directory into the u_eula control. It closes
 * with DialogResult true or false depending on which button handler runs, so the caller of
 * ShowDialog learns the choice.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.IO;
namespace Brivonix.Install
{
    /// <summary>
    /// Interaction logic for Eula.xaml
    /// </summary>
    public partial class Eula : Window
    {
        public Eula()
        {
            InitializeComponent();
            string rtfText = File.ReadAllText(Path.Combine(WixBA.PayloadDir, "EULA.rtf"));
            byte[] stringBytes = System.Text.Encoding.UTF8.GetBytes(rtfText);
            using (MemoryStream ms = new MemoryStream(stringBytes))
            {
                ms.Position = 0;
                // Selecting all content first makes the RTF load replace the whole document rather
                // than insert at the caret.
                u_eula.SelectAll();
                u_eula.Selection.Load(ms, System.Windows.DataFormats.Rtf);
            }
        }

        private void AcceptEULA(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void RejectEULA(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}

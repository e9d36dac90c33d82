/*
 * Failure page that reports the outcome by telemetry, then turns the first anchor tag in its error
 * text into a clickable link to the log file. A cancelled run sends only a cancel event; otherwise
 * a failure event carries the original text and the log file is uploaded. When the text has no
 * usable anchor, parsing throws and the plain text is restored.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;

namespace Brivonix.Install
{
    /// <summary>
    /// Interaction logic for Failure.xaml
    /// </summary>
    public partial class Failure : Page
    {
        RootViewModel model_;
        public Failure(RootViewModel model)
        {
            this.model_ = model;
            this.DataContext = model_;
           

            InitializeComponent();
            // Captured before the text is cleared, so both the event and the fallback use the
            // unparsed markup.
            string text = u_errorText.Text;
            if (!model.Cancelled)
            {
                InstallerFailureEvent fe = new InstallerFailureEvent(text);
                fe.Send();
                ServerCalls.SendInstallerLogs(model_.LogFile);
            }
            else
            {
                InstallerUserCancelledEvent ce = new InstallerUserCancelledEvent();
                ce.Send();
            }

            try
            {
                u_errorText.Text = null;
                int index = text.IndexOf("<a", StringComparison.InvariantCultureIgnoreCase);
                // With no "<a" in the text, index is -1, which makes this IndexOf throw and sends
                // control to the catch block.
                int startIndex = text.IndexOf(">",index) + 1;
                int endIndex = text.IndexOf("</a>", startIndex);
                string front = text.Substring(0,index);
                string hyperText = text.Substring(startIndex, (endIndex-startIndex));
                // For "See <a x>log</a> now" this splits into front "See ", link text "log" and
                // back " now".
                string back = text.Substring(endIndex + linkEndTag.Length);
                Hyperlink link = new Hyperlink(new Run(hyperText));
                link.NavigateUri = new Uri(model_.LogFile);
                link.RequestNavigate +=new RequestNavigateEventHandler(OpenLog);
                u_errorText.Inlines.Clear();
                u_errorText.Inlines.Add(new Run(front));
                u_errorText.Inlines.Add(link);
                u_errorText.Inlines.Add(new Run(back));
            }
            catch (Exception)
            {
                u_errorText.Text = text;
            }
        }
        private void OpenLog(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(e.Uri.ToString());
            e.Handled = true;
        }
        private static readonly string linkEndTag = "</a>";
    }
}

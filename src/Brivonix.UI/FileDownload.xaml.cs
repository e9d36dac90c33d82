/*
 * Downloads one remote file, shows its progress in a dialog and hands back where the file was
 * saved. The constructor sets the title from the URI, and Window_Ready passes StartDownload to
 * Tasks.Run. StartDownload builds a Downloader, waits for it to finish, then posts the outcome to
 * the window's Dispatcher. That posted step stores LocalPath, sets DialogResult and closes the
 * window, so callers read LocalPath only after a true result.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Net;
using Brivonix.Web;
using System.Windows;
using System.Windows.Input;

namespace Brivonix.UI
{
    /// <summary>
    /// Interaction logic for FileDownload.xaml
    /// </summary>
    public partial class FileDownload : Window, INotifyPropertyChanged
    {
        private string fileTitle_;
        private Uri remoteFile_;
        private string clientPath_;

        public FileDownload(Uri remoteFile)
        {
            remoteFile_ = remoteFile;
            // The title starts as the unescaped last URI segment, so ".../my%20file.pdf" shows "my
            // file.pdf". It is replaced by the local file name once the download starts.
            FileTitle = Uri.UnescapeDataString(remoteFile.Segments.Last());
            UseLocalCache = true;

            this.DataContext = this;
            InitializeComponent();
        }

        public string FileTitle
        {
            get
            {
                return fileTitle_;
            }

            set
            {
                fileTitle_ = value;

                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("FileTitle"));
            }
        }

        /// <summary>
        /// Stays null unless the download produced a local file.
        /// </summary>
        public string LocalPath { get { return clientPath_; } }

        /// <summary>
        /// Pull from a local cache if we have a file rather than downloading.
        /// Turn this off for servers that create content on the fly..
        /// </summary>
        public bool UseLocalCache { get; set; }

        private void Window_Ready(object sender, RoutedEventArgs e)
        {
            Tasks.Run(new Func<bool>[] { StartDownload }, "Downloader", Localisation.strings.Error, this);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }

        private bool StartDownload()
        {
            var options = DownloaderOptions.Direct | DownloaderOptions.ReportConnectProgress;
            // CheckCache is added only while UseLocalCache is true, which is the default the
            // constructor sets.
            if (UseLocalCache)
                options = options | DownloaderOptions.CheckCache;

            var loader = new Downloader(() => WebRequest.Create(remoteFile_), options);

            loader.SetCacheDir(Path.GetTempPath(), "");

            loader.Progress += (object sender, Utils.DataCountEventArgs e) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A value of 0 marks the first progress event; from then on the window stops
                    // resizing to its content.
                    if (u_progress.Value == 0)
                        SizeToContent = SizeToContent.Manual;
                    // Byte counts add up against the Maximum that DownloadStart sets from the
                    // content length.
                    u_progress.Value += e.ByteCount;
                }));
            };

            loader.DownloadStart += (object sender, DownloadedArgs e) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    u_progress.Maximum = e.ContentLength;
                    FileTitle = Path.GetFileName(e.LocalFile);
                }));
            };

            var result = loader.Run();
            // Waits for the download, so the result below is complete before DialogResult is
            // chosen.
            result.Wait();
            
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A null LocalFile counts as failure, and the dialog returns false.
                if (result.Result.LocalFile != null)
                {
                    clientPath_ = result.Result.LocalFile;
                    DialogResult = true;
                }
                else
                {
                    DialogResult = false;
                }

                this.Close();
            }));

            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (e.LeftButton == MouseButtonState.Pressed && e.ButtonState == MouseButtonState.Pressed)
                this.DragMove();
        }
    }
}

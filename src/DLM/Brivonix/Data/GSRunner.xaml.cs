/*
 * When the window loads, it has the hub process one app on a background task, shows a localised
 * message for any error code, and closes, leaving the code in ResultCode.
 */
using System;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows;
using Brivonix.Service;
using Brivonix.UI.Localisation;

namespace Brivonix.Data
{
    /// <summary>
    /// Has the hub process one app, then closes; ResultCode is the program's return value.
    /// </summary>
    public partial class GSRunner : Window
    {
        private readonly string appId_;
        private bool staging_;

        public GSRunner(string appId, string[] args)
        {
            appId_ = appId;
            InitializeComponent();
            Title = strings.GSRunnerTitle;
        }

        public int ResultCode { get; private set; }

        /// <summary>
        /// Marks the app as a staging (non-release) install before the hub processes it.
        /// </summary>
        public void SetStaging()
        {
            staging_ = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The continuation runs on the UI thread through the captured synchronisation context,
            // because it shows a message box and closes the window.
            Task.Run(() => Run()).ContinueWith(t =>
            {
                ResultCode = (int)t.Result;
                // The message for MissingArguments takes the name of the missing argument as its
                // format argument.
                if (t.Result == ErrorCode.MissingArguments)
                    ShowError(t.Result, "appId");
                else if (t.Result != 0)
                    ShowError(t.Result);
                Close();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private ErrorCode Run()
        {
            if (string.IsNullOrEmpty(appId_))
                return ErrorCode.MissingArguments;
            // SetStaging takes effect only if called before the window loads, because Run reads
            // staging_ on its task.
            if (staging_)
                Delivery.Utils.ReportAppInstall(appId_, false);
            try
            {
                Connector.ProcessAppAsync(appId_);
            }
            catch (Exception ex) when (ex is CommunicationException || ex is TimeoutException)
            {
                // Only communication and timeout failures become NetworkError.
                Utils.Log.Add(ex);
                return ErrorCode.NetworkError;
            }
            return 0;
        }

        private void ShowError(ErrorCode code, params object[] args)
        {
            // The message comes from the LocalizationAttribute on the ErrorCode member of the same
            // name, and its key is looked up in the strings resources.
            var key = (Utils.LocalizationAttribute)Attribute.GetCustomAttribute(
                typeof(ErrorCode).GetField(code.ToString()), typeof(Utils.LocalizationAttribute));
            MessageBox.Show(this, string.Format(strings.ResourceManager.GetString(key.ResourceKey), args), Title);
        }
    }
}

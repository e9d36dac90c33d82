/*
 * Hosts the installer window. It binds to the view model, gives the model its native window
 * handle, and swaps the page in u_content whenever the model's State changes. A banner image is
 * fetched asynchronously from an ordered list of locations, moving on to the next one whenever a
 * download or decode fails. Closing depends on the model's cancel logic. Once closed, the window
 * sends a closed event and stops its dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Brivonix.Install
{
    public partial class RootView : Window
    {
        private RootViewModel model_;

        public RootView(RootViewModel viewModel)
        {
            model_ = viewModel;
            // The DataContext is set before InitializeComponent so the XAML bindings see the model
            // as soon as they are created.
            this.DataContext = model_;
            InitializeComponent();

            model_.PropertyChanged += this.ModelPropertyChanged;
            // EnsureHandle creates the Win32 handle before the window is shown, so the model has
            // it from the start.
            model_.ViewWindowHandle = new WindowInteropHelper(this).EnsureHandle();

            // Shows the page for the state the model already holds, because no PropertyChanged
            // event will report that state.
            InstallStateChanged();
            PickBannerImage();
        }

        private void PickBannerImage()
        {
            // Locations go from most to least specific: the branding banner (only when
            // BrandingName is set), then the game banner, then banner.png in the payload
            // directory.
            List<Uri> locations = new List<Uri>();

            Uri config = new Uri("http://cdn.example/datadelivery/config/");

            if (!String.IsNullOrEmpty(model_.Model.BrandingName))
            {
                // Because config ends in a slash, relative paths are appended under it. For
                // example, "ui/X/banner.png" resolves to ".../config/ui/X/banner.png" rather than
                // replacing the last segment.
                Uri brandingBanner = new Uri(config, "ui-branding/" + model_.Model.BrandingName + "/" +
                    model_.Model.GameShortName + "/banner.png");
                locations.Add(brandingBanner);
            }

            Uri gameBanner = new Uri(config, "ui/" + model_.Model.GameShortName + "/banner.png");
            locations.Add(gameBanner);

            // This is a file URI, so WebRequest.Create gives a file request and the same download
            // path serves the local copy.
            Uri payloadBanner = new Uri(System.IO.Path.Combine(WixBA.PayloadDir, "banner.png"));
            locations.Add(payloadBanner);

            List<Uri>.Enumerator locIter = locations.GetEnumerator();
            // The list always holds at least the game and payload entries, so this first MoveNext
            // lands on a real location.
            locIter.MoveNext();
            TryBitmap(locIter);
        }

        /// <summary>
        /// List&lt;Uri&gt;.Enumerator is a struct, so each call holds its own copy. The callbacks
        /// advance the captured copy and pass it to the next call. When MoveNext returns false, the
        /// attempts stop and the banner is left as it was.
        /// </summary>
        private void TryBitmap(List<Uri>.Enumerator locIter)
        {
            WebRequest req = WebRequest.Create(locIter.Current);
            // The callback runs off the UI thread, so any change to u_banner must go through the
            // Dispatcher.
            IAsyncResult result = req.BeginGetResponse(new AsyncCallback(delegate(IAsyncResult aRes)
            {
                try
                {
                    using (WebResponse resp = req.EndGetResponse(aRes))
                    {
                        Stream buff = null;
                        using (Stream str = resp.GetResponseStream())
                        {
                            //Save to a MemoryStream because download streams aren't seekable
                            //for some reason
                            buff = new MemoryStream(resp.ContentLength > 0 ? (int)resp.ContentLength : 0);
                            str.CopyTo(buff);
                        }

                        // Rewinds the buffer after the copy so the decoder reads from the first
                        // byte.
                        buff.Position = 0;

                        //Update UI
                        Dispatcher.BeginInvoke(
                            new Action(delegate()
                            {
                                // Runs on the UI thread because u_banner belongs to the window;
                                // the decoder reads the MemoryStream filled on the worker thread.
                                // Content that is no image moves on to the next location.
                                try
                                {
                                    BitmapDecoder decoder = BitmapDecoder.Create(buff,
                                        BitmapCreateOptions.None, BitmapCacheOption.Default);
                                    u_banner.Source = decoder.Frames[0];
                                }
                                catch (Exception)
                                {
                                    if (locIter.MoveNext())
                                    {
                                        TryBitmap(locIter);
                                    }
                                }
                            }));
                    }
                }
                catch (Exception)
                {
                    //On any error, try the next location
                    if (locIter.MoveNext())
                    {
                        TryBitmap(locIter);
                    }
                }
            }), null);
        }

        /// <summary>
        /// Closing goes ahead only when the model agrees to cancel the install; otherwise the
        /// window stays open. Agreeing during an apply cancels it, as CancelCommand does, and the
        /// window stays until the engine has rolled back.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!model_.MaybeCancel())
                e.Cancel = true;
            else if (model_.CancelEnabled)
                e.Cancel = model_.Cancelled = true;
            else
                e.Cancel = false;
        }

        protected override void OnClosed(EventArgs e)
        {
            // The closed event and base handling run first; the pump shutdown at the end stops
            // this thread's message processing.
            InstallerEventClosed closedEvent = new InstallerEventClosed();
            closedEvent.Send();
            base.OnClosed(e);
            Dispatcher.InvokeShutdown();	// shutdown message pump
        }

        /// <summary>
        /// If the install state changes, we need to update which UI page is being shown.
        /// </summary>
        private void ModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The model may raise PropertyChanged on another thread, so the page switch is queued
            // on the window's dispatcher. Properties other than State are ignored.
            if (e.PropertyName == "State")
            {
                Dispatcher.BeginInvoke(new Action(delegate()
                    {
                        InstallStateChanged();
                    }));
            }
        }

        private void InstallStateChanged()
        {
            // Initializing leaves newPage null, and so does any value not listed, which clears
            // u_content.
            Page newPage = null;
            switch (model_.State)
            {
                case InstallationState.Applied:
                    newPage = new Success();
                    break;
                case InstallationState.Applying:
                    newPage = new Progress();
                    break;
                case InstallationState.DetectedAbsent:
                    // Install, Modify and Failure receive the model in their constructors; the
                    // other pages reach it only through DataContext.
                    newPage = new Install(model_);
                    break;
                case InstallationState.DetectedNewer:
                    newPage = new Newer();
                    break;
                case InstallationState.DetectedPresent:
                    newPage = new Modify(model_);
                    break;
                case InstallationState.DetectedUpgrade:
                    newPage = new Upgrade();
                    break;
                case InstallationState.Failed:
                    newPage = new Failure(model_);
                    break;
                case InstallationState.AnotherRunning:
                    newPage = new AlreadyRunning();
                    break;
                case InstallationState.Initializing:
                    break;
            }

            if (null != newPage)
            {
                WixBA.Log(LogLevel.Standard, "Showing UI Page - " + newPage.GetType().ToString());
                // Each page shares the window's DataContext, which is the view model, so its
                // bindings target the same object.
                newPage.DataContext = this.DataContext;
            }

            u_content.Content = newPage;
        }

        public void ShowHelp()
        {
            // Queued through the dispatcher so it can be called from any thread. The help page
            // stays until the next State change replaces it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Page helpPage = new Help();
                helpPage.DataContext = this.DataContext;
                u_content.Content = helpPage;
            }));
        }
    }
}

using System;
using System.Threading;
using System.Windows;
using Brivonix.Utils;

namespace Brivonix.UI
{
    public static class Tasks
    {
        /// <summary>
        /// Runs the steps in order on a background thread named after the title, stopping at the
        /// first that returns false. An exception is logged and shown over the owner, with the
        /// title as caption and errorText leading the message; on any failure the owner is closed.
        /// </summary>
        public static void Run(Func<bool>[] steps, string title, string errorText, Window owner)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    foreach (var step in steps)
                        if (!step())
                        {
                            owner.Dispatcher.BeginInvoke(new Action(() => owner.Close()));
                            return;
                        }
                }
                catch (Exception ex)
                {
                    Log.Add(ex);
                    owner.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show(owner,
                            errorText + ": " + ex.GetBaseException().Message,
                            title,
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        owner.Close();
                    }));
                }
            });
            thread.Name = title;
            thread.IsBackground = true;
            thread.Start();
        }
    }
}

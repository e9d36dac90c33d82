/*
 * Launches a runner from the command-line arguments, shows it as the main window, and uses its
 * result code as the exit code.
 */
using Brivonix.Data;
using Brivonix.Demo;

namespace DLM
{
    public partial class App : System.Windows.Application
    {
        Brivonix.Data.GSRunner runner_ = null;
        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);
			const string appId = "YOUR_APP_ID";
			runner_ = Brivonix.Demo.GSRunner.Launch(appId, e.Args);

			// Assigning the runner directly works because it is itself a window.
			MainWindow = runner_;
			MainWindow.Show();
        }
		
		protected override void OnExit(System.Windows.ExitEventArgs e)
		{
			e.ApplicationExitCode = runner_.ResultCode;
			base.OnExit(e);
		}
    }
}

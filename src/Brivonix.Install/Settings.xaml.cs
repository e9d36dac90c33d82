/*
 * Shows a settings dialog where the user picks an install directory and turns torrents on or off,
 * backed by a model that loads both values from per-user registry entries. Building the model
 * writes the chosen path into the shared root model at once, so the window must call Save on OK,
 * or Cancel on any other close, to keep or restore that value. Save stores both settings, passes
 * the directory on and sends an analytics event.
 */
using System.Windows;
using System.Windows.Controls;
using FolderSelect;

namespace Brivonix.Install
{
	public partial class Settings : Window
	{
		private SettingsModel settings_;
		private RootViewModel model_;

		public Settings(RootViewModel model)
		{
			model_ = model;
			settings_ = new SettingsModel(model);
			DataContext = settings_;
			InitializeComponent();
		}

		private void SelectDir(object sender, RoutedEventArgs e)
		{
			FolderSelectDialog dlg = new FolderSelectDialog();
			if (!string.IsNullOrEmpty(settings_.InstallDirectory))
			{
				dlg.InitialDirectory = settings_.InstallDirectory;
			}
			if (dlg.ShowDialog(GetWindow(this)))
			{
				settings_.InstallDirectory = dlg.FileName;
			}
		}

		private void OkClicked(object sender, RoutedEventArgs e)
		{
			settings_.Save();
			this.DialogResult = true;
			Close();
		}

		private void CloseClicked(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void Window_Closed(object sender, System.EventArgs e)
		{
			// DialogResult is true only after OkClicked, so closing through the close button or
			// title bar restores the original directory.
			if (DialogResult != true)
			{
				settings_.Cancel();
			}
		}
	}

	internal class SettingsModel : PropertyNotifyBase
	{
		private string installDir_;

		public string InstallDirectory
		{
			get { return installDir_; }
			set
			{
				installDir_ = value;
				OnPropertyChanged("InstallDirectory");
			}
		}

		private bool torrent_;

		public bool EnableTorrents
		{
			get { return torrent_; }
			set
			{
				torrent_ = value;
				OnPropertyChanged("EnableTorrents");
			}
		}

		private string PathRegistryName
		{
			// The registry value name depends on OnlyX64, so x64-only and x86 bundles remember
			// separate paths.
			get { return viewModel_.OnlyX64 ? "DefaultPath_x64" : "DefaultPath_x86"; }
		}

		private RootViewModel viewModel_;
		private string originalInstallDirectory_;

		public SettingsModel(RootViewModel viewModel)
		{
			viewModel_ = viewModel;
			originalInstallDirectory_ = viewModel_.Model.InstallDirectory;

			// A missing or empty saved path falls back to the model's current directory and stores
			// it; otherwise the saved path overrides the model.
			string path = Delivery.Utils.GetRegistryValue<string>("", PathRegistryName, Delivery.Utils.RegistryOptions.UserOnly);
			if (string.IsNullOrEmpty(path))
			{
				path = viewModel_.Model.InstallDirectory;
				Delivery.Utils.SetRegistryValue("", PathRegistryName, Delivery.Utils.RegistryOptions.UserOnly, path);
			}
			else
			{
				viewModel_.Model.InstallDirectory = path;
			}
			InstallDirectory = path;

			var savedEnableTorrents = Delivery.Utils.GetRegistryValue<bool?>("", "Torrent", Delivery.Utils.RegistryOptions.UserOnly);
			if (savedEnableTorrents != null)
			{
				EnableTorrents = savedEnableTorrents.Value;
			}
			else
			{
				// Torrents default to on when no value was saved.
				EnableTorrents = true;
			}
		}

		internal void Cancel()
		{
			viewModel_.Model.InstallDirectory = originalInstallDirectory_;
		}

		public void Save()
		{
			Delivery.Utils.SetRegistryValue("", PathRegistryName, Delivery.Utils.RegistryOptions.UserOnly, InstallDirectory);
			Delivery.Utils.SetRegistryValue("", "Torrent", Delivery.Utils.RegistryOptions.UserOnly, EnableTorrents);

			viewModel_.Model.InstallDirectory = InstallDirectory;
			// Copying from the model after the assignment leaves both holding the same directory.
			viewModel_.InstallDirectory = viewModel_.Model.InstallDirectory;

			// Send analytics data
			InstallerSettingsChange settings = new Brivonix.Install.InstallerSettingsChange(EnableTorrents);
			settings.Send();
		}
	}
}

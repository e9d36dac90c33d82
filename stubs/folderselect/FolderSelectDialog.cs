// Stand-in for the outside "FolderSelectDialog" (namespace FolderSelect) that the installer's
// Install page and Settings window use to pick a folder. Its source is not in the repository; this
// small replacement, written from those callers, picks the folder with WinForms' FolderBrowserDialog.
using System;
using System.Windows.Forms;

namespace FolderSelect
{
	public class FolderSelectDialog
	{
		public string InitialDirectory { get; set; }

		/// <summary>
		/// The folder chosen.
		/// </summary>
		public string FileName { get; private set; }

		/// <summary>
		/// Shows the picker over the owner; true when a folder was chosen.
		/// </summary>
		public bool ShowDialog(System.Windows.Window owner)
		{
			using (FolderBrowserDialog dlg = new FolderBrowserDialog())
			{
				dlg.SelectedPath = InitialDirectory;
				DialogResult result = owner == null ? dlg.ShowDialog() : dlg.ShowDialog(new Owner(new System.Windows.Interop.WindowInteropHelper(owner).Handle));
				if (result != DialogResult.OK)
				{
					return false;
				}
				FileName = dlg.SelectedPath;
				return true;
			}
		}

		private class Owner : IWin32Window
		{
			public Owner(IntPtr handle)
			{
				Handle = handle;
			}

			public IntPtr Handle { get; private set; }
		}
	}
}

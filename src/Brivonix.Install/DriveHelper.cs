using System;
using System.IO;

namespace Brivonix.Install
{
	/// <summary>
	/// The drive of an install folder as typed by the user. A path that names no ready drive reads
	/// as not ready, with no free space; nothing throws.
	/// </summary>
	public class DriveHelper
	{
		public bool IsReady { get; private set; }
		public long AvailableFreeSpace { get; private set; }
		public bool IsWriteable { get; private set; }

		public DriveHelper(string path)
		{
			try
			{
				DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
				IsReady = drive.IsReady;
				if (IsReady)
				{
					AvailableFreeSpace = drive.AvailableFreeSpace;
					IsWriteable = drive.DriveType != DriveType.CDRom;
				}
			}
			catch (Exception)
			{
			}
		}
	}
}

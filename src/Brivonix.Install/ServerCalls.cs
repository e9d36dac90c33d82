using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Brivonix.Install
{
	/// <summary>
	/// What a first install reports to the server: its gtid and the exe's tangler data.
	/// </summary>
	public class InstallData
	{
		public string GTID { get; set; }
		public Dictionary<string, string> TanglerData { get; set; }
	}

	/// <summary>
	/// The installer's calls to its server. The server's base address (ending in '/') comes from
	/// the BRIVONIX_INSTALL_SERVER environment variable; without it nothing is sent. No call
	/// throws, since no caller catches.
	/// </summary>
	public static class ServerCalls
	{
		public const string ServerSetting = "BRIVONIX_INSTALL_SERVER";

		private static Model model_;

		/// <summary>
		/// Keeps the model; its values are read when a call is made, since the gtid is chosen later.
		/// </summary>
		public static void Init(Model model)
		{
			model_ = model;
		}

		/// <summary>
		/// Posts the gtid and the tangler data as a form. Returns the server's response, an HTTP
		/// error status included, or null when there is none.
		/// </summary>
		public static WebResponse SendInstallerData(InstallData data)
		{
			Dictionary<string, string> form = data.TanglerData == null ? new Dictionary<string, string>() : new Dictionary<string, string>(data.TanglerData);
			form["gtid"] = data.GTID;
			return PostForm("installer/data", form);
		}

		public static void SendUninstallMessage(string gtid)
		{
			Dictionary<string, string> form = new Dictionary<string, string>();
			form["gtid"] = gtid;
			using (PostForm("installer/uninstall", form))
			{
			}
		}

		/// <summary>
		/// Uploads the Burn log after a package failed with 0x80070643; in the background, since it
		/// runs on the engine's thread.
		/// </summary>
		public static void SendRuntimeLogs(string logFile)
		{
			SendLog("installer/logs/runtime", logFile);
		}

		/// <summary>
		/// Uploads the Burn log when the failure page shows; in the background, off the UI thread.
		/// </summary>
		public static void SendInstallerLogs(string logFile)
		{
			SendLog("installer/logs/failure", logFile);
		}

		private static void SendLog(string path, string logFile)
		{
			string query = "?gtid=" + Uri.EscapeDataString(model_ == null ? "" : model_.GTID);
			Task.Run(() =>
			{
				try
				{
					// Burn still has the log open.
					using (FileStream fs = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
					using (MemoryStream ms = new MemoryStream())
					{
						fs.CopyTo(ms);
						using (Post(path + query, "text/plain", ms.ToArray()))
						{
						}
					}
				}
				catch (Exception)
				{
				}
			});
		}

		private static WebResponse PostForm(string path, Dictionary<string, string> form)
		{
			if (model_ != null)
			{
				form["game_short_name"] = model_.GameShortName;
			}
			string body = string.Join("&", form.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? "")));
			return Post(path, "application/x-www-form-urlencoded", Encoding.UTF8.GetBytes(body));
		}

		private static WebResponse Post(string path, string contentType, byte[] body)
		{
			try
			{
				string server = Environment.GetEnvironmentVariable(ServerSetting);
				if (string.IsNullOrEmpty(server))
				{
					return null;
				}
				HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(server), path));
				req.Method = "POST";
				req.ContentType = contentType;
				req.ContentLength = body.Length;
				using (Stream s = req.GetRequestStream())
				{
					s.Write(body, 0, body.Length);
				}
				return req.GetResponse();
			}
			catch (WebException ex)
			{
				return ex.Response;
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}

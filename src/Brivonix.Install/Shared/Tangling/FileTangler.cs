using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Shared.Tangling
{
	public class TanglerException : Exception
	{
		public TanglerException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// Reads the key/value data "tangled" onto the end of the bundle exe. The file ends with the
	/// data (UTF-8 "key=value" lines, split by '\n'), then the data's byte length (Int32,
	/// little-endian), then the 8 ASCII bytes "TANGLED!".
	/// </summary>
	public static class FileTangler
	{
		private static readonly byte[] Marker = Encoding.ASCII.GetBytes("TANGLED!");

		/// <summary>
		/// Returns null when the stream does not end with the marker; throws TanglerException when
		/// the data behind the marker is malformed.
		/// </summary>
		public static Dictionary<string, string> Untangle(Stream stream)
		{
			int tail = 4 + Marker.Length;
			if (stream.Length < tail)
			{
				return null;
			}
			stream.Seek(-tail, SeekOrigin.End);
			BinaryReader reader = new BinaryReader(stream);
			int length = reader.ReadInt32();
			if (!reader.ReadBytes(Marker.Length).SequenceEqual(Marker))
			{
				return null;
			}
			if (length < 0 || length > stream.Length - tail)
			{
				throw new TanglerException("Bad data length " + length);
			}
			stream.Seek(-tail - length, SeekOrigin.End);
			Dictionary<string, string> data = new Dictionary<string, string>();
			foreach (string line in Encoding.UTF8.GetString(reader.ReadBytes(length)).Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int eq = line.IndexOf('=');
				if (eq < 1)
				{
					throw new TanglerException("Bad entry '" + line + "'");
				}
				data[line.Substring(0, eq)] = line.Substring(eq + 1);
			}
			return data;
		}
	}
}

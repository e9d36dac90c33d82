using System;
using System.Runtime.InteropServices;

namespace Brivonix.Audio
{
	/// <summary>
	/// The native half of AudioInfo: the 32-byte block holds the channel count (an int at offset
	/// 0, read by Channels), the sample rate, the bits per sample and the duration.
	/// </summary>
	public partial class AudioInfo
	{
		[StructLayout(LayoutKind.Sequential)]
		struct Block
		{
			public int channels, sampleRate, bitsPerSample;
			public float duration;
		}

		public unsafe int SampleRate { get { return ((Block*)info_)->sampleRate; } }
		public unsafe int BitsPerSample { get { return ((Block*)info_)->bitsPerSample; } }
		public unsafe float Duration { get { return ((Block*)info_)->duration; } }

		/// <summary>
		/// Probes an audio file image of any format libsndfile reads; null if it reads none.
		/// Compressed subtypes count as 16 bits, the width they decode to.
		/// </summary>
		public static unsafe AudioInfo Create(byte[] fileData)
		{
			Entry.SF_INFO sfInfo;
			if (Entry.ReadFrames(fileData, out sfInfo) == null || sfInfo.samplerate == 0)
				return null;
			var bits = new[] { 16, 8, 16, 24, 32, 8, 32, 64 };
			int subtype = sfInfo.format & 0xFFFF;
			var block = (Block*)Marshal.AllocHGlobal(sizeof(global::AudioInfo));
			*block = new Block
			{
				channels = sfInfo.channels, sampleRate = sfInfo.samplerate,
				bitsPerSample = subtype < bits.Length ? bits[subtype] : 16,
				duration = (float)sfInfo.frames / sfInfo.samplerate,
			};
			return new AudioInfo { info_ = (global::AudioInfo*)block };
		}
	}
}

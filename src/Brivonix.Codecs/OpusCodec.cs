/*
 * Encodes audio into the OPUS container built by OpusObject and rebuilds RIFF audio from it.
 * Compress hands the whole source file to OpusObject.Create at TargetBitrate. Decompress rebuilds
 * a WAV from the decoded PCM and stored chunks, converts it through Entry.SndLibConvert to the
 * format named by CompressExtension, and merges stored chunks back in. Subclasses only change
 * CompressExtension and Priority. TargetBitrate is static, so all instances share the value from
 * the latest ApplicationType assignment.
 */
using System;
using System.IO;

using Brivonix.Data;
using Brivonix.Audio;
using System.Collections.Generic;
using System.Linq;

using Brivonix.Utils;

namespace Brivonix.Codecs
{
	public class OpusCodec : ICodec
	{
		public enum SNDFORMATS
		{
			NONE,
			PCM_8_BIT,	/* Unsigned 8 bit PCM. */
			PCM_16_BIT,	/* Signed 16 bit PCM. */
			IMAADPCM,	/* IMA ADPCM. */
			MSADPCM,    /* Compressed adaptive delta pulse code modulation. */
			ULAW,       /* U-Law */
			VORBIS,		/* Vorbis compression */
			GSM_610,	/* GSM 6.10 */
		}

		public enum SndType
		{
			Audio = 0,
			Voice = 1,
		}

		public SndType ApplicationType
		{
			set
			{
				// Maps the use case to the application string passed to the encoder and to a
				// target bitrate in bits per second.
				switch (value)
				{
				case SndType.Audio:
					audioType_ = "audio";
					TargetBitrate = 60000;
					break;

				case SndType.Voice:
					audioType_ = "voip";
					TargetBitrate = 30000;
					break;
				}
			}
		}


		public static int TargetBitrate { get; private set; }
		/// <summary>
		/// When false, OpusObject.Create resamples only rates above the highest supported rate.
		/// </summary>
		public static bool EnableResampling { get; private set; }

		/// <summary>
		/// Keyed by WAV format tag. Create rejects sources whose tag is absent, and Decompress
		/// passes the value to Entry.SndLibConvert as the conversion target name.
		/// </summary>
		public static readonly Dictionary<int, string> SupportedRiffTypes = new Dictionary<int, string>
		{
			{ 1, "16 bit PCM" },
			{ 2, "Microsoft ADPCM" },
			{ 7, "U-Law" },
			{ 49, "GSM 6.10" },
			{ 17, "IMA ADPCM" },
		};

		/// <summary>
		/// Kept in ascending order: Create treats Last() as the upper limit, and the nearest-rate
		/// lookup ranks these entries.
		/// </summary>
		public static readonly int[] SupportedSampleRates = { 8000, 12000, 16000, 24000, 48000 };


		private string audioType_;


		public OpusCodec()
		{			
			CompressExtension = ".wav";
			DecompressExtension = ".opus";
			Priority = 90;

			ApplicationType = SndType.Audio;
		}

		public override void Analyse(Brivonix.Data.FileDescription desc)
		{
			using (var src = new System.IO.FileStream(desc.FullPath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
			{
				var buffer = new byte[src.Length];
                src.Read(buffer, 0, buffer.Length);

				var name = Path.GetExtension(desc.Name);
				var fileSize = buffer.Length;

				var waveData = WavData.Create(buffer);
				if (waveData != null)
				{
					// The estimate is bitrate times seconds, converted to bytes; for example,
					// 60000 bps for 10 s gives 75000.
					desc.CompressedSize = (int)((TargetBitrate * waveData.Duration) / 8);
				}
				else
				{
					var audioInfo = AudioInfo.Create(buffer);

					desc.CompressedSize = (int)((TargetBitrate * audioInfo.Duration) / 8);
				}
			}

			base.Analyse(desc);
		}


		static object singleAccess_ = new object();

		public override string Compress(string srcFile, string outputFilename, string qualityDir)
		{
			// Any exception from reading, encoding or saving is logged and turned into a null
			// result.
			try
			{
				string ext = this.DecompressExtension;

				using (var file = new FileStream(srcFile, FileMode.Open, FileAccess.Read))
				{
					if (file.Length < 1024)
					{
						Log.Add("FAILED : Ignoring sample. Size " + file.Length);
						return null;
					}
					var audioData = new byte[file.Length];
                    file.Read(audioData, 0, audioData.Length);

					var opusObject = OpusObject.Create(audioData, TargetBitrate, audioType_);
					if (opusObject == null)
					{
						Log.Add("FAILED : Compressing to OPUS");
						return null;
					}

					using (var outFile = new FileStream(outputFilename, FileMode.Create))
					{
						opusObject.Save(outFile);
					}
				}

				return outputFilename;
			}

			catch (Exception e)
			{
				Log.Add("FAILED " + e.Message + "(OpusCodec.Compress)");
			}

			return null;
		}

		public override string Decompress(string srcFile, string outputFilename)
		{
			using (var file = new FileStream(srcFile, FileMode.Open, FileAccess.Read))
			{
				var audioData = new byte[file.Length];
				file.Read(audioData, 0, audioData.Length);

				// A .raw target takes the decoded PCM bytes directly instead of a rebuilt RIFF
				// file.
				var isRawAudio = (CompressExtension == ".raw");

				var opusObj = OpusObject.Load(audioData);

				// wraps Ogg or Opus audio data in a RIFF(WAV) packagaing

				var riffData = (!isRawAudio) ? BuildRiff(opusObj) : opusObj.RawData;

				// The format name is the extension without its dot, so .flac becomes flac; the
				// ADPCM and U-Law cases below override it with wav.
				var formatType = CompressExtension.TrimStart('.');
				string additonalCompression = null; // decode riff as a different format

				if (CompressExtension.Contains("imaadpcm"))
				{
					formatType = "wav";
					additonalCompression = "IMA ADPCM";
				}
				else if (CompressExtension.Contains("mlaw"))
				{
					formatType = "wav";
					additonalCompression = "U-Law";
				}
				else if (CompressExtension.Contains("flac"))
				{
					additonalCompression = "16 bit PCM";
				}
				else if (opusObj.SourceAudioFormat > 1)
				{
					// Otherwise the source's own WAV encoding is restored; for example, a
					// Microsoft ADPCM source (tag 2) is converted back to Microsoft ADPCM, while a
					// 16-bit PCM source (tag 1) needs no conversion.
					additonalCompression = SupportedRiffTypes[opusObj.SourceAudioFormat];
				}


				if (additonalCompression != null)
				{
					// The output buffer is sized to the input RIFF, then trimmed to the byte count
					// the converter reports.
					var rawData = new byte[riffData.Length];
					var writtenSize = Entry.SndLibConvert(riffData, rawData, additonalCompression, formatType);

					Array.Resize(ref rawData, writtenSize);

					riffData = rawData;


					// The encoding process will strip some originl audio chunks. this works fine when they are in unspported WAV audio file as we strip those out in the encoder and decode them back in on final assembly.
					// The encode process will not touch the audio in instances where the source is uncompressed PCM16 in a WAV file, we will pass this back in on file assembly.
					// However, if the source audio is from an oogg or other compressed audio file with extras, they will not have tbeen stripped and thus need to be going in
					// on final assembly. This step enumerates the chunks to determine if they got stripped in the encode stage or not.

					if (opusObj.Extras.Count > 1)
					{
						// More than one entry means chunks besides data were stored, so the
						// converted file is laid out again to bring those chunks back with their
						// stored bytes.
						using (var output = new MemoryStream())
						{
							var wavData = WavData.Create(riffData);
							var riffChunks = wavData.ListChunks();
							// outputChunks ends up holding only converted chunks that are copied
							// unchanged; a stored chunk that replaces one of the same name removes
							// that chunk from this list.
							var outputChunks = riffChunks.ToList();
							// New chunks are appended after the converted data, and the position
							// advances by each stored chunk's length, whether that chunk was
							// replaced or appended.
							long currentDataPos = riffData.Length;

							foreach (var chunk in opusObj.Extras)
							{ 
								//skip data chunk
								var chunkType = chunk.Key.name;
								if (chunkType == "data")
									continue;

								ChunkInfo updatedChunk = null;

								foreach (var riChunk in riffChunks)
								{
									if (riChunk.name == chunk.Key.name)
									{
										updatedChunk = riChunk;
										break;
									}
								}

								if (updatedChunk != null)
								{
									wavData.RemoveChunk(updatedChunk);
									wavData.AddChunk(chunk.Key.name, chunk.Value.Length, updatedChunk.offset);
									outputChunks.Remove(updatedChunk);
								}
								else
								{
									wavData.AddChunk(chunk.Key.name, chunk.Value.Length, currentDataPos);
								}

								currentDataPos += chunk.Value.Length;
							}

							wavData.Validate();

							// GetBuffer exposes the backing array, which can be longer than
							// FileSize; the final ToArray copies only the first FileSize bytes.
							output.SetLength(wavData.FileSize);

							wavData.Write(output.GetBuffer());


							// reitieriate through chunks and check contents
							var offsetSortedChunks = wavData.ListChunks();

							// Stored chunk keys are put in the order their names appear in the new
							// layout, so they can be walked alongside it.
							var extraChunkKeys = opusObj.Extras.Keys.OrderBy(k => Array.FindIndex(offsetSortedChunks, c => c.name == k.name)).ToList();

							// jO walks the stored chunks and jI the kept converted chunks; each
							// layout chunk must match the next entry of one of them.
							int jO = 0, jI = 0;

							for (int iC = 0; iC < offsetSortedChunks.Length; iC++)
							{
								var currentOutputChunk = offsetSortedChunks[iC];

								ChunkInfo currentExtraChunkK = null;
								ChunkInfo currentFileChunkK = null;

								byte[] currentExtraChunk = null;

								if (jO < extraChunkKeys.Count)
									currentExtraChunkK = extraChunkKeys[jO];
								if (jI < outputChunks.Count)
									currentFileChunkK = outputChunks[jI];

								if (currentExtraChunkK != null && currentOutputChunk.name == currentExtraChunkK.name)
								{
									// data is both a stored key and a kept converted chunk, so its
									// bytes come from the converted audio and both cursors
									// advance.
									if (currentOutputChunk.name == "data")
									{
										if (currentFileChunkK == null || currentFileChunkK.name != "data")
											throw new Exception("Mismatched audio chunk data");

										currentExtraChunk = wavData.ExtractChunk(riffData, currentFileChunkK);
										jI++;
									}
									else
									{
										currentExtraChunk = opusObj.Extras[currentExtraChunkK];
									}

									jO++;
								}

								else if (currentFileChunkK != null && currentOutputChunk.name == currentFileChunkK.name)
								{
									currentExtraChunk = wavData.ExtractChunk(riffData, currentFileChunkK);
									jI++;
								}

								else
								{
									throw new Exception("Mismatched audio chunk data");
								}


								// Every filled chunk must be exactly the size its layout entry
								// declares, or the rebuild throws.
								if (currentExtraChunk.Length != currentOutputChunk.size)
									throw new Exception("Mismatched audio chunk data");

								wavData.WriteChunk(iC, currentExtraChunk, output.GetBuffer());
							}

							output.Position = 0;
							riffData = output.ToArray();
						}
					}
				}

				using (var outf = new FileStream(outputFilename, FileMode.Create))
				{
					outf.Write(riffData, 0, riffData.Length);

					// Version 2 containers keep their non-data entries out of the RIFF layout, so
					// those entries are written raw after it.
					if (opusObj.Version == 2)
					{
						foreach (var chunk in opusObj.Extras)
						{
							// already loader at start of each file
							if (chunk.Key.name != "data")
							{
								outf.Write(chunk.Value, 0, chunk.Value.Length);
							}
						}
					}
				}
			}

			return outputFilename;
		}

		/// <summary>
		/// Builds a WAV from the decoded samples. The layout declares each stored chunk at its
		/// stored offset (for version 2, only data). Each layout slot is then filled from the
		/// stored chunks in offset order, with names and sizes checked.
		/// </summary>
		private byte[] BuildRiff(OpusObject opusObj)
		{
			var output = new MemoryStream();

			// build header data
			var wavData = WavData.Create(opusObj.Channels, opusObj.SampleRate, opusObj.BitsPerSample, 1);

			if (opusObj.Extras != null)
			{
				foreach (var chunk in opusObj.Extras)
				{
					if (opusObj.Version != 2 || chunk.Key.name == "data")
						wavData.AddChunk(chunk.Key.name, chunk.Value.Length, chunk.Key.offset);
				}
			}

			wavData.Validate();

			output.SetLength(wavData.FileSize);
			wavData.Write(output.GetBuffer());



			// reitieriate through chunks and check contents
			var extraChunkKeys = opusObj.Extras.Keys.OrderBy(k => k.offset).ToArray();

			var offsetSortedChunks = wavData.ListChunks();

			for (var iC = 0; iC < extraChunkKeys.Length; iC++)
			{
				// Stored chunks left over once the layout runs out of slots are not written.
				if ((iC > offsetSortedChunks.Length - 1))
					break;

				var currentOutputChunk = offsetSortedChunks[iC];
				var currentExtraChunkK = extraChunkKeys[iC];
				// For the data key, this is the decoded PCM that OpusObject.Load put in place of
				// the stored value.
				var currentExtraChunk = opusObj.Extras[currentExtraChunkK];

				if (currentExtraChunkK.name != currentOutputChunk.name)
					throw new Exception("Mismatched audio chunk data");

				if (currentExtraChunk.Length != currentOutputChunk.size)
					throw new Exception("Mismatched audio chunk data");

				wavData.WriteChunk(iC, currentExtraChunk, output.GetBuffer());
			}

			output.Position = 0;

			return output.ToArray();
		}
	}
}

using System;
using System.IO;
using System.Linq;
using System.Text;
using Brivonix.Audio;
using Xunit;

namespace Brivonix.Tests.Audio
{
    public class AudioTests
    {
        // A 16-bit PCM WAV of a 440 Hz tone, with a "LIST" chunk before "data".
        internal static byte[] Tone(int rate, int channels, double seconds)
        {
            int frames = (int)(rate * seconds);
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(0);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)channels);
            w.Write(rate);
            w.Write(rate * channels * 2);
            w.Write((short)(channels * 2));
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("LIST"));
            w.Write(5);
            w.Write(Encoding.ASCII.GetBytes("INFO!\0"));
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(frames * channels * 2);
            for (int i = 0; i < frames * channels; i++)
                w.Write((short)(8000 * System.Math.Sin(2 * System.Math.PI * 440 * (i / channels) / rate)));
            w.Flush();
            var bytes = ms.ToArray();
            BitConverter.GetBytes(bytes.Length - 8).CopyTo(bytes, 4);
            return bytes;
        }

        internal static short[] Samples(byte[] wav)
        {
            var data = WavData.Create(wav);
            var bytes = data.ExtractChunk(wav, data.ListChunks().Single(c => c.name == "data"));
            var samples = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
            return samples;
        }

        [Fact]
        public void WavDataParsesBuildsAndLaysOutChunks()
        {
            var tone = Tone(8000, 1, 0.5);
            var wav = WavData.Create(tone);
            Assert.Equal(new[] { 1, 1, 8000, 16 }, new[] { wav.AudioType, wav.Channels, wav.SampleRate, wav.BitsPerSample });
            Assert.Equal(0.5f, wav.Duration, 3);
            var chunks = wav.ListChunks();
            Assert.Equal(new[] { "LIST", "data" }, chunks.Select(c => c.name));
            Assert.Equal(5, chunks[0].size);
            Assert.Equal("INFO!", Encoding.ASCII.GetString(wav.ExtractChunk(tone, chunks[0])));

            // A new header: the chunks are laid out by offset order, an odd one padded.
            var built = WavData.Create(1, 8000, 16, 1);
            built.AddChunk("data", 8000, 5);
            built.AddChunk("LIST", 5, 1);
            built.AddChunk("junk", 3, 9);
            built.RemoveChunk(built.ListChunks().Single(c => c.name == "junk"));
            built.Validate();
            Assert.Equal(tone.Length, built.FileSize);
            Assert.Equal(new[] { "LIST", "data" }, built.ListChunks().Select(c => c.name));
            var output = new byte[built.FileSize];
            built.Write(output);
            built.WriteChunk(0, wav.ExtractChunk(tone, chunks[0]), output);
            built.WriteChunk(1, wav.ExtractChunk(tone, chunks[1]), output);
            Assert.Equal(tone, output);
            Assert.Equal(0.5f, built.Duration, 3);
            built.Dispose();

            Assert.Null(WavData.Create(Encoding.ASCII.GetBytes("RIFF\0\0\0\0AVI LIST")));
            Assert.Null(AudioInfo.Create(new byte[2000]));
        }

        [Fact]
        public void OpusRoundTripKeepsLengthAndTone()
        {
            var pcm = Samples(Tone(16000, 2, 1.0));
            var bytes = new byte[pcm.Length * 2];
            Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
            var encoded = new byte[bytes.Length];
            int inLen = bytes.Length;
            int len = Entry.OpusEncoder(bytes, ref inLen, encoded, 2, 16000, 60000, "audio");
            Assert.InRange(len, 1, bytes.Length / 4);
            var decoded = new byte[bytes.Length + 16000];
            Assert.Equal(bytes.Length, Entry.OpusDecoder(encoded.Take(len).ToArray(), decoded, 2, 16000));
            var back = new short[pcm.Length];
            Buffer.BlockCopy(decoded, 0, back, 0, bytes.Length);
            double err = pcm.Zip(back, (a, b) => (double)(a - b) * (a - b)).Sum() / pcm.Sum(a => (double)a * a);
            Assert.True(err < 0.1, "relative error " + err);
        }

        [Theory]
        [InlineData("IMA ADPCM", "wav", 17)]
        [InlineData("U-Law", "wav", 7)]
        [InlineData("Microsoft ADPCM", "wav", 2)]
        [InlineData("GSM 6.10", "wav", 49)]
        [InlineData("16 bit PCM", "flac", 0)]
        public void SndLibConvertsToAndFromPcm(string subtype, string ext, int riffType)
        {
            var tone = Tone(8000, 1, 1.0);
            var converted = new byte[tone.Length];
            int len = Entry.SndLibConvert(tone, converted, subtype, ext);
            Assert.InRange(len, 100, tone.Length - 1);
            Array.Resize(ref converted, len);
            if (riffType != 0)
                Assert.Equal(riffType, WavData.Create(converted).AudioType);
            else
                Assert.Equal(new[] { 1, 8000, 16 }, new[] { AudioInfo.Create(converted).Channels, AudioInfo.Create(converted).SampleRate, AudioInfo.Create(converted).BitsPerSample });
            var pcm = new byte[tone.Length * 2];
            Array.Resize(ref pcm, Entry.SndLibConvert(converted, pcm, "16 bit PCM", "wav"));
            Assert.Equal(1, WavData.Create(pcm).AudioType);
            Assert.InRange(WavData.Create(pcm).Duration, 0.95f, 1.05f);
            Assert.Equal(0, Entry.SndLibConvert(tone, new byte[100], subtype, ext));
        }

        [Fact]
        public void OggEncodeDecodeAndResample()
        {
            var tone = Tone(22050, 2, 2.0);
            var ogg = new byte[tone.Length];
            int len = ogg.Length;
            Assert.True(Entry.OGGEncode(tone, ogg, ref len, 0.3f, -1.0));
            Assert.Equal("OggS", Encoding.ASCII.GetString(ogg, 0, 4));
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllBytes(Path.Combine(dir, "a.ogg"), ogg.Take(len).ToArray());
                Assert.True(Entry.DecodeOgg(Path.Combine(dir, "a.ogg"), Path.Combine(dir, "a.wav")));
                var wav = WavData.Create(File.ReadAllBytes(Path.Combine(dir, "a.wav")));
                Assert.Equal(new[] { 1, 2, 22050, 16 }, new[] { wav.AudioType, wav.Channels, wav.SampleRate, wav.BitsPerSample });
                Assert.Equal(2.0f, wav.Duration, 2);
                Assert.False(Entry.DecodeOgg(Path.Combine(dir, "a.wav") + "x", Path.Combine(dir, "b.wav")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }

            var resampled = new byte[tone.Length * 3];
            Array.Resize(ref resampled, Entry.ConvertSampleRate(tone, resampled, 48000f));
            var r = WavData.Create(resampled);
            Assert.Equal(48000, r.SampleRate);
            Assert.Equal(2.0f, r.Duration, 2);
        }
    }
}

/*
 * Runs the audio codecs end to end on tone files from AudioTests, in a fresh temporary folder that
 * Dispose deletes. xUnit builds one instance per test, so each test gets its own folder. The
 * constructor makes the test registry and copies the native sound libraries into its resources
 * folder before any codec needs them. Convert uses Entry.SndLibConvert to turn a generated WAV
 * into FLAC or another WAV subtype. Each test compresses a file, decompresses the result, and
 * checks the format, the chunks, the duration and, where possible, the samples.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Brivonix.Audio;
using Brivonix.Codecs;
using Brivonix.Data;
using Xunit;
using static Brivonix.Tests.Audio.AudioTests;

namespace Brivonix.Tests.Codecs
{
    public class AudioCodecTests : IDisposable
    {
        /// <summary>
        /// A unique folder name per instance, so tests never see each other's files.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public AudioCodecTests()
        {
            // AudioHelpers loads these through ExeLocation from the install root, which the tests'
            // registry names; the build leaves them above the output folder.
            Brivonix.Tests.Delivery.TestRegistry.Ensure();
            // Copies a library only if it is absent, taking it from the folder above the test
            // output directory.
            foreach (var lib in new[] { "libsndfile-1.dll", "libsamplerate-0.dll" })
                if (!File.Exists(Path.Combine(Brivonix.Tests.Delivery.TestRegistry.Resources, lib)))
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", lib), Path.Combine(Brivonix.Tests.Delivery.TestRegistry.Resources, lib));
        }

        public void Dispose() { Directory.Delete(dir, true); }

        string Put(string name, byte[] data)
        {
            File.WriteAllBytes(Path.Combine(dir, name), data);
            return Path.Combine(dir, name);
        }

        string At(string name) { return Path.Combine(dir, name); }

        static byte[] Convert(byte[] wav, string subtype, string ext)
        {
            // The output buffer is sized to the input. SndLibConvert returns the number of bytes
            // written, and Resize trims to that count.
            var output = new byte[wav.Length];
            Array.Resize(ref output, Entry.SndLibConvert(wav, output, subtype, ext));
            return output;
        }

        [Theory]
        [InlineData(16000, 2, 16000)]
        [InlineData(96000, 1, 48000)] // above 48 kHz it is resampled first
        public void OpusCodecRoundTripsAWav(int rate, int channels, int outRate)
        {
            var tone = Tone(rate, channels, 2.0);
            var codec = new OpusCodec();
            // each source held open by another reader, which only reading must not disturb
            using (File.OpenRead(Put("a.wav", tone)))
                Assert.Equal(At("a.opus"), codec.Compress(At("a.wav"), At("a.opus"), null));
            // The Opus file must be at least 1000 bytes and at most an eighth of the WAV. For 16
            // kHz stereo over 2 s the WAV is 128066 bytes, which caps the Opus file at 16008.
            Assert.InRange(new FileInfo(At("a.opus")).Length, 1000, tone.Length / 8);
            using (File.OpenRead(At("a.opus")))
                Assert.Equal(At("b.wav"), codec.Decompress(At("a.opus"), At("b.wav")));

            var back = File.ReadAllBytes(At("b.wav"));
            var wav = WavData.Create(back);
            Assert.Equal(new[] { 1, channels, outRate, 16 }, new[] { wav.AudioType, wav.Channels, wav.SampleRate, wav.BitsPerSample });
            // The LIST and junk chunks of the source survive the round trip in their original
            // order.
            Assert.Equal(new[] { "LIST", "junk", "data" }, wav.ListChunks().Select(c => c.name));
            Assert.Equal("INFO!", Encoding.ASCII.GetString(wav.ExtractChunk(back, wav.ListChunks()[0])));
            Assert.Equal(2.0f, wav.Duration, 2);
            // Samples are compared only when no resampling happened, since a changed rate changes
            // the sample count.
            if (rate == outRate)
            {
                var (a, b) = (Samples(tone), Samples(back));
                Assert.Equal(a.Length, b.Length);
                // This is the energy of the difference divided by the energy of the source. Below
                // 0.1, the error is under a tenth of the signal.
                double err = a.Zip(b, (x, y) => (double)(x - y) * (x - y)).Sum() / a.Sum(x => (double)x * x);
                Assert.True(err < 0.1, "relative error " + err);
            }
        }

        [Theory]
        [InlineData(typeof(FLACCodec), "16 bit PCM", "flac", 0)]
        [InlineData(typeof(FLACCodec), "24 bit PCM", "flac", 0)] // converted to 16 bits first
        [InlineData(typeof(IMAAdpcmCodec), "IMA ADPCM", "wav", 17)]
        [InlineData(typeof(mLawCodec), "U-Law", "wav", 7)]
        [InlineData(typeof(OpusCodec), "Microsoft ADPCM", "wav", 2)]
        [InlineData(typeof(OpusCodec), "GSM 6.10", "wav", 49)]
        public void CodecsDecompressToTheirSourceFormats(Type type, string subtype, string ext, int riffType)
        {
            // The cast compiles for any type but succeeds only if each listed codec type is an
            // OpusCodec. CompressExtension names the extension of the source file it accepts.
            var codec = (OpusCodec)Activator.CreateInstance(type);
            var src = Put("a" + codec.CompressExtension, Convert(Tone(8000, 1, 2.0), subtype, ext));
            Assert.NotNull(codec.Compress(src, At("a.opus"), null));
            var back = File.ReadAllBytes(codec.Decompress(At("a.opus"), At("b" + codec.CompressExtension)));
            var info = AudioInfo.Create(back);
            // The value 0 marks the FLAC rows, where the bytes are not RIFF, so the assert
            // compares 0 with 0. The other rows compare the expected value with the WAV AudioType.
            Assert.Equal(riffType, riffType == 0 ? 0 : WavData.Create(back).AudioType);
            Assert.Equal(riffType == 0 ? "fLaC" : "RIFF", Encoding.ASCII.GetString(back, 0, 4));
            Assert.Equal(new[] { 1, 8000 }, new[] { info.Channels, info.SampleRate });
            // The range accepts output slightly longer than the 2 s source as well as slightly
            // shorter.
            Assert.InRange(info.Duration, 1.99f, 2.07f);
        }

        [Fact]
        public void AChunkBeforeTheDataComesBackUnchanged()
        {
            var wav = Convert(Tone(8000, 1, 2.0), "IMA ADPCM", "wav").ToList();
            // fmt, LIST, fact, data, as many tools write LIST INFO
            wav.InsertRange(20 + BitConverter.ToInt32(wav.ToArray(), 16), Encoding.ASCII.GetBytes("LIST\x08\0\0\0INFOabcd"));
            var src = wav.ToArray();
            // The insertion grew the file, so the RIFF size is rewritten to cover it.
            BitConverter.GetBytes(src.Length - 8).CopyTo(src, 4);
            var codec = new IMAAdpcmCodec();
            Assert.NotNull(codec.Compress(Put("a.wav", src), At("a.opus"), null));
            var back = File.ReadAllBytes(codec.Decompress(At("a.opus"), At("b.wav")));
            WavData a = WavData.Create(src), b = WavData.Create(back);
            Assert.Equal(17, b.AudioType);
            // the LIST that stood before the data now follows it
            Assert.Equal(new[] { "fact", "data", "LIST" }, b.ListChunks().Select(c => c.name));
            // The fact and LIST payloads must be byte-for-byte the same before and after.
            foreach (var name in new[] { "fact", "LIST" })
                Assert.Equal(a.ExtractChunk(src, a.ListChunks().Single(c => c.name == name)), b.ExtractChunk(back, b.ListChunks().Single(c => c.name == name)));
            Assert.Equal(a.Duration, b.Duration, 2);
        }

        [Fact]
        public void AnalyseEstimatesTheOpusSize()
        {
            var tone = Tone(16000, 1, 2.0);
            foreach (var file in new[] { Put("a.wav", tone), Put("a.flac", Convert(tone, "16 bit PCM", "flac")) })
            {
                var desc = FileDescription.CreateFromFile(file);
                // A fresh codec is made for each file, so Assert.Same checks that Analyse stored
                // this exact instance in the description.
                var codec = new FLACCodec();
                using (File.OpenRead(file)) // held open by another reader
                    codec.Analyse(desc);
                // The expected value is 15000 bytes for both the WAV and the FLAC of the same
                // 2-second tone.
                Assert.Equal(60000 * 2 / 8, desc.CompressedSize);
                Assert.Same(codec, desc.Codec);
            }
        }

        [Fact]
        public void AnOldOpusFileLoadedAndSavedAgainDecodesTheSame()
        {
            var codec = new OpusCodec();
            codec.Compress(Put("a.wav", Tone(8000, 1, 2.0)), At("a.opus"), null);
            // version 1: the header up to the compression type "audio" and its terminator (30 bytes), then the Opus data
            byte[] v1;
            using (var reader = new BinaryReader(File.OpenRead(At("a.opus"))))
            {
                var head = reader.ReadBytes(30);
                // Each record is read and dropped: a BinaryReader string, an Int32, and a byte
                // block prefixed by its Int32 length. The loop count comes from the Int32 before
                // them.
                for (int n = reader.ReadInt32(); n > 0; n--)
                {
                    reader.ReadString();
                    reader.ReadInt32();
                    reader.ReadBytes(reader.ReadInt32());
                }
                // One more Int32 is skipped, so what follows is the data the version-1 file keeps
                // after its header.
                reader.ReadInt32();
                // Byte 4 of the header marks the version, and it is set to 1 here.
                head[4] = 1;
                // The length of the whole stream is at least the remaining bytes, so this reads to
                // the end.
                v1 = head.Concat(reader.ReadBytes((int)reader.BaseStream.Length)).ToArray();
            }
            // The type is reached through reflection by its full name. Load(string) is called as a
            // static method and Save(Stream) on the loaded instance.
            var type = typeof(OpusCodec).Assembly.GetType("Brivonix.Codecs.OpusObject");
            var loaded = type.GetMethod("Load", new[] { typeof(string) }).Invoke(null, new object[] { Put("v1.opus", v1) });
            using (var saved = File.Create(At("saved.opus")))
                type.GetMethod("Save").Invoke(loaded, new object[] { saved });
            // The old file and its re-saved copy must decode to identical WAV bytes.
            Assert.Equal(File.ReadAllBytes(codec.Decompress(At("v1.opus"), At("v1.wav"))), File.ReadAllBytes(codec.Decompress(At("saved.opus"), At("saved.wav"))));
        }

        [Fact]
        public void AudioCodecEncodesOggAndDecodeOggGivesItBack()
        {
            var codec = new AudioCodec();
            // ExeLocation must find the library in the resources folder that the constructor
            // filled.
            Assert.Equal(Path.Combine(Brivonix.Tests.Delivery.TestRegistry.Resources, "libsndfile-1.dll"), Brivonix.Delivery.Utils.ExeLocation("libsndfile-1.dll"));
            Assert.Equal(At("a.ogg"), codec.Compress(Put("a.wav", Tone(22050, 2, 2.0)), At("a.ogg"), null));
            Assert.Equal("OggS", Encoding.ASCII.GetString(File.ReadAllBytes(At("a.ogg")), 0, 4));
            Assert.True(Entry.DecodeOgg(At("a.ogg"), At("b.wav")));
            var wav = WavData.Create(File.ReadAllBytes(At("b.wav")));
            Assert.Equal(new[] { 1, 2, 22050, 16 }, new[] { wav.AudioType, wav.Channels, wav.SampleRate, wav.BitsPerSample });
            Assert.Equal(2.0f, wav.Duration, 2);
        }

        [Fact]
        public void OggCodecTurnsOggIntoOpusAndBack()
        {
            new AudioCodec().Compress(Put("a.wav", Tone(24000, 1, 2.0)), At("a.ogg"), null);
            var codec = new OggCodec();
            Assert.Equal(At("a.opus"), codec.Compress(At("a.ogg"), At("a.opus"), null));
            Assert.Equal("OPUS", Encoding.ASCII.GetString(File.ReadAllBytes(At("a.opus")), 0, 4));
            Assert.Equal(At("b.ogg"), codec.Decompress(At("a.opus"), At("b.ogg")));
            var info = AudioInfo.Create(File.ReadAllBytes(At("b.ogg")));
            Assert.Equal(new[] { 1, 24000 }, new[] { info.Channels, info.SampleRate });
            Assert.Equal(2.0f, info.Duration, 2);
            // the intermediate WAV files are gone
            Assert.Equal(new[] { "a.ogg", "a.opus", "b.ogg" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void CheckedErrorPathsReturnNull()
        {
            var opus = new OpusCodec();
            // 0.05 s at 8000 Hz is only 400 frames, and Compress is expected to return null for
            // it.
            Assert.Null(opus.Compress(Put("short.wav", Tone(8000, 1, 0.05)), At("a.opus"), null));
            var floatWav = Tone(8000, 1, 1.0);
            // Offset 20 is the fmt format code: 4 bytes "RIFF", 4 size, 4 "WAVE", 4 "fmt " and 4
            // fmt size come before it.
            floatWav[20] = 3; // IEEE float: not a supported RIFF type
            Assert.Null(opus.Compress(Put("float.wav", floatWav), At("a.opus"), null));
            Assert.Null(opus.Compress(Put("noise.flac", new byte[4000]), At("a.opus"), null));
            Assert.Null(new AudioCodec().Decompress(Put("noise.ogg", new byte[4000]), At("b.wav")));
            // This reuses the all-zero noise.ogg written just above.
            Assert.Null(new OggCodec().Compress(At("noise.ogg"), At("b.opus"), null));
            // None of the failed compressions may leave an output file behind.
            Assert.False(File.Exists(At("a.opus")) || File.Exists(At("b.opus")));
        }
    }
}

/*
 * Tests NestedArchiveCodec through a subclass that pairs a gzip ICodec with a zip IArchiveCodec
 * that opens archives only from file paths. Pack must leave a single .gzz file. Open must
 * decompress to an intermediate data.zip in the Temp folder, and that file must be gone once the
 * archive is closed. The subclass is also its own ICompressionManager, so TempPath decides where
 * intermediate files go. OpenStream must also work from bytes held in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Brivonix.Codecs;
using Brivonix.Data;
using Xunit;

namespace Brivonix.Tests.Codecs
{
    public class NestedArchiveTests
    {
        // The caller's side: a gzip codec over a zip archiver that reads only from files.
        class GzipCodec : ICodec
        {
            /// <summary>
            /// The extension is ".gz", which sets this codec's output apart from the ".gzz" of the
            /// nested codec.
            /// </summary>
            public GzipCodec() { DecompressExtension = ".gz"; }

            public override string Compress(string srcFile, string outputFilename, string qualityDir)
            {
                // Disposing the GZipStream also closes the file it wraps, so the gzip output is
                // complete on return.
                using (var src = File.OpenRead(srcFile))
                using (var dst = new GZipStream(File.Create(outputFilename), CompressionMode.Compress))
                    src.CopyTo(dst);
                return outputFilename;
            }

            public override string Decompress(string srcFile, string outputFilename) { throw new NotSupportedException(); }
        }

        class ZipItem : IArchiveItem
        {
            public ZipArchiveEntry Entry;
            public string Name { get { return Entry.FullName; } }
            public long Size { get { return Entry.Length; } }
            /// <summary>
            /// Both Extract overloads throw, so only Name and Size are usable from an item.
            /// </summary>
            public string Extract(string destDir) { throw new NotSupportedException(); }
            public void Extract(Stream destStream) { throw new NotSupportedException(); }
        }

        class Zip : IArchive
        {
            public ZipArchive Archive;
            public string Name { get; set; }
            /// <summary>
            /// ToList creates the items at once, so the list does not depend on the archive staying
            /// open while it is enumerated.
            /// </summary>
            public IEnumerable<IArchiveItem> List() { return Archive.Entries.Select(e => new ZipItem { Entry = e }).ToList(); }
            /// <summary>
            /// ExtractToDirectory creates missing folders, including sub for "sub/b.txt".
            /// </summary>
            public void Unpack(string destDir) { Archive.ExtractToDirectory(destDir); }
            public void Close() { Dispose(); }
            public void Dispose() { Archive.Dispose(); }
        }

        class Zipper : IArchiveCodec
        {
            public string Extension { get { return ".zip"; } }
            public void Initialize(string tempDirName, string scriptDirName, ICompressionManager owner) { }
            public IArchive Open(string archName) { return new Zip { Name = archName, Archive = ZipFile.OpenRead(archName) }; }
            public IArchive OpenStream(Stream archStream, string archName) { throw new NotImplementedException(); }
            /// <summary>
            /// The ".zip" extension is appended to the destination name given.
            /// </summary>
            public void Pack(string srcDir, string destArch, IDictionary<string, string> options = null) { ZipFile.CreateFromDirectory(srcDir, destArch + Extension); }
        }

        class GzipZipCodec : NestedArchiveCodec, ICompressionManager
        {
            public string Temp;
            /// <summary>
            /// Wires gzip as the outer codec and zip as the inner archiver.
            /// </summary>
            public GzipZipCodec() { Codec = new GzipCodec(); BaseArchiver = new Zipper(); }
            public override string Extension { get { return ".gzz"; } }
            /// <summary>
            /// Wraps the input in a decompressing gzip stream.
            /// </summary>
            public override Stream GetCodecStream(Stream inStream) { return new GZipStream(inStream, CompressionMode.Decompress); }
            /// <summary>
            /// Only the file name is kept, so every intermediate file lands directly in Temp.
            /// </summary>
            public string TempPath(string filename) { return Path.Combine(Temp, Path.GetFileName(filename)); }
        }

        [Fact]
        public void SubclassPacksOpensListsAndUnpacksAFolder()
        {
            var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                // Parent of src/sub is src, which holds a.txt and the folder sub.
                var src = Directory.CreateDirectory(Path.Combine(root, "src", "sub")).Parent.FullName;
                File.WriteAllText(Path.Combine(src, "a.txt"), "alpha");
                File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "beta");
                var codec = new GzipZipCodec { Temp = Path.Combine(root, "temp") };
                // The codec passes itself as the ICompressionManager owner, so its own TempPath is
                // used.
                codec.Initialize(codec.Temp, root, codec);

                codec.Pack(src, Path.Combine(root, "data.gzz"), null);
                // GetFiles lists files only, so the src and temp folders are not counted. No
                // intermediate zip may be left in root.
                Assert.Equal(new[] { "data.gzz" }, Directory.GetFiles(root).Select(Path.GetFileName));

                var archive = codec.Open(Path.Combine(root, "data.gzz"));
                // Separators are normalised because entry names may use either slash.
                Assert.Equal(new[] { "a.txt", "sub/b.txt" }, archive.List().Select(i => i.Name.Replace('\\', '/')).OrderBy(n => n));
                archive.Unpack(Path.Combine(root, "out"));
                Assert.Equal("beta", File.ReadAllText(Path.Combine(root, "out", "sub", "b.txt")));
                // Exactly one intermediate file may exist under Temp while the archive is open.
                var inter = Directory.GetFiles(codec.Temp, "*", SearchOption.AllDirectories).Single();
                Assert.EndsWith("data.zip", inter);
                archive.Close();
                Assert.False(File.Exists(inter));
                // Opening with FileShare.None succeeds only if nothing still holds data.gzz open.
                File.Open(Path.Combine(root, "data.gzz"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
                // The stream overload gets an in-memory copy and a made-up name, and still lists
                // both entries.
                using (var fromMemory = codec.OpenStream(new MemoryStream(File.ReadAllBytes(Path.Combine(root, "data.gzz"))), "mem.gzz"))
                    Assert.Equal(2, fromMemory.List().Count());
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}

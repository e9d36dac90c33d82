/*
 * Checks four utilities: disk usage rounded to whole clusters for a temporary folder tree, the
 * file logger's line format and its removal from Log, mapping of architecture names and enum
 * values to Arch, and an async result that completes only once. The disk test builds its folder
 * under the temp path and deletes it in finally. The cluster size is therefore measured on the
 * same volume that holds the files.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Brivonix.Utils;
using Xunit;

namespace Brivonix.Tests.Utils
{
    public class UtilsTests
    {
        [Fact]
        public void DirSpaceCountsWholeClustersThroughKernel32()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            try
            {
                // Worked example with a 4096-byte cluster: this 5000-byte file takes 8192, the
                // 1-byte file takes 4096 and the empty file takes nothing, giving the 12288 that
                // DirSpace must return below.
                File.WriteAllBytes(Path.Combine(dir.FullName, "a"), new byte[5000]);
                Directory.CreateDirectory(Path.Combine(dir.FullName, "sub"));
                File.WriteAllBytes(Path.Combine(dir.FullName, "sub", "b"), new byte[1]);
                File.WriteAllBytes(Path.Combine(dir.FullName, "empty"), new byte[0]);
                var fs = new FileSystem(dir.FullName);
                long cluster = fs.FileSpace(new FileInfo(Path.Combine(dir.FullName, "sub", "b")));
                // A one-byte file fills exactly one cluster, so its allocated size is taken as the
                // cluster size; it must be a positive multiple of 512.
                Assert.True(cluster >= 512 && cluster % 512 == 0);
                // A FileSystem built on a relative path must give the same size for this absolute
                // FileInfo as the one rooted at dir.
                Assert.Equal(cluster, new FileSystem("relative").FileSpace(new FileInfo(Path.Combine(dir.FullName, "sub", "b"))));
                Assert.Equal(((5000 + cluster - 1) / cluster) * cluster + cluster, fs.DirSpace("."));
                // The three files are a, sub/b and the empty one, so the count includes files in
                // subfolders and zero-length files.
                Assert.Equal(3, fs.GetFileInfos().Count());
            }
            finally
            {
                dir.Delete(true);
            }
        }

        [Fact]
        public void FileLoggerAppendsStampedMessages()
        {
            var file = Path.GetTempFileName();
            var logger = new FileLogger(file);
            Log.AddLogger(logger);
            Log.Add("first");
            Log.Add(new FileNotFoundException("gone", "x.dat"));
            Log.RemoveLogger(logger);
            // This is logged after the logger was removed, so it must not reach the file; that is
            // why exactly two lines are expected.
            Log.Add("after removal");
            var lines = File.ReadAllLines(file);
            File.Delete(file);
            Assert.Equal(2, lines.Length);
            // The stamp runs to microseconds and is followed by two spaces, then the message.
            Assert.Matches(@"^\d{4}/\d\d/\d\d \d\d:\d\d:\d\d\.\d{6}  first$", lines[0]);
            // The exception line ends with the exception's full type name, its message and the
            // file name.
            Assert.EndsWith("System.IO.FileNotFoundException : gone: x.dat", lines[1]);
        }

        [Fact]
        public void ArchHelpersMapNames()
        {
            Assert.Equal(Arch.x64, ArchHelpers.From("AMD64"));
            Assert.Equal(Arch.x86, ArchHelpers.From("X86"));
            Assert.Equal(Arch.Unknown, ArchHelpers.From((string)null));
            Assert.Equal(Arch.x64, ArchHelpers.From(ProcessorArchitecture.Amd64));
            Assert.Equal(Arch.Unknown, ArchHelpers.From(ProcessorArchitecture.MSIL));
            Assert.Equal(Environment.Is64BitOperatingSystem ? Arch.x64 : Arch.x86, ArchHelpers.FromOS());
        }

        [Fact]
        public void AsyncResultCompletesOnceAndCallsBack()
        {
            int calls = 0;
            var result = new AsyncResult(r => calls++, "state");
            Assert.False(result.AsyncWaitHandle.WaitOne(0));
            // The second Complete must not run the callback again, so calls stays at 1.
            result.Complete();
            result.Complete();
            Assert.Equal(1, calls);
            Assert.True(result.IsCompleted);
            Assert.True(result.AsyncWaitHandle.WaitOne(0));
            Assert.Equal("state", result.AsyncState);
        }
    }
}

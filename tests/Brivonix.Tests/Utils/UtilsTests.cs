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
                File.WriteAllBytes(Path.Combine(dir.FullName, "a"), new byte[5000]);
                Directory.CreateDirectory(Path.Combine(dir.FullName, "sub"));
                File.WriteAllBytes(Path.Combine(dir.FullName, "sub", "b"), new byte[1]);
                File.WriteAllBytes(Path.Combine(dir.FullName, "empty"), new byte[0]);
                var fs = new FileSystem(dir.FullName);
                long cluster = fs.FileSpace(new FileInfo(Path.Combine(dir.FullName, "sub", "b")));
                Assert.True(cluster >= 512 && cluster % 512 == 0);
                Assert.Equal(((5000 + cluster - 1) / cluster) * cluster + cluster, fs.DirSpace("."));
                Assert.Equal(3, fs.GetFileInfos().Count());
            }
            finally
            {
                dir.Delete(true);
            }
        }
    }
}

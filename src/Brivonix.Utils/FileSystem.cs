/*
 * Measures the disk space taken by files and directory trees below a root directory, rounding each
 * file up to whole clusters. The constructor reads the cluster size of the root's volume once
 * through GetDiskFreeSpace. FileSpace sizes one file. DirSpace adds that over every file and
 * recurses into subdirectories. GetFileInfos flattens the tree under the root into a list of its
 * file entries. GetCompressedFileSize supplies the on-disk size of compressed or sparse files and
 * turns a failed call into a Win32Exception.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
namespace Brivonix.Utils {
    public class FileSystem {
        public FileSystem(string dir) {
            topDir_ = dir;
            // The root of the full path, so a relative dir has one, ending in a separator as a
            // share's root must (\\server\share\ is taken, \\server\share is not).
            string drive = Path.GetPathRoot(Path.GetFullPath(dir));
            if (!drive.EndsWith(Path.DirectorySeparatorChar.ToString())) drive += Path.DirectorySeparatorChar;
            UInt32 sectorsPerCluster = 0;
            UInt32 bytesPerSector = 0;
            UInt32 numberOfFreeClusters = 0;
            UInt32 totalNumberOfClusters = 0;
            Win32API.GetDiskFreeSpace(drive, out sectorsPerCluster,
                                      out bytesPerSector,
                                      out numberOfFreeClusters,
                                      out totalNumberOfClusters);
            // Bytes per cluster: for example, 512 bytes per sector times 8 sectors per cluster
            // gives 4096.
            clusterSize_ = bytesPerSector * sectorsPerCluster;
        }
        public long FileSpace(FileInfo f) {
            long length = f.Length;
            // Compressed and sparse files are measured by their on-disk size rather than their
            // logical length.
            if (f.Attributes.HasFlag(FileAttributes.Compressed) ||
                f.Attributes.HasFlag(FileAttributes.SparseFile))
                length = (long)GetCompressedFileSize(f.FullName);
            // Rounds up to a whole number of clusters: with 4096-byte clusters, 5000 bytes gives
            // (5000 + 4095) / 4096 = 2 clusters, which is 8192 bytes, and a 0-byte file gives 0.
            return ((length + clusterSize_ - 1) / clusterSize_) * clusterSize_;
        }
        public long DirSpace(string dir) {
            string fullpath;
            // Rooted paths are used as given. Relative ones are resolved against the directory
            // passed to the constructor.
            if (Path.IsPathRooted(dir)) fullpath = dir;
            else fullpath = Path.Combine(topDir_, dir);
            var info = new DirectoryInfo(fullpath);
            return DirSpace(info);            
        }
        public long DirSpace(DirectoryInfo dir) {
            long res = 0;
            foreach (FileInfo f in dir.GetFiles()) {
                res += FileSpace(f);
            }
            foreach (DirectoryInfo info in dir.GetDirectories()) {
                // Recursion depth follows the nesting depth of the directory tree.
                res += DirSpace(info);
            }
            return res;
        }
        public IEnumerable<FileSystemInfo> GetFileInfos() {
            var infos = new List<FileSystemInfo>();
            var path = new DirectoryInfo(topDir_);
            BuildInfosList(path, infos);
            return infos;
        }
        private static void BuildInfosList(DirectoryInfo info, List<FileSystemInfo> infos) {
            foreach (FileSystemInfo fsi in info.GetFileSystemInfos()) {
                // Directories are descended into but never added, so the list holds only files. An
                // entry with the directory flag that is not a DirectoryInfo is skipped entirely.
                if (fsi.Attributes.HasFlag(FileAttributes.Directory)) {
                    var dir = fsi as DirectoryInfo;
                    if (dir != null) {
                        BuildInfosList(dir, infos);
                    }
                    continue;
                }
                // Entries flagged as devices are left out of the list.
                if (fsi.Attributes.HasFlag(FileAttributes.Device)) {
                    continue;
                }
                infos.Add(fsi);
            }
        }
        static UInt64 GetCompressedFileSize(string filename) {
            UInt32 high;
            UInt32 low = Win32API.GetCompressedFileSizeAPI(filename,
                                                           out high);
            // The error code is read right after the native call, before any other call can
            // overwrite it.
            int error = Marshal.GetLastWin32Error();
            // A low word of 0xFFFFFFFF is also a valid part of a size of 4 GiB or more, so it
            // counts as failure only when an error code is set.
            if (low == 0xFFFFFFFF && error != 0) {
                throw new Win32Exception(error);
            }
            // Joins the two 32-bit halves: for example, high = 1 and low = 16 gives 4294967296 +
            // 16 = 4294967312.
            return (((UInt64)high << 32) + low);
        }
        /// <summary>
        /// Any exception, such as a file that cannot be opened, is swallowed and the result is 0.
        /// </summary>
        static long GetFileSize(string filename) {
            try {
                using (var f = File.OpenRead(filename)) {
                    long l = 0;
                    Win32API.GetFileSizeEx(f.SafeFileHandle.DangerousGetHandle(), 
                                           out l);
                    return l;
                }               
            }
            catch {
            }
            return 0;
        }
        /// <summary>
        /// Set once in the constructor from the root's volume and used by every FileSpace call.
        /// </summary>
        uint clusterSize_;
        string topDir_;
    }    
}

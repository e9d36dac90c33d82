/*
 * Creates one .torrent file for each input file and collects the paths of the written files in
 * Files. Each torrent is written under the output directory at the file's path relative to the
 * base directory. A piece size is chosen from each file's length, and generation is handed to the
 * Brivonix.Torrent generator. A missing file, a file outside the base directory or a failed
 * generation throws an exception and stops the loop, leaving earlier torrents already written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brivonix.Utils;

namespace Brivonix.Web
{
    public class TorrentGenerator {
        public List<string> Files { get; private set; }

        public TorrentGenerator(string baseDir, IEnumerable<string> files, string outputDir)
        {
            baseDir = SanitizePath(baseDir);
            // The trailing separator lets the later Replace strip the separator as well, so rpath
            // comes out relative instead of starting with a separator.
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                baseDir += Path.DirectorySeparatorChar;
            }

            Files = new List<string>();

            foreach (string file in files) {
                if (!File.Exists(file))
                {
                    throw new FileNotFoundException(file);
                }

                long fileLength = new FileInfo(file).Length;
                Func<int> CalcPieceSize = () =>
                {
                    // Starting at 256 KiB, the size doubles until the file splits into fewer than
                    // 1250 pieces or reaches the 4 MiB cap. For example, a 1 GiB file gives 4097
                    // pieces at 256 KiB and 2049 at 512 KiB, then stops at 1 MiB with 1025.
                    int pieceSize = 1024 * 256;
                    while (pieceSize < 1024 * 1024 * 4)
                    {
                        if ((int)(fileLength / pieceSize) + 1 < 1250)
                        {
                            break;
                        }
                        pieceSize *= 2;
                    }
                    return pieceSize;
                };

                // This test is a substring match on the separator-normalised path.
                if (!SanitizePath(file).Contains(baseDir))
                {
                    throw new DirectoryNotFoundException("File not in BaseDir.");
                }

                string rpath = SanitizePath(file).Replace(baseDir, "");
                string torrentFile = Path.Combine(outputDir, rpath) + ".torrent";
                int pieceSize = CalcPieceSize();

                Log.Add("Creating Torent file: " + rpath
                    + " length: " + fileLength
                    + " pieceSize: " + pieceSize);

                var torrentGen = new Brivonix.Torrent.TorrentGenerator();
                torrentGen.SetPieceSize(pieceSize);
                if (!torrentGen.Generate(file, torrentFile))
                {
                    throw new Exception("Failed to generate torrent file");
                }
                Files.Add(torrentFile);
            }
        }

        private string SanitizePath(string path)
        {
            return path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        }
    }
}

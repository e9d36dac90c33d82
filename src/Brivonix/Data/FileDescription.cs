using System;
using System.IO;

// Variation of file object we use for downloading, checking and unpacking.
namespace Brivonix.Data
{
   // A FileDescription object contains all the information necessary to get and test a file.
   public class FileDescription
   {
      // Relative path of file.
      public String Name { get; private set; }

      // Size in bytes of file.
      public long Size { get; private set; }

      // Packer, if any applied.
      public ICodec Codec { get; set; }

      // Archive, if any applied.
      public IArchive Archive { get; set; }

      // Size of compressed file.
      public long CompressedSize { get; set; }

      // Full pathname of file.
      public String FullPath { get; set; }

      // Userfriendly form of name.
      public String Description { get; set; }

      // Constructor.
      public FileDescription(String name, long size)
      {
         Name = name;
         // Size is the uncompressed size; CompressedSize is set separately and is zero until
         // assigned.
         Size = size;
      }

      // Printable version of us.
      public override String ToString()
      {
         // Only the last path component is shown, e.g. "a\b\c.dat" prints as "c.dat".
         return Path.GetFileName(Name);
      }

      // Create a test target based on the data for a file.
      public static FileDescription CreateFromFile(String filename)
      {
         FileInfo info = new FileInfo(filename);
         // FileInfo.Length throws FileNotFoundException when the file does not exist, so the file
         // must already be present.
         return new FileDescription(filename, info.Length) { FullPath = filename };
      }
   }
}

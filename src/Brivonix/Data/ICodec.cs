using System;
using System.IO;

namespace Brivonix.Data
{
   // Implement to provide a compression/decompression method.
   public abstract class ICodec
   {
      // Directory we can use to put temporary files.
      protected String tempDir_;

      // Directory containing (decompression) scripts.
      protected String scriptDir_;

      // Object containing us.
      protected ICompressionManager objects_;

      // Filename extension for compressed file.
      public String CompressExtension { get; protected set; }

      // Filename extension for decompressed file.
      public String DecompressExtension { get; protected set; }

      // Special file header to identify algorithm.
      public Byte[] CompressId { get; protected set; }
      
      // Value indicating priorty when decompressing.
      public UInt32 Priority { get; protected set; }

      // Result extension of compress/decompress.
      public String Extension(Boolean compress)
      {
         // true selects the compressed extension and false the decompressed one.
         if (compress)
            return CompressExtension;
         return DecompressExtension;
      }

      protected ICodec()
      {
         // Zero is the default decompression priority until a subclass sets its own.
         this.Priority = 0;
      }

      // Initialisation handler.
      public virtual void Initialize(String tempDir, String scriptDir, ICompressionManager owner)
      {
         // Subclasses that override this should call it so the temp and script directories and the
         // owner are stored.
         tempDir_ = tempDir;
         scriptDir_ = scriptDir;
         objects_ = owner;
      }

      // Work out basic things about a file that we'd need to make a copy of it.
      public virtual void Analyse(FileDescription desc)
      {
         // Analysis at this level only records that this codec applies to the file; subclasses add
         // the rest.
         desc.Codec = this;
      }

      // Compress the input file.
      public abstract String Compress(String srcFile, String outputFilename, String qualityDir);

      // Decompress a file.  Specify output file to contain the data.
      public abstract String Decompress(String srcFile, String outputFilename);
   }

   // Interface for direct streaming for efficiency.
   public abstract class IStreamCodec : ICodec
   {
      // Decompress to the specified output file.
      public abstract void Decompress(Stream dataIn, Stream dataOut);
   }
}

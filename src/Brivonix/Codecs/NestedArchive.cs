using System;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using Brivonix.Data;
using Brivonix.Utils;

namespace Brivonix.Codecs
{
   // Classes to encapsulate data stored in an encrypted archive.  This makes it
   // look the same as a standard archive for the rest of the world - all the
   // access methods should be applicable to either,

   // Encrypted archive provider.
   public abstract class NestedArchiveCodec : IArchiveCodec
   {
      // Name of encrypted archive with file encoding information.
      public abstract String Extension { get; }

      // Open a stream to use this class to decrypt.
      public abstract Stream GetCodecStream(Stream inStream);

      // Settable Properties

      // Directory we can use to put temporary files.
      internal String TempDir { get; private set; }

      // Directory we keep external scripts - executables.
      internal String ScriptDir { get; private set; }

      // Owner of this object.
      internal ICompressionManager Owner { get; private set; }

      // Stream decryption class.
      public ICodec Codec { get; protected set; }

      // Raw Archive class used underneath.
      public IArchiveCodec BaseArchiver { get; protected set; }

      // Initialise this object.
      public void Initialize(String tempDirName, String scriptDirName, ICompressionManager owner)
      {
         TempDir = tempDirName;
         ScriptDir = scriptDirName;
         Owner = owner;
         // Codec and BaseArchiver must already be set by the subclass before this runs, or these
         // calls throw on null.
         Codec.Initialize(tempDirName, scriptDirName, owner);
         BaseArchiver.Initialize(tempDirName, scriptDirName, owner);
      }

      // Open an archive.
      public IArchive Open(String archName)
      {
         // The file stream opened here is handed to the archive, which closes it with itself.
         return new NestedArchive(File.OpenRead(archName), archName, this, true);
      }

      // Open a stream archive.
      public IArchive OpenStream(Stream archStream, String archName)
      {
         return new NestedArchive(archStream, archName, this);
      }

      // Pack up a source directory using the base archiver, then encode it.
      public virtual void Pack(String srcDir, String destArch, IDictionary<String,String> options)
      {
         String baseName = destArch;
         // Strips a trailing codec extension so "a.enc" and "a" both give the base name "a", and
         // the output never ends up as "a.enc.enc".
         if (baseName.EndsWith(Extension))
            baseName = destArch.Substring(0, destArch.Length - Extension.Length);
         String destName = baseName + Extension;
         // Removes a stale output first, since File.Move throws if the destination already exists.
         if (File.Exists(destName))
            File.Delete(destName);
         BaseArchiver.Pack(srcDir, baseName, options);
         // The base archiver appends its own extension to baseName, so the packed file is found by
         // rebuilding that name here.
         String packedName = baseName + BaseArchiver.Extension;
         // The codec's returned path is moved onto destName; the intermediate packed archive is
         // deleted after the move.
         File.Move(Codec.Compress(packedName, packedName + Codec.DecompressExtension, ""), destName);
         File.Delete(packedName);
         Log.Add("Created " + destName);
      }
   }

   // An individual encrypted archive.
   public class NestedArchive : IArchive
   {
      public String Name { get; private set; }

      private String archiveName_;
      private String interFile_;

      private IArchive baseArchive_;

      // Streams the archive opened itself, closed with it.
      private Stream archStream_;
      private Stream codecStream_;

      // Constructor.
      internal NestedArchive(Stream archStream, String archName, NestedArchiveCodec owner, bool ownsStream = false)
      {
         Name = archName;
         if (ownsStream)
            archStream_ = archStream;
         String tempDir = owner.Owner.TempPath(archName);
         // The intermediate file sits in the per-archive temp path, named after the archive plus
         // the base archiver's extension, e.g. "data.zip" for "data.enc".
         interFile_ = Path.Combine(tempDir, Path.GetFileNameWithoutExtension(archName) + owner.BaseArchiver.Extension);
         // The copy of the encoded archive takes the intermediate name plus the codec's
         // decompressed extension; Dispose deletes both files.
         archiveName_ = interFile_ + owner.Codec.DecompressExtension;
         Stream codecStream = null;
         try
         {
            // Streaming path: this is tried first, and either call may throw
            // NotImplementedException to select a file-based fallback below.
            codecStream = owner.GetCodecStream(archStream);
            if (ownsStream)
               codecStream_ = codecStream;
            baseArchive_ = owner.BaseArchiver.OpenStream(codecStream, archName);
         }
         catch(NotImplementedException)
         {
            // Work out which methods are supported and try those.
            IStreamCodec isc = owner.Codec as IStreamCodec;
            FileStream fs = archStream as FileStream;
            // Each fallback writes the intermediate file into the temp directory.
            if (fs != null || isc != null || codecStream != null)
            {
               if (!Directory.Exists(tempDir))
                  Directory.CreateDirectory(tempDir);
            }
            // The codec stream exists, so the base archiver could not read it directly; it is
            // spooled to the intermediate file and opened from there.
            if (codecStream != null)
            {
               using (Stream fileStream = File.Create(interFile_))
                  codecStream.CopyTo(fileStream);
               baseArchive_ = owner.BaseArchiver.Open(interFile_);
            }
            else if (isc != null)
            {
               using (Stream fileStream = File.Create(interFile_))
                  isc.Decompress(archStream, fileStream);
               baseArchive_ = owner.BaseArchiver.Open(interFile_);
            }
            else if (fs != null)
            {
               // The copy below reads from archName, so this only holds when the stream really is
               // that file.
               Trace.Assert(fs.Name == archName);
               // Removes any leftover copy so File.Copy does not fail on an existing file.
               File.Delete(archiveName_);
               File.Copy(archName, archiveName_);
               owner.Codec.Decompress(archiveName_, interFile_);
               baseArchive_ = owner.BaseArchiver.Open(interFile_);
            }
            else
               throw new NotImplementedException();
         }
      }

      ~NestedArchive()
      {
         // Dispose(false) leaves the managed base archive and streams alone, as they may already
         // be finalized.
         Dispose(false);
      }

      // Returns enumarator of contained files.
      public IEnumerable<IArchiveItem> List()
      {
         return baseArchive_.List();
      }

      // Decrypt to underlying source files.
      public void Unpack(String destDir)
      {
         baseArchive_.Unpack(destDir);
      }

      // Close object and temporary file.
      public void Close()
      {
         Dispose();
      }

      // IDisposable - Clean-up managed resources.
      public void Dispose()
      {
         Dispose(true);
         // The finalizer is suppressed so the cleanup does not run a second time.
         GC.SuppressFinalize(this);
      }

      // Dispose of child files.
      protected virtual void Dispose(bool disposing)
      {
         if (disposing)
         {
            if (baseArchive_ != null)
               baseArchive_.Close();   // Free this first as it may have moved files around.
            if (codecStream_ != null)
               codecStream_.Close();
            if (archStream_ != null)
               archStream_.Close();
            try
            {
               // File.Delete does not throw for a missing file, so an archive that never produced
               // these files still disposes quietly.
               File.Delete(interFile_);
            }
            catch
            {
               // Ignore - no need to care about a leftover temp file.
            }
            try
            {
               File.Delete(archiveName_);
            }
            catch
            {
               // Ignore - no need to care about a leftover temp file.
            }
         }
      }
   }
}

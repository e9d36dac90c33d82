using System;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;

// Declarations to deal with encrypted archives.
// Defines interfaces to common interfaces that are immutable.
namespace Brivonix.Data
{

   // List of return values from program.
   public enum ErrorCode : int
   {
      // Intended to use null to indicate an undefined error code.
      DefaultError = 0,   // Corresponds to null or 0.  Should be unused.

      /// <summary>
      /// The {0} placeholders in these descriptions are format arguments, so callers must supply
      /// that many values when formatting.
      /// </summary>
      [Description("Unknown Application: {0}"), Brivonix.Utils.Localization("Error_UnknownApplication")]
      UnknownApplication = 1,

      [Description("No files to download"), Brivonix.Utils.Localization("Error_NoFiles")]
      NoFilesToDownload = 2,

      [Description("There is a problem with the network.  We will keep trying to connect."), Brivonix.Utils.Localization("Error_NetworkProblem")]
      NetworkError = 3,

      /// <summary>
      /// Despite the name, this text is written for the user, who sees a download problem rather
      /// than a checksum failure.
      /// </summary>
      [Description("There is a network problem downloading the files."), Brivonix.Utils.Localization("Error_Checksum")]
      ChecksumError = 4,

      [Description("Missing Argument: {0}"), Brivonix.Utils.Localization("Error_MissingArgument")]
      MissingArguments = 5,

      [Description("Fatal unpacking Error: See the log for details"), Brivonix.Utils.Localization("Error_Unpacking")]
      UnpackError = 6,

      [Description("An error occurred whilst trying to access the Internet via your proxy server."), Brivonix.Utils.Localization("Error_WebProxy")]
      ProxyError = 7,

      [Description("There is not enough space to install {0} on drive {1}.  Please free up some hard drive space or install to a different drive."), Brivonix.Utils.Localization("Error_NotEnoughInstallSpace")]
      InstallSpaceError = 8,

      [Description("There is not enough space to download files.  Please free up some hard drive space on {0}."), Brivonix.Utils.Localization("Error_NotEnoughDownloadSpace")]
      DownloadSpaceError = 9,

      [Description("There is a problem with the configuration of this installer."), Brivonix.Utils.Localization("Error_Configuration")]
      ConfigError = 10,

      [Description("Fatal Error: No encrypted file patterns found"), Brivonix.Utils.Localization("Error_MissingFileFilterPatterns")]
      MissingFileFilterPatterns = 11,

      /// <summary>
      /// Value and text are user-facing; keep numbers fixed, since the enum lists the program's
      /// return values.
      /// </summary>
      [Description("The remote server returned an error (403 Forbidden).  Possible cause, incorrect time on machine."), Brivonix.Utils.Localization("NetworkError_Forbidden")]
      HttpForbidden = 12,

      /// <summary>
      /// This localization key uses the "PeeringError_" prefix rather than "Error_", unlike most
      /// others.
      /// </summary>
      [Description("The remote server returned no data."),Brivonix.Utils.Localization("PeeringError_Fail")]
      PeeringFail = 13,

      [Description("Drive {0} isn't ready."), Brivonix.Utils.Localization("Error_DriveNotReady")]
      DriveNotReady = 14,

      /// <summary>
      /// The last member has no trailing comma; add one when appending new codes and keep the
      /// values sequential.
      /// </summary>
      [Description("Drive {0} is a removable drive.  Please install to a different drive."), Brivonix.Utils.Localization("Error_NonFixedDrive")]
      NonFixedDrive = 15
   };

   // Basic primitives for compression.

   // Method for unpacking a single file.
   public interface IArchiveItem
   {
      // The relative path of the filename.
      String Name { get; }

      // The size of the file.
      Int64 Size { get; }

      // Extract the file to a directory preserving the relative path.  Returns full path credted.
      String Extract(String destDir);

      // Extract the file to a stream
      void Extract(Stream destStream);
   }

   // Class containing methods to unpack an archive.
   public interface IArchive : IDisposable
   {
      // The filename of the source file.
      String Name { get; }

      // Gets details of contained files.
      IEnumerable<IArchiveItem> List();

      // UnPacks files relative to a directory.
      void Unpack(String destDir);

      // Close object cleanly.
      void Close();
   }

   // Phyical implementation of which single-mode archive codec to use.
   public interface IArchiveCodec
   {
      // Preferred extension for archive.
      String Extension { get; }

      // Directry initialisation.
      void Initialize(String tempDirName, String scriptDirName, ICompressionManager owner);

      // Open and existing archive.
      IArchive Open(String archName);

      // Open an archive from a stream.  Name is just for validation.
      IArchive OpenStream(Stream archStream, String archName);

      // Create and existing archive source from a source dir.  Packing options are an optional argument.
      void Pack(String srcDir, String destArch, IDictionary<String, String> options = null);
   }
}

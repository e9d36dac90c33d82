namespace Brivonix.Data
{
   // Interface used to pass information that a codec may need.
   public interface ICompressionManager
   {
      // Helper to create a temporary version of a file.
      string TempPath(string filename);
   }
}

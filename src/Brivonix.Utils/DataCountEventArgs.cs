using System;
namespace Brivonix.Utils {
    /// <summary>
    /// The number of bytes moved since the previous event.
    /// </summary>
    public class DataCountEventArgs : EventArgs {
        public DataCountEventArgs(long byteCount) {
            ByteCount = byteCount;
        }
        public long ByteCount { get; private set; }
    }
}

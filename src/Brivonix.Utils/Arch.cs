namespace Brivonix.Utils {
    /// <summary>
    /// Processor architecture. The names travel over WCF, so they must stay as they are.
    /// </summary>
    public enum Arch {
        Unknown = 0,
        x86 = 1,
        x64 = 2
    }
}

/*
 * Maps architecture names and ProcessorArchitecture values onto Arch, and anything it does not
 * recognise becomes Arch.Unknown. FromOS looks only at whether the operating system is 64-bit, not
 * at the process.
 */
using System;
using System.Reflection;

namespace Brivonix.Utils
{
    public static class ArchHelpers
    {
        public static Arch From(string arch)
        {
            if (string.Equals(arch, "x86", StringComparison.OrdinalIgnoreCase))
            {
                return Arch.x86;
            }

            // The comparisons ignore case and both "amd64" and "x64" give x64, so "AMD64" also
            // maps to Arch.x64.
            if (string.Equals(arch, "amd64", StringComparison.OrdinalIgnoreCase))
            {
                return Arch.x64;
            }

            if (string.Equals(arch, "x64", StringComparison.OrdinalIgnoreCase))
            {
                return Arch.x64;
            }

            return Arch.Unknown;
        }

        public static Arch From(ProcessorArchitecture arch)
        {
            switch (arch)
            {
                case ProcessorArchitecture.X86:
                    return Arch.x86;
                case ProcessorArchitecture.Amd64:
                    return Arch.x64;
            }

            return Arch.Unknown;
        }

        public static Arch FromOS()
        {
            // A 64-bit OS gives x64 even when the current process is 32-bit, and every other OS is
            // x86, so this never returns Unknown.
            if (Environment.Is64BitOperatingSystem)
            {
                return Arch.x64;
            }

            return Arch.x86;
        }
    }
}

using System;
using System.IO;
using Microsoft.Win32;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Brivonix.Tests.Delivery
{
    /// <summary>
    /// Moves HKLM to a temporary folder before anything touches the registry (Mono reads
    /// MONO_REGISTRY_PATH once per domain) and points Delivery.Utils.ResourcePath, read once by its
    /// static initializer, at Resources through Runtime\InstallPath. It runs as the assembly's first
    /// class is set up; Mono does not make other threads wait for that, so a test that touches the
    /// registry or Delivery.Utils calls Ensure first.
    /// </summary>
    internal static class TestRegistry
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "brivonix-" + Guid.NewGuid().ToString("N"));
        public static readonly string Resources = Path.Combine(Root, "resources");

        static TestRegistry()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Directory.CreateDirectory(Resources);
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Brivonix\Runtime"))
                key.SetValue("InstallPath", Resources);
            AppDomain.CurrentDomain.DomainUnload += (s, e) => Directory.Delete(Root, true);
        }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Ensure() { }
    }
}

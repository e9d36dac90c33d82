using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Brivonix.Delivery;
using Xunit;

namespace Brivonix.Tests.Delivery
{
    using Utils = Brivonix.Delivery.Utils;

    public class DeliveryTests
    {
        public DeliveryTests()
        {
            // Runs before every test, since xUnit makes a new instance for each one.
            TestRegistry.Ensure();
        }

        [Fact]
        public void RegistryHelpersRoundTrip()
        {
            // A unique app name keeps runs from sharing registry values.
            string app = "t" + Guid.NewGuid().ToString("N");
            // "notset" is returned while no gTID value exists.
            Assert.Equal("notset", Utils.GetGTID(app));
            Utils.SetRegistryValue(app, "gTID", Utils.RegistryOptions.MachineOnly, "g1");
            Utils.SetRegistryValue(app, "Flag", Utils.RegistryOptions.MachineOnly, true);
            Assert.Equal("g1", Utils.GetGTID(app));
            Assert.True(Utils.GetRegistryValue<bool>(app, "Flag", Utils.RegistryOptions.MachineOnly));
            Utils.DeleteRegistryValue(app, "gTID", Utils.RegistryOptions.MachineOnly);
            Assert.Equal("notset", Utils.GetGTID(app));
            try
            {
                // false marks a dev install; with dev mode on it no longer reads as dev, and
                // reporting with true turns dev mode off.
                Utils.ReportAppInstall(app, false);
                Assert.True(Utils.IsAppInstallDev(app));
                Utils.EnableDevMode(true);
                Assert.True(Utils.DevMode());
                Assert.False(Utils.IsAppInstallDev(app));
                Utils.ReportAppInstall(app, true);
                Assert.False(Utils.DevMode());
                Assert.False(Utils.IsAppInstallDev(app));
            }
            finally
            {
                // DevMode lives in HKCU, which MONO_REGISTRY_PATH does not move
                Utils.DeleteRegistryValue("", "DevMode", Utils.RegistryOptions.UserOnly);
            }
        }

        [Fact]
        public void ExeLocationLooksInResourceFolderThenArchFolder()
        {
            string name = Guid.NewGuid().ToString("N") + ".dll";
            Assert.Equal(TestRegistry.Resources, Utils.ResourcePath);
            // A name found in neither folder gives null.
            Assert.Null(Utils.ExeLocation(name));
            string arch = Path.Combine(TestRegistry.Resources, Environment.Is64BitProcess ? "x64" : "x86", name);
            Directory.CreateDirectory(Path.GetDirectoryName(arch));
            File.WriteAllBytes(arch, new byte[0]);
            Assert.Equal(arch, Utils.ExeLocation(name));
            string root = Path.Combine(TestRegistry.Resources, name);
            File.WriteAllBytes(root, new byte[0]);
            // A copy in the resource folder wins over the one in the arch folder.
            Assert.Equal(root, Utils.ExeLocation(name));
        }

        [Fact]
        public void SecondAcquireOfHeldMutexReturnsNullAfterWait()
        {
            string name = "BrivonixTest" + Guid.NewGuid().ToString("N");
            using (SimpleMutex held = SimpleMutex.Acquire(name, TimeSpan.Zero))
            {
                Assert.NotNull(held);
                // Proves an OS mutex exists under the plain name.
                using (Mutex.OpenExisting(name)) { }
                var watch = Stopwatch.StartNew();
                // The 300 ms wait must really be spent; 250 leaves room for timer granularity.
                Assert.False(OnOtherThread(name, TimeSpan.FromMilliseconds(300)));
                Assert.True(watch.ElapsedMilliseconds >= 250);
            }
            // Disposing released the mutex, so a zero-wait acquire now succeeds.
            Assert.True(OnOtherThread(name, TimeSpan.Zero));
        }

        /// <summary>
        /// A mutex can be taken again by the thread that owns it, so the second acquire has to come
        /// from another thread.
        /// </summary>
        private static bool OnOtherThread(string name, TimeSpan wait)
        {
            bool acquired = false;
            var thread = new Thread(() =>
            {
                using (SimpleMutex m = SimpleMutex.Acquire(name, wait))
                    acquired = m != null;
            });
            thread.Start();
            thread.Join();
            return acquired;
        }
    }
}

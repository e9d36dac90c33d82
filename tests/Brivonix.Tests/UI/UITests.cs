/*
 * Checks two UI rules. Every public static ErrorCode field with a localisation key must read the
 * same text from the strings resource as its Description attribute. The run-once guard must report
 * acquired only while the named mutex is held.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using Brivonix.Data;
using Brivonix.Delivery;
using Brivonix.UI;
using Brivonix.UI.Localisation;
using Brivonix.Utils;
using Xunit;

namespace Brivonix.Tests.UI
{
    public class UITests
    {
        [Fact]
        public void EveryErrorCodeKeyReadsItsTextFromStrings()
        {
            foreach (FieldInfo f in typeof(ErrorCode).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var key = f.GetCustomAttribute<LocalizationAttribute>();
                if (key != null)
                    Assert.Equal(f.GetCustomAttribute<DescriptionAttribute>().Description, strings.ResourceManager.GetString(key.ResourceKey));
            }
        }

        [Fact]
        public void GuardIsSeenOnlyWhileHeld()
        {
            using (SimpleMutex.Acquire("GameSessionsRunOnceInstance", TimeSpan.Zero))
                Assert.True(RunOnce.IsAcquired());
            // Disposing the mutex at the end of the using statement releases it, so the guard must
            // read as free again.
            Assert.False(RunOnce.IsAcquired());
        }
    }
}

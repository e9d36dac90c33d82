/*
 * Builds a runner for an app id and command-line arguments, enabling staging mode when requested.
 */
using System.Linq;
using Brivonix.Data;

namespace Brivonix.Demo
{
    public static class GSRunner
    {
        public static Data.GSRunner Launch(string appId, string[] cmdArgs)
        {
            var instance = new Data.GSRunner(appId, cmdArgs);
            // Matches whole arguments exactly and case-sensitively.
            if (cmdArgs.Contains("staging"))
            {
                instance.SetStaging();
            }
            return instance;
        }
    }
}

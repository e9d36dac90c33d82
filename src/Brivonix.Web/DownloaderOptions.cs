/*
 * Combinable bit flags that select download behaviour.
 */
using System;

namespace Brivonix.Web
{
    [Flags]
    public enum DownloaderOptions
    {
        None = 0,
        UseCache = 1 << 0,
        StreamOnly = 1 << 1,
        SetLanguage = 1 << 2,
        ContentLengthRequired = 1 << 3,
        /// <summary>
        /// CheckCache shares bit 0 with UseCache, so the two values are equal and cannot be told
        /// apart.
        /// </summary>
        CheckCache = UseCache,
        Direct = 1 << 4,
        ReportConnectProgress = 1 << 5
    }
}

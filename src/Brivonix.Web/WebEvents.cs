/*
 * Event data for authentication errors, and an exception type for peering failures.
 */
using System;

namespace Brivonix.Web
{
    public sealed class AuthErrorArgs : EventArgs
    {
        public AuthSettingsInfo Realm { get; set; }
    }


    public sealed class PeeringFailException : Exception
    {
        public PeeringFailException() { }
    }
}

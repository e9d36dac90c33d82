/*
 * Tests whether an exception is a WebException with an HttpWebResponse carrying a given status
 * code, with a shortcut for 407 proxy authentication failures.
 */
using System;
using System.Net;

namespace Brivonix.Web
{
    public static class Helpers
    {
        public static bool IsProxyFailure(Exception e)
        {
            return IsHttpCode(e, HttpStatusCode.ProxyAuthenticationRequired);
        }

        public static bool IsHttpCode(Exception e, HttpStatusCode code)
        {
            var ex = e as WebException;
            if (ex == null)
            {
                return false;
            }
            // Failures that carry no HTTP response, such as a failed connection, return false.
            var resp = ex.Response as HttpWebResponse;
            if (resp == null)
            {
                return false;
            }
            return resp.StatusCode == code;
        }

    }
}

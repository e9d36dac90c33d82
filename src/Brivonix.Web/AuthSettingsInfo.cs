/*
 * Pulls authentication details out of a web response that challenged a request: the server root,
 * host and port, the auth scheme and the realm, plus a settable credential to answer it. The
 * constructor reads the WWW-Authenticate values, falling back to Proxy-Authenticate, and takes the
 * first value that names a realm. A response that is not an HttpWebResponse leaves every property
 * null, and any parsing error is swallowed, keeping whatever was already set.
 */
using System;
using System.Net;

namespace Brivonix.Web
{
    public class AuthSettingsInfo
    {

        public Uri UriPath { get; private set; }
        public string Server { get; private set; }

        public string Realm { get; private set; }

        public string AuthType { get; private set; }

        public NetworkCredential Credential { get; set; }

        public AuthSettingsInfo(WebResponse we)
        {
            var hwr = we as HttpWebResponse;
            if (hwr == null)
                return;

            var ub = new UriBuilder(hwr.ResponseUri);
            // Clearing the path keeps only scheme, host and port, so UriPath identifies the server
            // rather than the page.
            ub.Path = "";
            UriPath = ub.Uri;

            try
            {
                Server = hwr.ResponseUri.Host + ":" + hwr.ResponseUri.Port;
                var auth = hwr.Headers.GetValues("WWW-Authenticate");
                if (auth == null)
                    auth = hwr.Headers.GetValues("Proxy-Authenticate");

                if (auth != null)
                {
                    foreach (var line in auth)
                    {
                        var idx = line.IndexOf("realm=", StringComparison.OrdinalIgnoreCase);
                        if (idx >= 0)
                        {
                            // For Basic realm="files", idx is 6, so AuthType is Basic without the
                            // space before realm. Adding 7 then skips realm= and the opening
                            // quote, leaving Realm as files.
                            AuthType = line.Substring(0, idx - 1);
                            idx += 7;
                            int idx2 = line.IndexOf('"', idx);
                            if (idx2 >= 0)
                            {
                                Realm = line.Substring(idx, idx2 - idx);
                                break;
                            }
                        }
                    }
                    if (string.IsNullOrEmpty(AuthType))
                    {
                        // No value named a realm, so the whole first challenge value is used as
                        // the scheme.
                        AuthType = auth[0];
                    }
                }
            }
            catch (Exception)
            {
            }
        }

    }
}

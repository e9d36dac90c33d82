/*
 * Declares two callbacks that receive authentication error details, one for proxy authentication
 * errors and one for other authentication errors.
 */
namespace Brivonix.Web
{
    public interface IDownloadErrorHandler
    {
        void ProxyAuthError(AuthErrorArgs e);
        void AuthError(AuthErrorArgs e);
    }
}

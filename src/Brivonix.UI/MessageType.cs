/*
 * Defines four message kinds: error, information, and two question styles.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace Brivonix.UI
{
    public enum MessageType
    {
        Error,
        Info,
        YesNoQuestion,
        ContinueCancelQuestion
    }
}

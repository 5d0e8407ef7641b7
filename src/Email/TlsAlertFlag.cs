/*
 * Alert levels with their wire values: 1 for warning, 2 fatal.
 */
namespace Evneno.Email
{
    internal enum TlsAlertFlag
    {
        alfWarning = 1,
        alfFatal = 2
    }
}

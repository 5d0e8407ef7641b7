/*
 * TLS record content types; the numbers 20–23 match the TLS record layer.
 */
namespace Evneno.Email
{
    internal enum TlsContentType
    {
        ctChangeCipherSpec = 20,
        ctAlert = 21,
        ctHandshake = 22,
        ctApplicationData = 23,
    }
}

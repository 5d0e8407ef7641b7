/*
 * Compression methods; only the null method is listed.
 */
namespace Evneno.Email
{
    internal enum TlsCompressionMethod
    {
        Null
    }
}

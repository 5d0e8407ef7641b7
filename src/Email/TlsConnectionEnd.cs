/*
 * Which side of a TLS connection this is: server or client.
 */
namespace Evneno.Email
{
    internal enum TlsConnectionEnd
    {
        ceServer,
        ceClient
    }
}

/*
 * TLS handshake message codes. The first three are 0–2, htCertificate is 11, the following ones
 * run 12–16, and htFinished is 20.
 */
namespace Evneno.Email
{
    internal enum TlsHandshakeType
    {
        htHelloRequest,
        htClientHello,
        htServerHello,
        htCertificate = 11,
        htServerKeyExchange,
        htCertificateRequest,
        htServerHelloDone,
        htCertificateVerify,
        htClientKeyExchange,
        htFinished = 20
    }
}

/*
 * Alert descriptions numbered as TLS sends them in the alert's description byte. NoAlert, 0,
 * stands for the absence of any alert rather than a protocol code.
 */
namespace Evneno.Email
{
    internal enum TlsAlertType
    {
        NoAlert = 0,
        alUnexpectedMessage = 10,
        alBadRecordMAC = 20,
        alDecryptionFailed = 21,
        alRecordOverflow = 22,
        alDecompressionFailure = 30,
        alHandshakeFailure = 40,
        alBadCertificate = 42,
        alUnsupportedCertificate = 43,
        alCertificateRevoked = 44,
        alCertificateExpired = 45,
        alCertificateUnknown = 46,
        alIllegalParameter = 47,
        alUnknownCA = 48,
        alAccessDenied = 49,
        alDecodeError = 50,
        alDecryptError = 51,
        alExportRestriction = 60,
        alProtocolVersion = 70,
        alInsufficientSecurity = 71,
        alInternalError = 80,
        alUserCancelled = 90,
        alNoRenegotiation = 100
    }
}

/*
 * MAC hash algorithm choices, numbered 0–2.
 */
namespace Evneno.Email
{
    internal enum TlsMacAlgorithm
    {
        MD5,
        SHA,
        SHA256
    }
}

namespace Evneno.Email
{
    // If we do not include the value explicitly, the auto-assigned integer values will not match
    // the values in the .H file. So we do it explicitly...
    internal enum TlsExceptionType
    {
        /// <summary>
        /// Any new member also needs an explicit value for the same reason.
        /// </summary>
        memory = 0,
        winsock = 1,
        smtp = 2,
        tls = 3,
        cryptoapi = 4,
        sha1 = 5,
        md5 = 6
    }
}

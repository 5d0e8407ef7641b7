namespace Evneno.Email
{
    internal enum TlsContentType
    {
        ctChangeCiherSpec = 20,
        ctAlert = 21,
        ctHandshake = 22,
        ctApplicationData = 23,
    }
}

/*
 * String names of the supported curves, for passing to the constructor.
 */
namespace Evneno.Email
{
    public static class EllipticCurveNames
    {
        public const string Secp256K1 = "secp256k1";
        public const string Secp256R1 = "secp256r1";
    }
}

/*
 * Does affine point arithmetic on short Weierstrass curves over a prime field. The factory builds
 * a curve from hex domain parameters, and a calculator bound to one curve multiplies points by
 * scalars through repeated addition. Every coordinate it returns is reduced into [0, P), and the
 * point at infinity is null, which Add both accepts and returns.
 */
using System;
using System.Globalization;
using System.Numerics;

namespace Evneno.Email
{
    /// <summary>
    /// A curve y^2 = x^3 + ax + b over the prime field of P, with its base point G.
    /// </summary>
    public class EllipticCurve
    {
        public readonly BigInteger P;
        public readonly BigInteger A;
        public readonly BigInteger B;
        public readonly EllipticCurvePoint G;
        public readonly int LengthInBits;

        public EllipticCurve(BigInteger p, BigInteger a, BigInteger b, EllipticCurvePoint g, int lengthInBits)
        {
            P = p;
            A = a;
            B = b;
            G = g;
            LengthInBits = lengthInBits;
        }
    }

    public class EllipticCurvePoint
    {
        public readonly BigInteger X;
        public readonly BigInteger Y;

        public EllipticCurvePoint(BigInteger x, BigInteger y)
        {
            X = x;
            Y = y;
        }
    }

    public class EllipticCurveCalculator
    {
        private readonly EllipticCurve _curve;

        public EllipticCurveCalculator(EllipticCurve curve)
        {
            _curve = curve;
        }

        // k * point by double-and-add, for any k >= 1; null stands for the point at infinity
        public EllipticCurvePoint ScalarMult(BigInteger k, EllipticCurvePoint point)
        {
            // Bits of k are read from the lowest up, doubling addend each step. For k = 5 (binary
            // 101), result becomes P, addend goes to 2P and then 4P, and result becomes P + 4P =
            // 5P. A k of zero or less returns null.
            EllipticCurvePoint result = null;
            EllipticCurvePoint addend = point;

            for (; k > 0; k >>= 1)
            {
                if (!k.IsEven)
                    result = Add(result, addend);
                addend = Add(addend, addend);
            }
            return result;
        }

        private EllipticCurvePoint Add(EllipticCurvePoint p, EllipticCurvePoint q)
        {
            if (p == null)
                return q;
            if (q == null)
                return p;

            BigInteger lambda;
            if (p.X == q.X)
            {
                // For points on the curve, equal x with y-values summing to 0 mod P means q is -p,
                // or p doubled with y = 0, so the sum is infinity. Otherwise equal x means the
                // same point, and the tangent slope is used.
                if (Mod(p.Y + q.Y) == 0)
                    return null;
                lambda = Mod((3 * p.X * p.X + _curve.A) * Inverse(2 * p.Y));
            }
            else
                lambda = Mod((q.Y - p.Y) * Inverse(q.X - p.X));

            BigInteger x = Mod(lambda * lambda - p.X - q.X);
            return new EllipticCurvePoint(x, Mod(lambda * (p.X - x) - p.Y));
        }

        private BigInteger Mod(BigInteger value)
        {
            // The C# remainder keeps the dividend's sign, so -3 mod 7 comes out as -3 and is
            // lifted to 4.
            BigInteger result = value % _curve.P;
            return result.Sign < 0 ? result + _curve.P : result;
        }

        private BigInteger Inverse(BigInteger value)
        {
            // By Fermat's little theorem, value^(P-2) mod P is the inverse for prime P. A value
            // that is 0 mod P yields 0.
            return BigInteger.ModPow(Mod(value), _curve.P - 2, _curve.P);
        }
    }

    public static class EllipticCurveFactory
    {
        // Domain parameters of SEC 2
        public static EllipticCurve Create(string curveName)
        {
            switch (curveName)
            {
                case EllipticCurveNames.Secp256R1:
                    return Create("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF",
                        "FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFC",
                        "5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B",
                        "6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296",
                        "4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5");
                case EllipticCurveNames.Secp256K1:
                    return Create("FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFC2F",
                        "0",
                        "7",
                        "79BE667EF9DCBBAC55A06295CE870B07029BFCDB2DCE28D959F2815B16F81798",
                        "483ADA7726A3C4655DA4FBFC0E1108A8FD17B448A68554199C47D08FFB10D4B8");
                default:
                    throw new ArgumentException("Unsupported elliptic curve " + curveName + ".");
            }
        }

        private static EllipticCurve Create(string p, string a, string b, string gx, string gy)
        {
            // Both supported curves are 256-bit.
            return new EllipticCurve(Parse(p), Parse(a), Parse(b), new EllipticCurvePoint(Parse(gx), Parse(gy)), 256);
        }

        private static BigInteger Parse(string hex)
        {
            // The leading 0 keeps hex with a high first digit, such as FFFF..., from being parsed
            // as a negative two's-complement number.
            return BigInteger.Parse("0" + hex, NumberStyles.HexNumber);
        }
    }
}

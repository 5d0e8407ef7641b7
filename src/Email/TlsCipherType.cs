/*
 * Whether a cipher works as a stream or in blocks.
 */
namespace Evneno.Email
{
    internal enum TlsCipherType
    {
        Stream,
        Block
    }
}

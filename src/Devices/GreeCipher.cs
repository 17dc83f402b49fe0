/*
 * Numbers cipher variants V1 and V2 explicitly as 1 and 2, so integer casts map directly.
 */
namespace SOLNOTEC.Devices
{
    public enum GreeCipher
    {
        V1 = 1,
        V2 = 2
    }
}

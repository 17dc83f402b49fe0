/*
 * Snow-melt modes: unknown, off, idle, or actively melting.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECSnowMeltMode
    {
        unknown, off, idle, melting
    }
}

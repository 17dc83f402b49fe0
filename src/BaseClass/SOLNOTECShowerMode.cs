/*
 * Shower modes running from off through adjusting to ready or paused.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECShowerMode
    {
        unknown, off, adjusting, almostReady, ready, paused
    }
}

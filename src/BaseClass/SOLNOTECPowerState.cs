/*
 * Power states, including the transitions between on and off.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECPowerState
    {
        off, poweringOn, on, poweringOff
    }
}

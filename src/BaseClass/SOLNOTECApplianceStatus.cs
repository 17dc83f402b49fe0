/*
 * Lists the states an appliance can report, from unknown through offline.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECApplianceStatus
    {
        unknown, off, idle, running, paused, delayed, finished, offline
    }
}

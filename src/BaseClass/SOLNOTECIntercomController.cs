/*
 * Defines intercom action kinds, call progress states, and whether the intercom or its paging is
 * enabled.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECIntercomAction
    {
        call, page, monitor
    }

    public enum SOLNOTECIntercomCall
    {
        idle, ringing, connected
    }

    public enum SOLNOTECIntercomStatus
    {
        enabled, pagingDisabled, disabled
    }
}

/*
 * Status values a generator can report, with unknown as the default.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECGeneratorStatus
    {
        unknown, ready, running, exercising, warning, stopped, offline
    }
}

/*
 * Motion states for moving devices, from closed through opened and stopped.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECMoveState
    {
        unknown, closed, opening, opened, closing, stopped
    }
}
